/*
 * Settles a delivery identified by an opaque parameter, positively or negatively.
 */
namespace RabbitMQOperator.Interfaces
{
    public interface IAknowledgment
    {
        void Ack(object param);
        void NAck(object param);
    }
}

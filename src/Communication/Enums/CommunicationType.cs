/*
 * Chooses how RabbitMQReceiver consumes: a bound broadcast queue, or a plain data queue.
 */
namespace RabbitMQOperator.Communication.Enums
{       
    enum CommunicationType
    {
        BroadcastDashboard = 1,
        Data = 2        
    }    
}

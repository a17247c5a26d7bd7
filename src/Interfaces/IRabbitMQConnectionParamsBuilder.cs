/*
 * Turns a config instance into connection parameter sets; the cmdlet calls SetConfig, then Build.
 */
using RabbitMQOperator.Entities;
using SharedModels;

namespace RabbitMQOperator.Interfaces
{
    public interface IRabbitMQConnectionParamsBuilder
    {
        void SetConfig(ConfigInstance configInstance);
        RabbitMQConnectionParams[] Build();
    }
}

using System;

namespace RabbitMQOperator.Helper
{
    /// <summary>
    /// Holds values that are fixed for the lifetime of the process.
    /// </summary>
    static class Constants
    {
        private static Guid _connectorGuid;

        static Constants()
        {
            // A new GUID is made for each process, so messages left over from an earlier run carry
            // a different value.
            _connectorGuid = Guid.NewGuid();   //every time this class is loaded there will be a unique value, old messages must be handled in some way
        }

        public static Guid ConnectorGuid
        {
            get
            {
                return _connectorGuid;
            }
            private set
            {
                _connectorGuid = value;
            }
        }

        public static class HeaderConstants
        {
            public const string APIName = "API_NAME";
            public const string ResponseType = "__TypeId__";
        }
    }

}

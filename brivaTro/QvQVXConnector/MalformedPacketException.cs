using System;

namespace QvQVXConnector
{
    /// <summary>
    /// A packet on the command pipe that is cut short, lacks its zero terminator, or holds no
    /// well-formed XML.
    /// </summary>
    class MalformedPacketException: ApplicationException
    {
        public MalformedPacketException(string message)
            : base(message)
        {
        }

        public MalformedPacketException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

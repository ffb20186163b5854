using System;

namespace QvQVXConnector
{
    /// <summary>
    /// Carries the QvxReply that the caller should send in place of a normal response.
    /// </summary>
    class PleaseSendQvxReplyException: ApplicationException
    {
        /// <summary>
        /// The response that would have been sent to QlikView 
        /// if this would not have thrown an exception
        /// </summary>
        public QvxReply QvxReply {
            get { return m_Message;  }
        }

        private QvxReply m_Message;
        /// <summary>
        /// message must not be null, because its ErrorMessage becomes the exception message.
        /// </summary>
        public PleaseSendQvxReplyException(QvxReply message) : base(message.ErrorMessage) 
        {
            m_Message = message;
        }

        public PleaseSendQvxReplyException(QvxResult result, string message)
            : base(message) 
        {
            m_Message = new QvxReply() { Result = result, ErrorMessage = message };
        }

        /// <summary>
        /// The reply text is the inner exception's message. innerException must not be null.
        /// </summary>
        public PleaseSendQvxReplyException(QvxResult result, Exception innerException)
            : base(innerException.Message, innerException)
        {
            m_Message = new QvxReply() { Result = result, ErrorMessage = innerException.Message };
        }
    }
}

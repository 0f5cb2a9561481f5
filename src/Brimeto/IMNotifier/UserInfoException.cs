/*
 * Exception that carries a FileLogger severity along with its message; the parameterless
 * constructor sets it to ERROR, and the LogType property returns the same Severity field under a
 * second name.
 */
using System;
using System.Runtime.Serialization;

namespace Brimeto.IMNotifier
{
    [Serializable]
    public class UserInfoException : Exception
    {
        public FileLogger.LogType Severity;

        public UserInfoException()
        {
            Severity = FileLogger.LogType.ERROR;
        }

        public UserInfoException(FileLogger.LogType logType, string message) : base(message)
        {
            Severity = logType;
        }

        public FileLogger.LogType LogType
        {
            get { return Severity; }
        }

        protected UserInfoException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

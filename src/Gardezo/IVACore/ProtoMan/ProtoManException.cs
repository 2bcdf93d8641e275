/*
 * Defines the single exception type for the ProtoMan layer, carrying an ExceptionType code that
 * callers can read through the Type property.
 */
using System;
using Mirotix.Platform;

namespace Gardezo.IVACore.ProtoMan
{
    public class ProtoManException : Exception
    {
        public enum ExceptionType
        {
            ArgumentOutOfRange,
            InvalidArgument,
            InvalidEnumValue,
            InvalidOperation,
            MemoryAccessFailed,
            OperationFailed,
            OperationTimedOut,
            SizeExceeded,
        }

        private ExceptionType m_type;

        /// <summary>
        /// The message embeds the enum name, so a SizeExceeded failure reads "ProtoManException of
        /// type SizeExceeded was thrown."
        /// </summary>
        public ProtoManException(ExceptionType type) :
            base(String.Format("ProtoManException of type {0} was thrown.", type))
        {
            m_type = type;
        }

        public ExceptionType Type
        {
            get { return m_type; }
        }

        public override string ToString()
        {
            return Message + "\n" + StackTrace;
        }
    }
}

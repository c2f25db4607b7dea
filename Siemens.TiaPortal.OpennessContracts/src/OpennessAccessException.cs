using System;
using System.Runtime.Serialization;

namespace Siemens.TiaPortal.OpennessContracts
{
    /// <summary>
    ///     Represents an exception that is thrown when an operation of Openness <c>TIA Portal Openness</c> fails.
    /// </summary>
    [Serializable]
    public sealed class OpennessAccessException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="OpennessAccessException" /> class.
        /// </summary>
        public OpennessAccessException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="OpennessAccessException" /> class with a specified error message.
        /// </summary>
        /// <param name="message"> The error message that explains the reason for the exception.</param>
        public OpennessAccessException(string message) : base(message)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="OpennessAccessException" /> class with a specified error message and
        ///     a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message"> The error message that explains the reason for the exception.</param>
        /// <param name="innerException">
        ///     The exception that is the cause of the current exception, or a <see langword="null" />
        ///     reference if no inner exception is specified.
        /// </param>
        public OpennessAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor used by the runtime formatter to rebuild the exception from a
        /// stream; the class is sealed, so it is private rather than protected.
        /// </summary>
        private OpennessAccessException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

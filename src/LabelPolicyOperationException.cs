using System;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// Thrown when an operation on a labelled database fails.
    /// </summary>
    public class LabelPolicyOperationException : Exception
    {
        /// <summary>
        /// Creates a new exception with a message.
        /// </summary>
        public LabelPolicyOperationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new exception with a message and the exception that caused it.
        /// </summary>
        public LabelPolicyOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

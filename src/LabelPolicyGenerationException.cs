using System;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// Thrown when generating the script for a label policy fails.
    /// </summary>
    public class LabelPolicyGenerationException : Exception
    {
        /// <summary>
        /// Creates a new exception with a message and the exception that caused it.
        /// </summary>
        public LabelPolicyGenerationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

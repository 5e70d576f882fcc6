using System.Collections.Specialized;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// A destination for configuration script, such as a file or a database.
    /// </summary>
    internal interface IConfigurationSink
    {
        /// <summary>
        /// Prepares the sink for writing and applies any pre-work.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Writes annotation information, such as comments.
        /// </summary>
        void Annotate(string Info);

        /// <summary>
        /// Adds a statement to run before any other script actions.
        /// </summary>
        void PreApply(string SQL);

        /// <summary>
        /// Adds a sequence of statements to run before any other script actions.
        /// </summary>
        void PreApply(StringCollection SQL);

        /// <summary>
        /// Applies a statement.
        /// </summary>
        void Apply(string SQL);

        /// <summary>
        /// Applies a statement, inside the sink's transaction where Transactable is true.
        /// </summary>
        void Apply(string SQL, bool Transactable);

        /// <summary>
        /// Applies a series of statements.
        /// </summary>
        void Apply(StringCollection SQL);

        /// <summary>
        /// Applies a series of statements, inside the sink's transaction where Transactable is true.
        /// </summary>
        void Apply(StringCollection SQL, bool Transactable);

        /// <summary>
        /// Finishes the work and releases the destination.
        /// </summary>
        void CompleteWork();

        /// <summary>
        /// Abandons the work.
        /// </summary>
        void AbortWork();
    }
}

using System.Collections.ObjectModel;
using System.Reflection;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo
{
    /// <summary>
    /// A label policy: its settings and its categories.
    /// </summary>
    public class LabelPolicy
    {
        private string _Name;                               // Policy name
        private SchemaOption _Schema;                       // dbo or a schema of its own
        private bool _UseCellLevelSecurity;                 // Cell-level security on
        private EncryptionAlgorithm _CellEncryptionAlgorithm; // Cell key algorithm
        private string _KeyBrokerName;                      // Key broker
        private string _LabelRootElementName;               // Root element of label XML
        private string _LabelToolVersion;                   // Version of the tool that wrote it
        private Collection<Category> _Categories = new Collection<Category>();

        /// <summary>
        /// Creates a new policy, marked with this library's version.
        /// </summary>
        public LabelPolicy()
        {
            _LabelToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The name of the policy.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Whether the policy's tables live in dbo or in a schema of their own.
        /// </summary>
        public SchemaOption Schema
        {
            get { return _Schema; }
            set { _Schema = value; }
        }

        /// <summary>
        /// True when the policy uses cell-level security.
        /// </summary>
        public bool UseCellLevelSecurity
        {
            get { return _UseCellLevelSecurity; }
            set { _UseCellLevelSecurity = value; }
        }

        /// <summary>
        /// The symmetric key algorithm for cell-level security.
        /// </summary>
        public EncryptionAlgorithm CellEncryptionAlgorithm
        {
            get { return _CellEncryptionAlgorithm; }
            set { _CellEncryptionAlgorithm = value; }
        }

        /// <summary>
        /// The name of the key broker.
        /// </summary>
        public string KeyBrokerName
        {
            get { return _KeyBrokerName; }
            set { _KeyBrokerName = value; }
        }

        /// <summary>
        /// The name of the root element of a label.
        /// </summary>
        public string LabelRootElementName
        {
            get { return _LabelRootElementName; }
            set { _LabelRootElementName = value; }
        }

        /// <summary>
        /// The version of the tool that wrote the policy.
        /// </summary>
        public string LabelToolVersion
        {
            get { return _LabelToolVersion; }
            set { _LabelToolVersion = value; }
        }

        /// <summary>
        /// The categories of the policy.
        /// </summary>
        public Collection<Category> Categories
        {
            get { return _Categories; }
        }
    }
}

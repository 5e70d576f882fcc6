using System.Collections.ObjectModel;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo
{
    /// <summary>
    /// A category of a label policy, with its markings.
    /// </summary>
    public class Category
    {
        private int _ID;                        // Category ID
        private string _Name;                   // Category name
        private string _Abbreviation;           // Short name
        private bool _Hierarchical;             // Markings form a hierarchy
        private CompareRule _CompareRule;       // Any or all markings needed
        private Cardinality _Cardinality;       // Markings a label may hold
        private bool _Required;                 // Every label holds a marking
        private bool _CreateDatabaseRoles;      // Roles are created for the markings
        private Collection<Marking> _Markings = new Collection<Marking>();

        /// <summary>
        /// The ID of the category.
        /// </summary>
        public int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        /// <summary>
        /// The name of the category.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// The short name of the category.
        /// </summary>
        public string Abbreviation
        {
            get { return _Abbreviation; }
            set { _Abbreviation = value; }
        }

        /// <summary>
        /// True when the markings of the category form a hierarchy.
        /// </summary>
        public bool Hierarchical
        {
            get { return _Hierarchical; }
            set { _Hierarchical = value; }
        }

        /// <summary>
        /// Whether a user needs any or all of a label's markings in this category.
        /// </summary>
        public CompareRule CompareRule
        {
            get { return _CompareRule; }
            set { _CompareRule = value; }
        }

        /// <summary>
        /// How many markings of this category one label may hold.
        /// </summary>
        public Cardinality Cardinality
        {
            get { return _Cardinality; }
            set { _Cardinality = value; }
        }

        /// <summary>
        /// True when every label must hold a marking of this category.
        /// </summary>
        public bool Required
        {
            get { return _Required; }
            set { _Required = value; }
        }

        /// <summary>
        /// True when database roles are created for the markings.
        /// </summary>
        public bool CreateDatabaseRoles
        {
            get { return _CreateDatabaseRoles; }
            set { _CreateDatabaseRoles = value; }
        }

        /// <summary>
        /// The markings of the category.
        /// </summary>
        public Collection<Marking> Markings
        {
            get { return _Markings; }
        }
    }
}

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo
{
    /// <summary>
    /// A marking within a category, backed by a database role.
    /// </summary>
    public class Marking
    {
        private int _CategoryID;            // ID of the owning category
        private string _MarkingString;      // Text of the marking
        private string _RoleName;           // Role backing the marking
        private RoleType _RoleType;         // Kind of principal RoleName is
        private string _Description;        // Optional description
        private string _ParentRoleName;     // Role name of the parent marking, if any

        /// <summary>
        /// The ID of the category that holds this marking.
        /// </summary>
        public int CategoryID
        {
            get { return _CategoryID; }
            set { _CategoryID = value; }
        }

        /// <summary>
        /// The text of the marking.
        /// </summary>
        public string MarkingString
        {
            get { return _MarkingString; }
            set { _MarkingString = value; }
        }

        /// <summary>
        /// The name of the role that backs the marking.
        /// </summary>
        public string RoleName
        {
            get { return _RoleName; }
            set { _RoleName = value; }
        }

        /// <summary>
        /// The kind of principal that RoleName is.
        /// </summary>
        public RoleType RoleType
        {
            get { return _RoleType; }
            set { _RoleType = value; }
        }

        /// <summary>
        /// The description of the marking, or null.
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        /// <summary>
        /// The role name of the parent marking in a hierarchical category, or null.
        /// </summary>
        public string ParentRoleName
        {
            get { return _ParentRoleName; }
            set { _ParentRoleName = value; }
        }
    }
}

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo
{
    /// <summary>
    /// Identifies a database and the credentials used to reach it.
    /// </summary>
    public class DatabaseInfo
    {
        private string _Server;     // Server name
        private string _Database;   // Database name
        private string _UserName;   // SQL login; empty for integrated security
        private string _Password;   // Password of the SQL login

        /// <summary>
        /// The server to connect to.
        /// </summary>
        public string Server
        {
            get { return _Server; }
            set { _Server = value; }
        }

        /// <summary>
        /// The database to open.
        /// </summary>
        public string Database
        {
            get { return _Database; }
            set { _Database = value; }
        }

        /// <summary>
        /// The SQL login. When empty, integrated security is used.
        /// </summary>
        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        /// <summary>
        /// The password of the SQL login.
        /// </summary>
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
    }
}

using System;
using System.Data.SqlClient;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// Database helper routines.
    /// </summary>
    internal static class DBUtil
    {
        /// <summary>
        /// Opens a connection to a database.
        /// </summary>
        /// <param name="TargetDatabase">The database to open.</param>
        /// <returns>An open connection, which allows multiple active result sets.</returns>
        /// <exception cref="LabelPolicyOperationException">Thrown when the connection cannot be opened.</exception>
        public static SqlConnection GetDbConnection(DatabaseInfo TargetDatabase)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = TargetDatabase.Server;
            csb.InitialCatalog = TargetDatabase.Database;
            if (String.IsNullOrEmpty(TargetDatabase.UserName))
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                csb.UserID = TargetDatabase.UserName;
                csb.Password = TargetDatabase.Password;
            }
            // Categories are read while the policy's reader is still open.
            csb.MultipleActiveResultSets = true;

            SqlConnection conn = new SqlConnection(csb.ConnectionString);
            try
            {
                conn.Open();
            }
            catch (SqlException ex)
            {
                conn.Dispose();
                throw new LabelPolicyOperationException(
                    String.Format("Failed to open database '{0}' on server '{1}'.  See InnerException for details.",
                        TargetDatabase.Database, TargetDatabase.Server), ex);
            }

            return conn;
        }
    }
}

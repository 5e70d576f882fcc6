using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text;
using System.Data.SqlClient;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo;
using System.Data;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine
{
    /// <summary>
    /// Routines for interrogating existing databases.
    /// </summary>
    internal static class LabelledDatabase
    {

        /// <summary>
        /// The name of the "public" role, which cannot be granted explicitly.
        /// </summary>
        public const string NoRestrictionRole = "public";

        /// <summary>
        /// Reads an existing label policy from the target database.
        /// </summary>
        /// <param name="TargetDatabase">The database to read.</param>
        /// <param name="LabelPolicyName">The name of the label policy to read.</param>
        /// <returns>A LabelPolicy object.</returns>
        /// <exception cref="LabelPolicyOperationException" />
        public static LabelPolicy InterrogateExistingLabelPolicy(DatabaseInfo TargetDatabase, string LabelPolicyName)
        {
            // The connection is opened here, and the using block closes it only after the whole
            // policy has been read, including its categories and markings.
            LabelPolicy labelPolicy = null;

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                labelPolicy = GetLabelPolicy(conn, LabelPolicyName);
            }

            return labelPolicy;
        }

        /// <summary>
        /// Reads a label policy from a connected database and returns the corresponding object.
        /// </summary>
        /// <param name="conn">The connection to read the label policy from.</param>
        /// <param name="LabelPolicyName">The name of the label policy to read.</param>
        /// <returns>A LabelPolicy object.</returns>
        private static LabelPolicy GetLabelPolicy(SqlConnection conn, string LabelPolicyName)
        {
            // The policy table is always read from dbo. Category and marking tables live in the
            // policy's own schema, which is read from this row.
            string query = @"SELECT ID, Name, SchemaName, UseCLS, EncryptionAlgorithm, KeyBrokerName, ToolVersion, LabelRootElementName 
				FROM dbo.tblLabelPolicy
				WHERE Name = @LabelPolicyName";

            // Just declaring, these will be allocated when the DataReader is read.
            LabelPolicy retval;
            string policyGuid;
            Collection<Category> categories;
            using(SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@LabelPolicyName", LabelPolicyName);
                using(SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                {
                    // The name is matched with the equality rules of the database collation. Only
                    // the first matching row is read.
                    if(dr.Read())
                    {
                        retval = new LabelPolicy();
                        retval.Name = dr.GetString(dr.GetOrdinal("Name"));
                        // Only the exact text "dbo" maps to SchemaOption.dbo. Any other value,
                        // including one that differs only in case, maps to NotDbo.
                        if(dr.GetString(dr.GetOrdinal("SchemaName")) == "dbo")
                        {
                            retval.Schema = SchemaOption.dbo;
                        }
                        else
                        {
                            retval.Schema = SchemaOption.NotDbo;
                        }
                        retval.UseCellLevelSecurity = dr.GetBoolean(dr.GetOrdinal("UseCLS"));
                        // Enum.Parse is case-sensitive here. It throws ArgumentException if the
                        // stored text does not name an EncryptionAlgorithm member.
                        retval.CellEncryptionAlgorithm =
                            (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm),
                            dr.GetString(dr.GetOrdinal("EncryptionAlgorithm")));
                        retval.KeyBrokerName = dr.GetString(dr.GetOrdinal("KeyBrokerName"));
                        retval.LabelRootElementName = dr.GetString(dr.GetOrdinal("LabelRootElementName"));
                        // ToolVersion is nullable. When it is NULL, LabelToolVersion keeps
                        // whatever value the LabelPolicy constructor gave it.
                        if(!dr.IsDBNull(dr.GetOrdinal("ToolVersion")))
                        {
                            retval.LabelToolVersion = dr.GetString(dr.GetOrdinal("ToolVersion"));
                        }

                        // Retrieve the GUID to get the list of categories.
                        policyGuid = dr.GetGuid(dr.GetOrdinal("ID")).ToString();
                        // This runs further commands on conn while dr is still open, so the
                        // connection must allow multiple active result sets. The raw SchemaName is
                        // passed on, not the SchemaOption, because the tables are addressed by the
                        // real schema name.
                        categories =
                            GetCategories(conn, policyGuid, dr.GetString(dr.GetOrdinal("SchemaName")));
                        foreach(Category c in categories)
                        {
                            retval.Categories.Add(c);
                        }
                    }
                    else
                    {
                        // No label policy with the specified name.
                        retval = null;
                    }
                }
            }

            // Callers get null rather than an exception when no policy has the given name.
            return retval;
        }

        /// <summary>
        /// Reads the categories assigned to a label policy and returns them as a Collection.
        /// </summary>
        /// <param name="conn">The database to read from.</param>
        /// <param name="LabelPolicyID">The GUID ID of the label policy to read.</param>
        /// <returns>A Collection of Category objects.</returns>
        private static Collection<Category> GetCategories(SqlConnection conn, string LabelPolicyID, string SchemaName)
        {
            Collection<Category> retval = new Collection<Category>();
            StringBuilder query = new StringBuilder();
            query.Append("SELECT ID, Name, Abbreviation, Hierarchical, CompareRule, Cardinality, Required, CreateDbRoles ");
            // A schema name cannot be a parameter, so it is bracketed and each "]" is doubled. For
            // example, "a]b" becomes [a]]b].
            query.AppendFormat("FROM [{0}].tblCategory WHERE LabelPolicyID = @LabelPolicyID", SchemaName.Replace("]", "]]"));

            using(SqlCommand cmd = new SqlCommand(query.ToString(), conn))
            {
                // The ID is passed as the string form of the GUID, which SQL Server converts when
                // it compares it with the column.
                cmd.Parameters.AddWithValue("@LabelPolicyID", LabelPolicyID);
                using(SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                {
                    while(dr.Read())
                    {
                        // Get the Category information.
                        Category c = new Category();
                        c.ID = dr.GetInt32(dr.GetOrdinal("ID"));
                        c.Name = dr.GetString(dr.GetOrdinal("Name"));
                        c.Abbreviation = dr.GetString(dr.GetOrdinal("Abbreviation"));
                        c.Hierarchical = dr.GetBoolean(dr.GetOrdinal("Hierarchical"));
                        // Enum.Parse throws ArgumentException if CompareRule or Cardinality text
                        // does not exactly name a member.
                        c.CompareRule = (CompareRule)Enum.Parse(typeof(CompareRule), dr.GetString(dr.GetOrdinal("CompareRule")));
                        c.Cardinality = (Cardinality)Enum.Parse(typeof(Cardinality), dr.GetString(dr.GetOrdinal("Cardinality")));
                        c.Required = dr.GetBoolean(dr.GetOrdinal("Required"));
                        c.CreateDatabaseRoles = dr.GetBoolean(dr.GetOrdinal("CreateDbRoles"));

                        // Get the Markings for the category, and copy them into the collection.
                        Collection<Marking> markings = GetMarkings(conn, c, SchemaName);
                        foreach(Marking m in markings)
                        {
                            c.Markings.Add(m);
                        }

                        retval.Add(c);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the Markings for a given category, and returns the information as a Collection.
        /// </summary>
        /// <param name="conn">The database to read from.</param>
        /// <param name="Cat">The category to read markings for.</param>
        /// <returns>A Collection of Marking objects.</returns>
        private static Collection<Marking> GetMarkings(SqlConnection conn, Category Cat, string SchemaName)
        {
            Collection<Marking> retval = new Collection<Marking>();
            StringBuilder query = new StringBuilder();
            query.Append("SELECT MarkingRoleName, MarkingString, Description, RoleType, InternallyGenerated, ParentCategoryID, ParentMarkingRoleName ");
            // The outer join keeps markings that have no parent, and for those
            // ParentMarkingRoleName is NULL. A marking with several hierarchy rows comes back once
            // per row.
            query.AppendFormat("FROM [{0}].tblMarking LEFT OUTER JOIN [{0}].tblMarkingHierarchy ON (CategoryID = ChildCategoryID AND MarkingRoleName = ChildMarkingRoleName) ", SchemaName.Replace("]", "]]"));
            query.Append("WHERE CategoryID = @CatID");

            using(SqlCommand cmd = new SqlCommand(query.ToString(), conn))
            {
                cmd.Parameters.AddWithValue("@CatID", Cat.ID);

                using(SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                {
                    // Ordinals are resolved once, outside the loop. When there are no rows, an
                    // empty collection is returned.
                    if(dr.HasRows)
                    {
                        int MarkingRoleNameIndex = dr.GetOrdinal("MarkingRoleName");
                        int MarkingStringIndex = dr.GetOrdinal("MarkingString");
                        int MarkingDescriptionIndex = dr.GetOrdinal("Description");
                        int RoleTypeIndex = dr.GetOrdinal("RoleType");
                        int InternallyGeneratedIndex = dr.GetOrdinal("InternallyGenerated");
                        int ParentRoleNameIndex = dr.GetOrdinal("ParentMarkingRoleName");

                        while(dr.Read())
                        {
                            // Skip internally-generated markings.
                            if(!dr.GetBoolean(InternallyGeneratedIndex))
                            {
                                Marking m = new Marking();
                                m.CategoryID = Cat.ID;
                                m.MarkingString = dr.GetString(MarkingStringIndex);
                                m.RoleName = dr.GetString(MarkingRoleNameIndex);
                                // Enum.Parse throws if RoleType text is not a RoleType member
                                // name.
                                m.RoleType = (RoleType)Enum.Parse(typeof(RoleType), dr.GetString(RoleTypeIndex));

                                // Optional fields.
                                if(!dr.IsDBNull(MarkingDescriptionIndex))
                                {
                                    m.Description = dr.GetString(MarkingDescriptionIndex);
                                }

                                if(!dr.IsDBNull(ParentRoleNameIndex))
                                {
                                    m.ParentRoleName = dr.GetString(ParentRoleNameIndex);
                                }

                                retval.Add(m);
                            }
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the Names of all Label Policies currently installed on the target database.
        /// </summary>
        /// <param name="TargetDatabase">The database to read from.</param>
        /// <returns>A string collection of Label Policy names.</returns>
        public static StringCollection GetExistingLabelPolicies(DatabaseInfo TargetDatabase)
        {
            StringCollection retval = new StringCollection();

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                StringBuilder getPolicies = new StringBuilder();
                // If tblLabelPolicy does not exist, no result set is produced and Read returns
                // false, so an empty collection comes back.
                getPolicies.AppendLine("if exists (select * from sys.objects where object_id = object_id(N'dbo.tblLabelPolicy') and OBJECTPROPERTY(object_id, N'IsUserTable') = 1)");
                // ORDER BY Name gives callers an alphabetical list.
                getPolicies.AppendLine("	SELECT Name FROM dbo.tblLabelPolicy ORDER BY Name");

                using(SqlCommand cmd = new SqlCommand(getPolicies.ToString(), conn))
                {
                    using(SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        while(dr.Read())
                        {
                            retval.Add(dr.GetString(0));
                        }
                    }
                    // ClearPool discards the pooled connections for this connection string, so the
                    // next call opens a new physical connection.
                    SqlConnection.ClearPool(conn);
                }
            }

            return retval;
        }

        /// <summary>
        /// Determines if a schema is being used by an existing Label Policy.
        /// </summary>
        /// <param name="TargetDatabase">The database to read from.</param>
        /// <param name="SchemaName">The name of the schema.</param>
        /// <returns>If the schema is in use, the name of the Label Policy which is using it.  null if the schema is not in use.</returns>
        public static string IsSchemaUsedByLabelPolicy(DatabaseInfo TargetDatabase, string SchemaName)
        {
            string retval = null;
            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                StringBuilder query = new StringBuilder();
                // The existence test lets this run against a database that has no label tables. In
                // that case there is no row and the method returns null.
                query.AppendLine("if exists (select * from sys.objects where object_id = object_id(N'dbo.tblLabelPolicy') and OBJECTPROPERTY(object_id, N'IsUserTable') = 1)");
                query.AppendLine("	SELECT Name FROM dbo.tblLabelPolicy WHERE SchemaName = @SchemaName");

                using(SqlCommand cmd = new SqlCommand(query.ToString(), conn))
                {
                    cmd.Parameters.AddWithValue("@SchemaName", SchemaName);
                    // ExecuteScalar returns only the first row's Name, so if several policies
                    // share the schema, one name is reported.
                    object check = cmd.ExecuteScalar();
                    if(!Convert.IsDBNull(check))
                    {
                        retval = (string)check;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns the SchemaName of an existing Label Policy.
        /// </summary>
        /// <param name="TargetDatabase">The database to read from.</param>
        /// <param name="LabelPolicyName">The name of the Label Policy.</param>
        /// <returns>The SchemaName of the Label Policy.</returns>
        /// <exception cref="ArgumentException">Thrown if the Label Policy does not exist in the target database.</exception>
        public static string GetSchemaForLabelPolicy(DatabaseInfo TargetDatabase, string LabelPolicyName)
        {
            string retval = null;
            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                StringBuilder query = new StringBuilder();
                query.AppendLine("if exists (select * from sys.objects where object_id = object_id(N'dbo.tblLabelPolicy') and OBJECTPROPERTY(object_id, N'IsUserTable') = 1)");
                query.AppendLine("	SELECT SchemaName FROM dbo.tblLabelPolicy WHERE Name = @LabelPolicyName");

                using(SqlCommand cmd = new SqlCommand(query.ToString(), conn))
                {
                    cmd.Parameters.AddWithValue("@LabelPolicyName", LabelPolicyName);
                    object check = cmd.ExecuteScalar();
                    if(check != null && !Convert.IsDBNull(check))
                    {
                        retval = (string)check;
                    }
                    else
                    {
                        throw new ArgumentException("The specified Label Policy does not exist in the database.", "LabelPolicyName");
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns true only when the schema exists and is owned by a principal other than
        /// principal_id 1. A missing schema returns false.
        /// </summary>
        public static bool SchemaExistsWithNonDboOwner(DatabaseInfo TargetDatabase, string SchemaName)
        {
            bool retval = true;
            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                StringBuilder query = new StringBuilder();
                // dbo principal_id = 1
                query.AppendLine("select principal_id from sys.schemas where name = @SchemaName");

                using(SqlCommand cmd = new SqlCommand(query.ToString(), conn))
                {
                    cmd.Parameters.AddWithValue("@SchemaName", SchemaName);
                    object check = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no schema row matches, and that case is
                    // treated as "not owned by someone else".
                    if(check != null && !Convert.IsDBNull(check))
                    {
                        int principal_id = (int)check;
                        if(principal_id != 1)
                        {
                            retval = true;
                        }
                        else
                        {
                            retval = false;
                        }
                    }
                    else
                    {
                        retval = false;
                    }
                }
            }

            return retval;
        }

        public static bool PrincipalNameExists(DatabaseInfo TargetDatabase, string PrincipalName)
        {
            bool retVal = false;
            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                string query =
                    "SELECT DATABASE_PRINCIPAL_ID(@PrincipalName)";

                using(SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@PrincipalName", PrincipalName);
                    object check = cmd.ExecuteScalar();
                    if(!Convert.IsDBNull(check))
                    {
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks if a label policy has schema-bound dependencies.
        /// </summary>
        /// <param name="TargetDatabase">The database to read.</param>
        /// <param name="LabelPolicyName">The name of the label policy to check.</param>
        /// <param name="SchemaBoundOnly">If true, only checks schema-bound objects.</param>
        /// <returns>True if dependencies are found, false otherwise.</returns>
        /// <exception cref="LabelPolicyOperationException" />
        public static bool LabelPolicyHasDependencies(
            DatabaseInfo TargetDatabase,
            string LabelPolicyName,
            bool SchemaBoundOnly
            )
        {
            bool retval;

            // First drop any existing dependency functions.
            StringBuilder dropFunc = new StringBuilder();
            dropFunc.AppendLine(
                @"if exists(select * from sys.objects where object_id = object_id(N'dbo.rcls_fn_GetDependencies') and type IN ('TF'))");
            dropFunc.AppendLine(@"	DROP FUNCTION dbo.rcls_fn_GetDependencies");

            // Now test if there are any new dependencies.
            string getFunc = @"SELECT COUNT(*) FROM dbo.rcls_fn_GetDependencies(@LabelPolicyName)";

            if(SchemaBoundOnly)
            {
                // With SchemaBoundOnly, only rows whose class is above zero are counted.
                getFunc = getFunc + " WHERE class > 0";
            }

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                using(SqlCommand cmd = new SqlCommand())
                {
                    // Drop any existing FN_GetDependencies function.
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();

                    // Create the function.
                    cmd.CommandText = Properties.Resources.check_dependencies;
                    cmd.ExecuteNonQuery();

                    using(SqlCommand getCmd = new SqlCommand(getFunc, conn))
                    {
                        getCmd.Parameters.AddWithValue("@LabelPolicyName",
                                LabelPolicyName);
                        object Result = getCmd.ExecuteScalar();
                        // COUNT(*) always yields one integer row, so the else branch is not
                        // expected to be reached.
                        if(!Convert.IsDBNull(Result))
                        {
                            int DepCount = (int)Result;
                            retval = (DepCount > 0);
                        }
                        else
                        {
                            // This should probably never happen.
                            throw new LabelPolicyOperationException(
                                   "Failed to resolve dependencies for Label Policy."
                                   );
                        }
                    }

                    // Drop the dependency function.
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

            return retval;
        }

        /// <summary>
        /// Checks if a label policy has principal dependencies.
        /// </summary>
        /// <param name="TargetDatabase">The database to read.</param>
        /// <param name="LabelPolicyName">The name of the label policy to check.</param>
        /// <returns>True if dependencies are found, false otherwise.</returns>
        /// <exception cref="LabelPolicyOperationException" />
        public static bool LabelPolicyPrincipalsHaveDependencies(
            DatabaseInfo TargetDatabase,
            string LabelPolicyName
            )
        {
            bool retVal = false;

            // First drop any existing dependency functions.
            StringBuilder dropFunc = new StringBuilder();
            dropFunc.AppendLine(
                @"if exists(select * from sys.objects where object_id = object_id(N'dbo.rcls_fn_GetPrincipalDependencies') and type IN ('TF'))");
            dropFunc.AppendLine(@"	DROP FUNCTION dbo.rcls_fn_GetPrincipalDependencies");

            // Now test if there are any new dependencies.
            string getFunc = @"SELECT COUNT(*) FROM dbo.rcls_fn_GetPrincipalDependencies(@LabelPolicyName)";

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                using(SqlCommand cmd = new SqlCommand())
                {
                    // Drop any existing FN_GetPrincipalDependencies function.
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();

                    // Create the function.
                    cmd.CommandText = Properties.Resources.check_principal_dependencies;
                    cmd.ExecuteNonQuery();

                    using(SqlCommand getCmd = new SqlCommand(getFunc, conn))
                    {
                        getCmd.Parameters.AddWithValue("@LabelPolicyName",
                                LabelPolicyName);
                        object Result = getCmd.ExecuteScalar();
                        if(!Convert.IsDBNull(Result))
                        {
                            int DepCount = (int)Result;
                            retVal = (DepCount > 0);
                        }
                        else
                        {
                            // This should probably never happen.
                            throw new LabelPolicyOperationException(
                                   "Failed to resolve dependencies for Label Policy principals."
                                   );
                        }
                    }

                    // Drop the dependency function.
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the dependencies for a Label Policy.
        /// </summary>
        /// <param name="TargetDatabase">The database to read.</param>
        /// <param name="LabelPolicyName">The name of the Label Policy.</param>
        /// <param name="SchemaBoundOnly">If true, only test for schema-bound dependencies.</param>
        /// <returns>A DataSet with the dependency information.</returns>
        /// <exception cref="LabelPolicyOperationException" />
        public static DataSet GetLabelPolicyDependencies(
            DatabaseInfo TargetDatabase,
            string LabelPolicyName,
            bool SchemaBoundOnly
            )
        {
            DataSet retval = new DataSet();

            // Drop any existing dependency functions.
            StringBuilder dropFunc = new StringBuilder();
            dropFunc.AppendLine(
                @"if exists(select * from sys.objects where object_id = object_id(N'dbo.rcls_fn_GetDependencies') and type IN ('TF'))");
            dropFunc.AppendLine(@"	DROP FUNCTION dbo.rcls_fn_GetDependencies");

            // Now get a dataset with the of new dependencies.
            string getFunc = @"SELECT * FROM dbo.rcls_fn_GetDependencies(@LabelPolicyName)";

            if(SchemaBoundOnly)
            {
                getFunc = getFunc + " WHERE class > 0";
            }

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                using(SqlCommand cmd = new SqlCommand())
                {
                    // Drop any existing FN_GetDependencies function.
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();

                    // Create the function.
                    cmd.CommandText = Properties.Resources.check_dependencies;
                    cmd.ExecuteNonQuery();

                    using(SqlCommand getCmd = new SqlCommand(getFunc, conn))
                    {
                        getCmd.Parameters.AddWithValue("@LabelPolicyName",
                                LabelPolicyName);
                        using(SqlDataAdapter da = new SqlDataAdapter(getCmd))
                        {
                            // Fill opens and closes nothing here because conn is already open. The
                            // rows land in one new DataTable inside retval.
                            da.Fill(retval);
                        }
                    }

                    // Drop the dependency function.
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the principal dependencies for a Label Policy.
        /// </summary>
        /// <param name="TargetDatabase">The database to read.</param>
        /// <param name="LabelPolicyName">The name of the Label Policy.</param>
        /// <returns>A DataSet with the dependency information.</returns>
        /// <exception cref="LabelPolicyOperationException" />
        public static DataSet GetLabelPolicyPrincipalDependencies(
            DatabaseInfo TargetDatabase,
            string LabelPolicyName
            )
        {
            DataSet retval = new DataSet();

            // Drop any existing dependency functions.
            StringBuilder dropFunc = new StringBuilder();
            dropFunc.AppendLine(
                @"if exists(select * from sys.objects where object_id = object_id(N'dbo.rcls_fn_GetPrincipalDependencies') and type IN ('TF'))");
            dropFunc.AppendLine(@"	DROP FUNCTION dbo.rcls_fn_GetPrincipalDependencies");

            // Now get a dataset with the of new dependencies.
            string getFunc = @"SELECT * FROM dbo.rcls_fn_GetPrincipalDependencies(@LabelPolicyName)";

            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                using(SqlCommand cmd = new SqlCommand())
                {
                    // Drop any existing FN_GetPrincipalDependencies function.
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();

                    // Create the function.
                    cmd.CommandText = Properties.Resources.check_principal_dependencies;
                    cmd.ExecuteNonQuery();

                    using(SqlCommand getCmd = new SqlCommand(getFunc, conn))
                    {
                        getCmd.Parameters.AddWithValue("@LabelPolicyName",
                                LabelPolicyName);
                        using(SqlDataAdapter da = new SqlDataAdapter(getCmd))
                        {
                            da.Fill(retval);
                        }
                    }

                    // Drop the dependency function.
                    cmd.CommandText = dropFunc.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

            return retval;
        }


        /// <summary>
        /// Gets the name of the schema to apply a label policy to.
        /// </summary>
        /// <param name="LabelPolicyDefinition">The new label policy.</param>
        /// <returns></returns>
        public static string SchemaName(LabelPolicy LabelPolicyDefinition)
        {
            if (LabelPolicyDefinition.Schema == SchemaOption.dbo)
            {
                return "dbo";
            }
            else
            {
                // A non-dbo schema is the policy name with spaces removed. For example, "Top
                // Secret" becomes "TopSecret". Other characters are kept.
                return LabelPolicyDefinition.Name.Replace(" ", "");
            }
        }

        /// <summary>
        /// Returns the number of unique labels on a system for a given policy
        /// </summary>
        /// <param name="TargetDatabase">Target system.</param>
        /// <param name="LabelPolicyName">Label configuration to check.</param>
        /// <returns>Number of unique labels at the Person level.  -1 for empty policy.</returns>
        /// <exception cref="LabelPolicyOperationException">Error while reading the database.</exception>
        public static int GetLabelCount(DatabaseInfo TargetDatabase,
            string LabelPolicyName)
        {
            int labels = -1;
            using(SqlConnection conn = DBUtil.GetDbConnection(TargetDatabase))
            {
                // Policy name has already been vetted, this will succeed.
                string schemaName = GetSchemaForLabelPolicy(TargetDatabase, LabelPolicyName);

                // The schema name is bracketed with "]" doubled, because an identifier cannot be
                // passed as a parameter.
                string labelCount = String.Format("SELECT COUNT(*) FROM [{0}].[tblUniqueLabel]", schemaName == null ? null : schemaName.Replace("]", "]]"));


                using(SqlCommand cmd = new SqlCommand(labelCount, conn))
                {
                    // COUNT(*) returns a single integer row, so on success labels is the table's
                    // row count.
                    object check = cmd.ExecuteScalar();
                    if(!Convert.IsDBNull(check))
                    {
                        labels = (int)check;
                    }
                    else
                    {
                        string msg =
                            String.Format("Failed to retrieve label count for label policy '{0}' in database '{1}'",
                                LabelPolicyName,
                                TargetDatabase.Database);
                        throw new LabelPolicyOperationException(msg);
                    }
                }
            }

            return labels;
        }

        public static bool TestConnection(DatabaseInfo targetDatabase)
        {
            using (SqlConnection conn = DBUtil.GetDbConnection(targetDatabase))
            {
                // This reports the state of the connection that GetDbConnection returned. The
                // using block closes it on return.
                if (conn.State == ConnectionState.Open)
                {
                    return true;
                }

                return false;
            }
        }
    }
}

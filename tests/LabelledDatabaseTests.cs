/*
 * Runs LabelledDatabase queries against a TDS server that a shared xUnit collection fixture starts
 * once. The server holds a database loaded from sample.sql and an empty one. Each test class
 * instance receives the fixture through its constructor and targets the sample database with fixed
 * credentials. The empty database and a name never created cover the missing-table and
 * failed-connection paths. The checks cover how a stored policy is read back into LabelPolicy,
 * Category and Marking objects, the policy and schema lookups, label counts, and the rows returned
 * for object and principal dependencies.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo;
using SqlServerStandIn;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in with the sample database and an empty one.
    /// </summary>
    public class StandInFixture
    {
        /// <summary>
        /// Address and port of the listening server, joined with a comma in the SQL Server
        /// host,port form.
        /// </summary>
        public readonly string Server;

        public StandInFixture()
        {
            // Both databases are registered before Listen is called.
            Database.Create("sample", "sample.sql");
            Database.Create("empty", null);
            // Port 0 lets the operating system choose a free port; the returned value becomes the
            // port after the comma.
            Server = "127.0.0.1," + TdsServer.Listen(0);
        }

        /// <summary>
        /// Builds connection details for a named database on this server. A name that was never
        /// created, as in TestsTheConnection, gives a target that cannot connect.
        /// </summary>
        public DatabaseInfo Target(string database)
        {
            DatabaseInfo retval = new DatabaseInfo();
            retval.Server = Server;
            retval.Database = database;
            retval.UserName = "tester";
            retval.Password = "secret";
            return retval;
        }
    }

    /// <summary>
    /// The name ties this fixture to every class marked with the same Collection attribute, so
    /// xUnit creates one fixture for them all and does not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }

    [Collection("stand-in")]
    public class LabelledDatabaseTests
    {
        private readonly DatabaseInfo _Sample;
        private readonly StandInFixture _StandIn;

        public LabelledDatabaseTests(StandInFixture standIn)
        {
            _StandIn = standIn;
            _Sample = standIn.Target("sample");
        }

        [Fact]
        public void ReadsAPolicyInItsOwnSchemaWithoutInternalMarkings()
        {
            LabelPolicy policy = LabelledDatabase.InterrogateExistingLabelPolicy(_Sample, "Secret Projects");

            Assert.Equal(SchemaOption.NotDbo, policy.Schema);
            Assert.True(policy.UseCellLevelSecurity);
            Assert.Equal(EncryptionAlgorithm.AES_256, policy.CellEncryptionAlgorithm);
            Assert.Equal("ProjectBroker", policy.KeyBrokerName);
            Assert.Equal("ProjectLabel", policy.LabelRootElementName);
            Assert.Equal("2.1.0.0", policy.LabelToolVersion);
            // SchemaName gives SecretProjects for this non-dbo policy and dbo for the Standard
            // policy below.
            Assert.Equal("SecretProjects", LabelledDatabase.SchemaName(policy));

            Category classification = policy.Categories.Single(c => c.Name == "Classification");
            // IDs and marking strings are sorted before comparing because the read order is not
            // part of the contract.
            Assert.Equal(new[] { 10, 11 }, policy.Categories.Select(c => c.ID).OrderBy(i => i));
            Assert.True(classification.Hierarchical);
            Assert.Equal(CompareRule.All, classification.CompareRule);
            Assert.Equal(Cardinality.Single, classification.Cardinality);
            Assert.Equal(new[] { "SECRET", "TOP SECRET" }, classification.Markings.Select(m => m.MarkingString).OrderBy(s => s));
            // The top-secret marking names cls_secret as its parent, while cls_secret has no
            // parent and carries a description.
            Marking topSecret = classification.Markings.Single(m => m.RoleName == "cls_topsecret");
            Assert.Equal("cls_secret", topSecret.ParentRoleName);
            Assert.Null(topSecret.Description);
            Assert.Equal(10, topSecret.CategoryID);
            Marking secret = classification.Markings.Single(m => m.RoleName == "cls_secret");
            Assert.Null(secret.ParentRoleName);
            Assert.Equal("Secret projects", secret.Description);

            Category compartment = policy.Categories.Single(c => c.Name == "Compartment");
            Assert.Equal(Cardinality.Multiple, compartment.Cardinality);
            Assert.Equal(RoleType.WindowsGroup, compartment.Markings.Single().RoleType);
        }

        [Fact]
        public void ReadsADboPolicyKeepingTheLibraryVersionForANullToolVersion()
        {
            LabelPolicy policy = LabelledDatabase.InterrogateExistingLabelPolicy(_Sample, "Standard");

            Assert.Equal(SchemaOption.dbo, policy.Schema);
            // When the stored tool version is null, the default version of a new LabelPolicy is
            // kept.
            Assert.Equal(new LabelPolicy().LabelToolVersion, policy.LabelToolVersion);
            Assert.Equal("dbo", LabelledDatabase.SchemaName(policy));
            Assert.Equal(2, policy.Categories.Single().Markings.Count);
            // An unknown policy gives null rather than an exception, unlike
            // GetSchemaForLabelPolicy below.
            Assert.Null(LabelledDatabase.InterrogateExistingLabelPolicy(_Sample, "Unknown"));
        }

        [Fact]
        public void ListsPoliciesInOrderAndNoneWithoutThePolicyTable()
        {
            // Policies come back in name order. The database without the policy table yields an
            // empty collection instead of an error.
            Assert.Equal(new[] { "Secret Projects", "Standard" }, LabelledDatabase.GetExistingLabelPolicies(_Sample).Cast<string>());
            Assert.Empty(LabelledDatabase.GetExistingLabelPolicies(_StandIn.Target("empty")));
        }

        [Fact]
        public void FindsTheSchemaOfAPolicyAndThePolicyOfASchema()
        {
            Assert.Equal("SecretProjects", LabelledDatabase.GetSchemaForLabelPolicy(_Sample, "Secret Projects"));
            Assert.Throws<ArgumentException>(() => LabelledDatabase.GetSchemaForLabelPolicy(_Sample, "Unknown"));
            Assert.Equal("Secret Projects", LabelledDatabase.IsSchemaUsedByLabelPolicy(_Sample, "SecretProjects"));
            // Returns the name of the policy that uses the schema, or null when no policy uses it.
            Assert.Null(LabelledDatabase.IsSchemaUsedByLabelPolicy(_Sample, "public"));
        }

        [Fact]
        public void SchemaOwnerIsNonDboOnlyForAnExistingSchemaOwnedByAnotherRole()
        {
            // Only an existing schema owned by someone other than dbo counts; dbo itself and an
            // absent schema both give false.
            Assert.True(LabelledDatabase.SchemaExistsWithNonDboOwner(_Sample, "SecretProjects"));
            Assert.False(LabelledDatabase.SchemaExistsWithNonDboOwner(_Sample, "dbo"));
            Assert.False(LabelledDatabase.SchemaExistsWithNonDboOwner(_Sample, "Missing"));
        }

        [Fact]
        public void ChecksThatAPrincipalExists()
        {
            Assert.True(LabelledDatabase.PrincipalNameExists(_Sample, "policy_owner"));
            Assert.False(LabelledDatabase.PrincipalNameExists(_Sample, "nobody"));
        }

        [Fact]
        public void CountsThePolicysUniqueLabels()
        {
            Assert.Equal(3, LabelledDatabase.GetLabelCount(_Sample, "Secret Projects"));
        }

        [Fact]
        public void FindsObjectDependenciesWithAndWithoutTheSchemaBoundFilter()
        {
            Assert.True(LabelledDatabase.LabelPolicyHasDependencies(_Sample, "Secret Projects", true));

            // With the schema-bound filter, only the reports.label_list view is found, referencing
            // tblUniqueLabel. Without the filter, category_count is added with class 0.
            DataTable schemaBound = LabelledDatabase.GetLabelPolicyDependencies(_Sample, "Secret Projects", true).Tables[0];
            DataRow view = Assert.Single(schemaBound.Rows.Cast<DataRow>());
            Assert.Equal(("reports", "label_list", "V", "tblUniqueLabel"),
                ((string)view["SchemaName"], (string)view["ObjectName"], (string)view["ObjectType"], (string)view["ReferencedName"]));

            DataTable all = LabelledDatabase.GetLabelPolicyDependencies(_Sample, "Secret Projects", false).Tables[0];
            Assert.Equal(new[] { "category_count", "label_list" }, all.Rows.Cast<DataRow>().Select(r => (string)r["ObjectName"]).OrderBy(n => n));
            // DataTable.Select filters rows by expression, and Convert accepts whatever integer
            // type the class column holds.
            Assert.Equal(0, Convert.ToInt32(all.Select("ObjectName = 'category_count'").Single()["class"]));
        }

        [Fact]
        public void FindsPrincipalDependencies()
        {
            Assert.True(LabelledDatabase.LabelPolicyPrincipalsHaveDependencies(_Sample, "Secret Projects"));

            DataTable rows = LabelledDatabase.GetLabelPolicyPrincipalDependencies(_Sample, "Secret Projects").Tables[0];
            // Each row is flattened to principal, permission, class and object name. The USAGE row
            // has class 3 and an empty object name, so its string ends in a space.
            Assert.Equal(new[] { "label_reader SELECT 1 tblmarking", "label_reader USAGE 3 " },
                rows.Rows.Cast<DataRow>().Select(r => r["PrincipalName"] + " " + r["PermissionName"] + " " + r["class"] + " " + r["ObjectName"]).OrderBy(n => n));
        }

        [Fact]
        public void APolicyWithoutDependenciesHasNone()
        {
            Assert.False(LabelledDatabase.LabelPolicyHasDependencies(_Sample, "Standard", false));
            // With no dependencies, the Get methods still return a first table, which is empty.
            Assert.Empty(LabelledDatabase.GetLabelPolicyDependencies(_Sample, "Standard", false).Tables[0].Rows);
            Assert.False(LabelledDatabase.LabelPolicyPrincipalsHaveDependencies(_Sample, "Standard"));
            Assert.Empty(LabelledDatabase.GetLabelPolicyPrincipalDependencies(_Sample, "Standard").Tables[0].Rows);
        }

        [Fact]
        public void TestsTheConnection()
        {
            Assert.True(LabelledDatabase.TestConnection(_Sample));
            // A database that was never created makes TestConnection throw, and the message names
            // that database.
            LabelPolicyOperationException ex = Assert.Throws<LabelPolicyOperationException>(
                () => LabelledDatabase.TestConnection(_StandIn.Target("missing")));
            Assert.Contains("missing", ex.Message);
        }
    }
}

/*
 * Loads the connection details from the command line and checks the connection. It lists the
 * existing label policies, then loads the named one. Its categories and markings are printed and
 * also written as comment lines into a script file through a FileSink, between a USE statement and
 * a unique-label count query. After the sink is disposed, it prints the policy's object and
 * principal dependencies and its label count. Only LabelPolicyOperationException is caught and
 * mapped to exit code 1; any other exception leaves Main.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine;
using Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo;

namespace Security.Example
{
    /// <summary>
    /// Reads a label policy from a database, prints it, and writes a short script for it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: server, database, user name, password, policy name, script file (a full path).
        /// </summary>
        public static int Main(string[] args)
        {
            // Wrong argument counts return 2, which keeps usage errors apart from run failures,
            // which return 1.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("Usage: <server> <database> <user name> <password> <policy name> <script file>");
                return 2;
            }

            DatabaseInfo target = new DatabaseInfo();
            target.Server = args[0];
            target.Database = args[1];
            target.UserName = args[2];
            target.Password = args[3];
            string policyName = args[4];

            try
            {
                Console.WriteLine("Connection: " + (LabelledDatabase.TestConnection(target) ? "open" : "closed"));
                // Cast<string> turns the non-generic result into strings so that String.Join can
                // join them with commas.
                Console.WriteLine("Label policies: " + String.Join(", ", LabelledDatabase.GetExistingLabelPolicies(target).Cast<string>()));

                LabelPolicy policy = LabelledDatabase.InterrogateExistingLabelPolicy(target, policyName);
                // A null policy means the name was not found, so nothing is written to the script
                // file.
                if (policy == null)
                {
                    Console.Error.WriteLine("There is no label policy named '" + policyName + "' in database '" + target.Database + "'.");
                    return 1;
                }

                using (FileSink sink = new FileSink(args[5]))
                {
                    // Doubling each ']' keeps the name inside one bracketed identifier, so
                    // database a]b becomes [a]]b].
                    sink.PreApply("USE [" + target.Database.Replace("]", "]]") + "]");
                    sink.Initialize();
                    Show(sink, "Label policy '" + policy.Name + "' in schema " + LabelledDatabase.SchemaName(policy)
                        + ", tool version " + policy.LabelToolVersion);
                    foreach (Category category in policy.Categories)
                    {
                        Show(sink, "  Category " + category.ID + " " + category.Name + " (" + category.Abbreviation + "): "
                            + (category.Hierarchical ? "hierarchical, " : "") + category.CompareRule + ", " + category.Cardinality);
                        foreach (Marking marking in category.Markings)
                        {
                            Show(sink, "    " + marking.MarkingString + " (" + marking.RoleName + ", " + marking.RoleType + ")"
                                + (marking.ParentRoleName == null ? "" : " under " + marking.ParentRoleName));
                        }
                    }
                    // The schema name gets the same ']' doubling as the database name in the USE
                    // statement.
                    sink.Apply("SELECT COUNT(*) FROM [" + LabelledDatabase.SchemaName(policy).Replace("]", "]]") + "].[tblUniqueLabel]");
                    // CompleteWork is called inside the using block, before the sink is disposed.
                    sink.CompleteWork();
                }

                Console.WriteLine("Object dependencies: " + LabelledDatabase.LabelPolicyHasDependencies(target, policyName, false));
                ShowRows(LabelledDatabase.GetLabelPolicyDependencies(target, policyName, false));
                Console.WriteLine("Principal dependencies: " + LabelledDatabase.LabelPolicyPrincipalsHaveDependencies(target, policyName));
                ShowRows(LabelledDatabase.GetLabelPolicyPrincipalDependencies(target, policyName));
                Console.WriteLine("Unique labels: " + LabelledDatabase.GetLabelCount(target, policyName));
                Console.WriteLine("Script written to " + args[5]);
                return 0;
            }
            catch (LabelPolicyOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints a line and writes it to the script as a comment.
        /// </summary>
        private static void Show(FileSink sink, string line)
        {
            Console.WriteLine(line);
            // The "-- " prefix makes each shown line a SQL comment in the script, so the script
            // can still run.
            sink.Annotate("-- " + line);
        }

        private static void ShowRows(DataSet rows)
        {
            // Only the first table is printed, and Tables[0] throws if the DataSet has no tables.
            foreach (DataRow row in rows.Tables[0].Rows)
            {
                // Cells are joined with " | ", so a row holding "dbo" and "t1" prints as "  dbo |
                // t1".
                Console.WriteLine("  " + String.Join(" | ", row.ItemArray));
            }
        }
    }
}

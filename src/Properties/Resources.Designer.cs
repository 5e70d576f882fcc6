using System.Globalization;
using System.Resources;

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelConfigurationEngine.Properties
{
    /// <summary>
    /// Strongly-typed access to the strings in Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _ResourceManager; // Loaded on first use
        private static CultureInfo _Culture;             // Culture to look strings up in

        /// <summary>
        /// The ResourceManager for Resources.resx.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_ResourceManager == null)
                {
                    _ResourceManager = new ResourceManager(typeof(Resources).FullName, typeof(Resources).Assembly);
                }
                return _ResourceManager;
            }
        }

        /// <summary>
        /// The culture to look strings up in; null for the current UI culture.
        /// </summary>
        internal static CultureInfo Culture
        {
            get { return _Culture; }
            set { _Culture = value; }
        }

        /// <summary>
        /// Creates the table-valued function dbo.rcls_fn_GetDependencies.
        /// </summary>
        internal static string check_dependencies
        {
            get { return ResourceManager.GetString("check_dependencies", _Culture); }
        }

        /// <summary>
        /// Creates the table-valued function dbo.rcls_fn_GetPrincipalDependencies.
        /// </summary>
        internal static string check_principal_dependencies
        {
            get { return ResourceManager.GetString("check_principal_dependencies", _Culture); }
        }
    }
}

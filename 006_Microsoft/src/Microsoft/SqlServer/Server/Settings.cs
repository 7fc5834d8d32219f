/*
 * Settings of one R extension install: App.config values, the Windows group names of an instance,
 * and the settings file written into the binn folder on install and read back on uninstall.
 */
namespace Microsoft.SqlServer.Server
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;

    internal static class Settings
    {
        internal const string SettingsFileName = "RExtension.config";
        const string UserPoolSizeKey = "USER_POOL_SIZE";

        internal static readonly bool EnableXpInstall = ParseBoolWithDefault(ConfigurationManager.AppSettings["EnableXpInstall"], true);
        internal static readonly bool EnableXpUninstall = ParseBoolWithDefault(ConfigurationManager.AppSettings["EnableXpUninstall"], true);

        internal static int ParseIntegerWithDefault(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, out result) ? result : defaultValue;
        }

        internal static bool ParseBoolWithDefault(string value, bool defaultValue)
        {
            bool result;
            return bool.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Root of the R users' working folders, beside the binn folder; an xcopy install keeps
        /// one per instance.
        /// </summary>
        internal static string GetWorkingDirectory(string instanceId, string instanceRoot, bool isXcopyInstall)
        {
            string root = Path.Combine(instanceRoot, "ExtensibilityData");
            return isXcopyInstall ? Path.Combine(root, instanceId) : root;
        }

        internal static string GetSqlServerGroup(string instanceId)
        {
            return @"NT Service\MSSQL$" + instanceId;
        }

        internal static string GetLaunchpadGroup(string instanceId)
        {
            return @"NT Service\MSSQLLaunchpad$" + instanceId;
        }

        internal static string GetSqlRUserGroup(string instanceId)
        {
            return "SQLRUserGroup" + instanceId;
        }

        /// <summary>
        /// Writes the settings file as KEY=value lines; the file security of the user pool, when
        /// there is one, applies to it.
        /// </summary>
        internal static void Install(string instanceName, string sqlBinnPath, int userPoolSize, bool isXcopyInstall, TraceLevelEnum traceLevel, FileSecurity fileSecurity)
        {
            string path = Path.Combine(sqlBinnPath, SettingsFileName);
            Logger.WriteInfo("Writing settings to \"{0}\".", path);
            File.WriteAllLines(path, new[]
            {
                "INSTANCE_NAME=" + instanceName,
                UserPoolSizeKey + "=" + userPoolSize,
                "TRACE_LEVEL=" + (int)traceLevel,
                "WORKING_DIRECTORY=" + GetWorkingDirectory(instanceName, Path.GetDirectoryName(sqlBinnPath.TrimEnd(Path.DirectorySeparatorChar)), isXcopyInstall)
            });
            if (fileSecurity != null)
            {
                File.SetAccessControl(path, fileSecurity);
            }
        }

        internal static void Uninstall(string sqlBinnPath)
        {
            string path = Path.Combine(sqlBinnPath, SettingsFileName);
            Logger.WriteInfo("Removing settings \"{0}\".", path);
            File.Delete(path);
        }

        internal static bool TryGetInstalledUserPoolSize(string sqlBinnPath, out int userPoolSize)
        {
            userPoolSize = -1;
            string path = Path.Combine(sqlBinnPath, SettingsFileName);
            string line = File.Exists(path) ? File.ReadAllLines(path).FirstOrDefault(l => l.StartsWith(UserPoolSizeKey + "=")) : null;
            return line != null && int.TryParse(line.Substring(UserPoolSizeKey.Length + 1), out userPoolSize);
        }
    }
}

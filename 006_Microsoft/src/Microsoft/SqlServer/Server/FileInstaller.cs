/*
 * Copies the R extension binaries named by the ExtensionFiles setting from the source folder into
 * the binn folder, and removes them again.
 */
namespace Microsoft.SqlServer.Server
{
    using System;
    using System.Configuration;
    using System.IO;

    internal static class FileInstaller
    {
        /// <summary>
        /// The setting is re-read on each access and split on ';' with empty entries dropped;
        /// "a.dll;;b.dll" gives two files, and a missing setting gives none.
        /// </summary>
        static string[] ExtensionFiles
        {
            get { return (ConfigurationManager.AppSettings["ExtensionFiles"] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        internal static void Install(string instanceName, string sourcePath, string sqlBinnPath, InstallType installType, bool skipSqlExt)
        {
            Logger.WriteInfo("Copying R extension binaries for instance {0} to \"{1}\".", instanceName, sqlBinnPath);
            foreach (string file in ExtensionFiles)
            {
                // Existing targets are overwritten; a missing source file throws and stops the
                // loop, leaving the earlier files copied.
                File.Copy(Path.Combine(sourcePath, file), Path.Combine(sqlBinnPath, file), true);
            }
        }

        internal static void Uninstall(string instanceName, string sqlBinnPath, InstallType installType, bool skipSqlExt)
        {
            Logger.WriteInfo("Removing R extension binaries for instance {0} from \"{1}\".", instanceName, sqlBinnPath);
            foreach (string file in ExtensionFiles)
            {
                // A file that is already gone is not an error for File.Delete.
                File.Delete(Path.Combine(sqlBinnPath, file));
            }
        }
    }
}

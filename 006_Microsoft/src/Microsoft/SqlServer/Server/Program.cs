/*
 * Installs or removes the R extension for one local SQL Server instance from the command line.
 * Main first checks for administrator rights. ParseArguments then fills a ParsedArguments struct
 * from the switches and picks the install type from userpoolsize and sqlbinnpath. For any type
 * other than SqlSetup, UpdateParsedArguments connects to master to check the instance and find the
 * binn folder. Install runs the user pool, settings, file and XpInstaller steps in that order;
 * uninstall reads back the recorded pool size, then removes settings, the pool, the XpInstaller
 * part and finally the files.
 */
#define CODE_ANALYSIS

namespace Microsoft.SqlServer.Server
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Security.Principal;
    using utility;

    /// <summary>
    /// Registers R extensibility.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Print usage information.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "userpoolsize")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "specfied")]
        static void PrintUsage()
        {
            Logger.WriteInfo("Usage: RegisterRExt.exe <command> [/instance:name] [/user:username] [/password:*|password].");
            Logger.WriteInfo("The commands are :");
            Logger.WriteInfo("/install - copies the RRE binaries to the right location for a SQL server instance.");
            Logger.WriteInfo("/uninstall - removes the RRE binaries from the SQL server instance.");
            Logger.WriteInfo("Arguments are :");
            Logger.WriteInfo("/instance:value is an optional parameter, the <value> specified will be used as the instance name else the commands are performed on the default instance.");
            Logger.WriteInfo("/user:username is an optional parameter, the <username> specified will be used to connect via the SQL authentication mode. Note that once this parameter is specified, /password:<value> is a required parameter.");
            Logger.WriteInfo("/password:*|<password> is a required parameter once /user parameter is provided. Use /password:* to type the password when asked to by the tool instead of providing in clear as a parameter. Note that providing the password without the user is ignored.");
            Logger.WriteInfo("Windows Authentication is used by default when no user and password is supplied.");
        }
       
        /// <summary>
        /// Main method.
        /// </summary>
        /// <param name="args">command parameters.</param>
        /// <returns>Exit code.</returns>
        static int Main(string[] args)
        {
            // The finally block runs Logger.Cleanup on every exit path, including the early
            // returns below.
            try
            {
                Logger.Initialize();

                // The rights check comes before any parsing, so a non-elevated run never opens a
                // connection or prompts for a password.
                if (!HasAdministratorPrivileges())
                {
                    Logger.WriteError("Access Denied. Administrator permissions are needed. Use an administrator command prompt to complete these tasks.");
                    return -1;
                }
                ParsedArguments parsedArgs;
                // Parsing can open a connection and can throw; an ArgumentException from here ends
                // in the usage text.
                ParseArguments(args, out parsedArgs);
                string sqlBinnPath = parsedArgs.m_sqlBinnPath;
                // XCopy is chosen only when a sqlbinnpath is given and userpoolsize is not an
                // explicit 0.
                bool isXcopyInstall = parsedArgs.m_installType == InstallType.XCopy;
                // SqlSetup already required sqlbinnpath during parsing; for the other types the
                // path comes from the override or from a server query, and this guards against
                // that result being empty.
                if (string.IsNullOrEmpty(sqlBinnPath))
                {
                    Logger.WriteError("Could not get location to the Sql Server binn directory.");
                    return -1;
                }

                if (parsedArgs.m_command == CommandTypeEnum.Install)
                {
                    // Stays null when no pool is created; Settings.Install receives it either way.
                    System.Security.AccessControl.FileSecurity fileSecurityStyle = null;
                    // m_userPoolSize is -1 when the switch is absent, so the pool step runs both
                    // by default and for an explicit positive size; only an explicit 0 skips it.
                    if (parsedArgs.m_userPoolSize != 0)
                    {
                        // The returned size replaces the requested one, so settings record the
                        // value the pool step reports rather than -1 or the raw request.
                        parsedArgs.m_userPoolSize = UserAccountPool.Install(parsedArgs.m_instanceName, sqlBinnPath, isXcopyInstall, parsedArgs.m_userPoolSize, parsedArgs.m_builder.ConnectionString, parsedArgs.m_credential, out fileSecurityStyle);
                    }

                    // Settings are written after the pool step so they receive the resolved pool
                    // size and the file security it produced.
                    Settings.Install(parsedArgs.m_instanceName, sqlBinnPath, parsedArgs.m_userPoolSize, isXcopyInstall, parsedArgs.m_traceLevel, fileSecurityStyle);
                   
                    FileInstaller.Install(parsedArgs.m_instanceName, parsedArgs.m_sourcePath, sqlBinnPath, parsedArgs.m_installType, parsedArgs.m_skipSqlExt);

                    // Runs only for RevoSetup (no sqlbinnpath and a non-zero pool size) and only
                    // when Settings.EnableXpInstall is set. A new connection is opened because the
                    // one used during parsing is already disposed.
                    if (Settings.EnableXpInstall && parsedArgs.m_installType == InstallType.RevoSetup)
                    {
                        using (SqlConnection connection = new SqlConnection(parsedArgs.m_builder.ConnectionString, parsedArgs.m_credential))
                        {
                            Logger.WriteInfo("Connecting to SQL server...");
                            connection.Open();
                            // The grantexecute switch value is passed through exactly as it was
                            // given.
                            XpInstaller.Install(connection, sqlBinnPath, parsedArgs.m_options["grantexecute", 1]);
                        }
                    }

                    Logger.WriteInfo("R extensibility installed successfully.");
                }
                else if (parsedArgs.m_command == CommandTypeEnum.Uninstall)
                {
                    int prevUserPoolSize;
                    // When the install-time pool size can be read from the binn folder, it
                    // overrides the command line, so the accounts created earlier are the ones
                    // removed; otherwise the parsed value, -1 by default, is used.
                    if (Settings.TryGetInstalledUserPoolSize(sqlBinnPath, out prevUserPoolSize))
                    {
                        parsedArgs.m_userPoolSize = prevUserPoolSize;
                    }

                    // Settings are removed first and the files last, after the pool and
                    // XpInstaller steps.
                    Settings.Uninstall(sqlBinnPath);
                    if (parsedArgs.m_userPoolSize != 0)
                    {
                        UserAccountPool.Uninstall(parsedArgs.m_instanceName, sqlBinnPath, isXcopyInstall, parsedArgs.m_userPoolSize, parsedArgs.m_builder.ConnectionString, parsedArgs.m_credential);
                    }
                    if (Settings.EnableXpUninstall && parsedArgs.m_installType == InstallType.RevoSetup)
                    {
                        using (SqlConnection connection = new SqlConnection(parsedArgs.m_builder.ConnectionString, parsedArgs.m_credential))
                        {
                        Logger.WriteInfo("Connecting to SQL server...");
                        connection.Open();
                        XpInstaller.Uninstall(connection);
                    }
                    }
                    FileInstaller.Uninstall(parsedArgs.m_instanceName, sqlBinnPath, parsedArgs.m_installType
                        , parsedArgs.m_skipSqlExt
                    );
                    Logger.WriteInfo("R extensibility uninstalled successfully.");
                }
                else
                {
                    // ParseArguments sets only Install or Uninstall, so this branch is reached
                    // only if a new command value is added.
                    throw new InvalidOperationException(string.Format("Invalid command {0}", parsedArgs.m_command));
                }
            }
            catch (ArgumentException e)
            {
                // Covers every argument error, including the empty-message exception thrown when
                // there are no arguments, and answers it with the usage text.
                Logger.WriteError(e.Message);
                PrintUsage();
                return -1;
            }
            catch (Exception e)
            {
                // Any other failure, such as SQL errors, service timeouts or the
                // NotSupportedException from CheckVersion, is logged without printing usage.
                Logger.WriteException(e);
                Logger.WriteInfo("Failed to complete the operation successfully.");
                return -1;
            }
            finally
            {
                Logger.Cleanup();
            }

            // Reached only after a full install or uninstall.
            return 0;
        }

        /// <summary>
        /// Parse arguments, validate and update as neccessary.
        /// </summary>
        /// <param name="args">command arguments.</param>
        /// <param name="parsedArgs">Parsed results.</param>
        static void ParseArguments(string[] args, out ParsedArguments parsedArgs)
        {
            parsedArgs = new ParsedArguments();
            parsedArgs.m_options = new Switch(args);
            // With no arguments at all an ArgumentException with an empty message is thrown, so
            // Main logs a blank error and then the usage text.
            if (args.Length == 0)
            {
                throw new ArgumentException(string.Empty);
            }
            // Install is checked first, so it wins when both commands are given.
            if (parsedArgs.m_options.Is("install", 1))
            {
                parsedArgs.m_command = CommandTypeEnum.Install;
            }
            else if (parsedArgs.m_options.Is("uninstall", 1))
            {
                parsedArgs.m_command = CommandTypeEnum.Uninstall;
            }
            else
            {
                throw new ArgumentException("Wrong or missing command.");
            }
            string username = parsedArgs.m_options["user", 1];
            string password = parsedArgs.m_options["password", 1];
            // A user without a password is rejected. A password without a user is ignored, because
            // only the username decides the authentication mode below.
            if (username != null && password == null)
            {
                throw new ArgumentException("Missing password argument.");
            }
            parsedArgs.m_builder = new SqlConnectionStringBuilder();
            string instanceArg = parsedArgs.m_options["instance", 1];
            // "." targets the default instance; otherwise the raw argument is appended, so
            // /instance:INST,1433 gives "localhost\INST,1433" while m_instanceName below becomes
            // "INST".
            parsedArgs.m_builder["Data Source"] = instanceArg == null ? "." : @"localhost\" + instanceArg;
            parsedArgs.m_builder["Initial Catalog"] = "master";
            if (username == null)
            {
                parsedArgs.m_builder["Integrated Security"] = "true";
                parsedArgs.m_credential = null;
            }
            else
            {
                // "*" prompts on the console; any other value is copied into a read-only
                // SecureString, which SqlCredential needs.
                System.Security.SecureString passwordSecureString = password == "*" ? RetrievePasswordFromUser(username) : UserAccount.ConvertToSecureString(password);
                parsedArgs.m_credential = new SqlCredential(username, passwordSecureString);
            }
            // Binaries are taken from the folder that holds the running executable.
            parsedArgs.m_sourcePath = AppDomain.CurrentDomain.BaseDirectory;
            Logger.WriteInfo("Source directory to pick the RExtension binaries determined to be \"{0}\".", parsedArgs.m_sourcePath);
            
            parsedArgs.m_instanceName = ParseInstanceName(parsedArgs.m_options["instance", 1]);
            parsedArgs.m_sqlBinnPath = parsedArgs.m_options["sqlbinnpath", 1];
            parsedArgs.m_skipSqlExt = parsedArgs.m_options.Is("skipsqlext", 1);
            // -1 marks "not given" and is kept unless the switch has text. "/userpoolsize:5" gives
            // 5, while "abc" or "-2" throws.
            parsedArgs.m_userPoolSize = -1;
            string userPoolSizeString = parsedArgs.m_options["userpoolsize", 1];
            if (!string.IsNullOrEmpty(userPoolSizeString))
            {
                if (!int.TryParse(userPoolSizeString, out parsedArgs.m_userPoolSize) || parsedArgs.m_userPoolSize < 0)
                {
                    throw new ArgumentException(string.Format("Invalid value for user pool size {0}. Expected a non-negative integer value.", userPoolSizeString));
                }
            }

            // Worked cases: /userpoolsize:0 with /sqlbinnpath:X gives SqlSetup; no userpoolsize
            // and no sqlbinnpath gives RevoSetup; no userpoolsize with /sqlbinnpath:X gives XCopy.
            if (parsedArgs.m_userPoolSize == 0)
            {
                parsedArgs.m_installType = InstallType.SqlSetup;
                if (string.IsNullOrEmpty(parsedArgs.m_sqlBinnPath))
                {
                    throw new ArgumentException("Missing sqlbinnpath argument.");
                }
            }
            else
            {
                parsedArgs.m_installType = !string.IsNullOrWhiteSpace(parsedArgs.m_sqlBinnPath) ? InstallType.XCopy : InstallType.RevoSetup;
            }

            // Defaults to Error. Enum.TryParse here is case-sensitive and also accepts numeric
            // strings.
            parsedArgs.m_traceLevel = TraceLevelEnum.Error;
            string traceString = parsedArgs.m_options["tracelevel", 1];
            if (!string.IsNullOrEmpty(traceString) && !Enum.TryParse(traceString, out parsedArgs.m_traceLevel))
	        {
                throw new ArgumentException(string.Format("Invalid trace level vaue {0}.", traceString));
            }

            // Runs last because it reads m_installType, m_skipSqlExt, the connection builder and
            // the credential set above.
            UpdateParsedArguments(ref parsedArgs);
        }

        /// <summary>
        /// For XCopy and RevoSetup it opens a connection to master, checks the instance unless
        /// skipsqlext is set, and resolves the binn folder, with a given sqlbinnpath taking
        /// precedence. SqlSetup never connects but must name an instance.
        /// </summary>
        static void UpdateParsedArguments(ref ParsedArguments parsedArgs)
        {
            if (parsedArgs.m_installType != InstallType.SqlSetup)
            {
                using (SqlConnection connection = new SqlConnection(parsedArgs.m_builder.ConnectionString, parsedArgs.m_credential))
                {
                    Logger.WriteInfo("Connecting to SQL server...");
                    connection.Open();
                    // skipsqlext bypasses both the feature check and the version check.
                    if (!parsedArgs.m_skipSqlExt)
                    {
                        CheckVersion(connection);
                    }
                    
                    parsedArgs.m_sqlBinnPath = GetSqlServerBinnFolderPath(connection, parsedArgs.m_sqlBinnPath);
                    Logger.WriteInfo("Sql server binn directory is \"{0}\".", parsedArgs.m_sqlBinnPath);
                }
            }
            else if (string.IsNullOrEmpty(parsedArgs.m_instanceName))
            {
                throw new ArgumentException("instance argument is missing");
            }
        }
        
        /// <summary>
        /// Keeps the text before the first comma, so "INST,1433" becomes "INST"; null stays null
        /// and an empty string stays empty.
        /// </summary>
        static string ParseInstanceName(string instanceName)
        {
            return instanceName == null? instanceName : instanceName.Split(",".ToCharArray()).First();
        }

        static bool HasAdministratorPrivileges()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Under UAC a non-elevated token is not in the Administrators role, so this returns
            // false until the prompt is run as administrator.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        #region SQL helpers

        static string GetSqlServerLogFolderPath(SqlConnection connection, string sqlLogPathOverride)
        {
            if (!string.IsNullOrWhiteSpace(sqlLogPathOverride))
            {
                return sqlLogPathOverride;
            }

            const string sqlQuery = "select SERVERPROPERTY('ERRORLOGFILENAME')";
            using (SqlCommand command = new SqlCommand(sqlQuery, connection))
            {
                string sqlErrorLogFullPath = command.ExecuteScalar().ToString();
                return Path.GetDirectoryName(sqlErrorLogFullPath);
            }
        }

        /// <summary>
        /// A given override is returned unchanged. Otherwise the filename column holds a quoted
        /// executable path followed by arguments: "\"C:\Bin\sqlservr.exe\" -sINST" is cut at the
        /// last quote, its quotes are removed, and the result is "C:\Bin".
        /// </summary>
        static string GetSqlServerBinnFolderPath(SqlConnection connection, string sqlbinnPathOverride)
        {
            if (!string.IsNullOrWhiteSpace(sqlbinnPathOverride))
            {
                return sqlbinnPathOverride;
            }

            const string sqlQuery = @"select top 1 filename from sys.dm_server_services";
            using (SqlCommand command = new SqlCommand(sqlQuery, connection))
            {
                string sqlbinnFilePath = command.ExecuteScalar().ToString();
                return Path.GetDirectoryName(sqlbinnFilePath.Substring(0, sqlbinnFilePath.LastIndexOf('\"')).Replace("\"", string.Empty));
            }
        }

        /// <summary>
        /// Both checks throw NotSupportedException, which Main logs without printing usage.
        /// </summary>
        static void CheckVersion(SqlConnection connection)
        {
            const string getStateSqlQuery = @"select convert(bit, ISNULL(ServerProperty('isadvancedanalyticsinstalled'), 0))";
            using (SqlCommand command = new SqlCommand(getStateSqlQuery, connection))
            {
                // convert(bit) comes back as a bool, so the cast holds; ISNULL makes a missing
                // property read as false.
                bool isAAEenabled = (bool)command.ExecuteScalar();
                if (!isAAEenabled)
                {
                    throw new NotSupportedException("The Advanced Analytics Extensions feature is not enabled on the SQL Server instance. Run SQL Server 2016 setup again, select Advanced Analytics Extensions, and then run RegisterRExt.exe again.");
                }
            }

            const string getVersionSqlQuery = @"select convert(int, ISNULL(SERVERPROPERTY('sqlsatelliteversion'),0))";
            using (SqlCommand command = new SqlCommand(getVersionSqlQuery, connection))
            {
                int version = (int)command.ExecuteScalar();
                // Convert.ToInt32 turns a missing SqlSatelliteVersion setting into 0, which
                // matches only a server that reports 0 or no value.
                if (version != Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SqlSatelliteVersion"]))
                {
                    throw new NotSupportedException("The version of Advanced Analytics Extensions on the SQL Server instance is incompatible with the version of Revolution R Enterprise that you are installing. Refer to the documentation for SQL Server 2016 to determine a compatible version.");
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads keys without echoing them. Backspace removes the last character and erases one
        /// star, Enter ends the input, and every other key appends its KeyChar, even keys that show
        /// no visible character. The caller owns the returned SecureString.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dspose object before losing scope", Justification = "Returning a IDsiposable object, caller's responsibility to call Dispose on the returned object.")]
        private static SecureString RetrievePasswordFromUser(string username)
        {
            SecureString secureString = new SecureString();
            Console.Write("Enter password for {0}: ", username);
            bool readKeys = false;
            while (!readKeys)
            {
                var key = Console.ReadKey(true);
                switch (key.Key)
                {
                    case ConsoleKey.Backspace:
                        if (secureString.Length > 0)
                        {
                            secureString.RemoveAt(secureString.Length - 1);
                            Console.Write("\b \b");
                        }
                        break;
                    case ConsoleKey.Enter:
                        readKeys = true;
                        break;
                    default:
                        secureString.AppendChar(key.KeyChar);
                        Console.Write("*");
                        break;
                }
            }

            Console.WriteLine();
            // Read-only is required because the result is passed to SqlCredential, which rejects a
            // writable SecureString.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Only these two commands exist; ParseArguments sets one of them or throws.
        /// </summary>
        private enum CommandTypeEnum
        {
            Install,
            Uninstall
        };

        /// <summary>
        /// A mutable struct passed by out and then by ref, so parsing and UpdateParsedArguments
        /// fill the same copy; m_userPoolSize is -1 when the switch is not given.
        /// </summary>
        private struct ParsedArguments
        {
            public Switch m_options;
            public CommandTypeEnum m_command;
            public string m_instanceName;
            public SqlConnectionStringBuilder m_builder;
            public SqlCredential m_credential;
            public string m_sourcePath;
            public string m_sqlBinnPath;
            public bool m_skipSqlExt;
            public int m_userPoolSize;
            public InstallType m_installType;
            public TraceLevelEnum m_traceLevel;
        };
    }
}

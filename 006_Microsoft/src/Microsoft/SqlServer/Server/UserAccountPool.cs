#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using NetFwTypeLib;

namespace Microsoft.SqlServer.Server
{
    public class UserAccountPool
    {
        private static int size = Settings.ParseIntegerWithDefault(
            ConfigurationManager.AppSettings["UserAccountPoolSize"], 
            defaultValue: 10);

        private static string UserAccountNameFormat = "{0}{1:D2}";
        private static string UserAccountNameFormatWithoutInstance = "{0}User_{1}";

        private static string InstanceId = ConfigurationManager.AppSettings["DefaultInstanceName"];
        private static string InstanceLocation;
        private static bool IsXcopyInstall;
        private static string ConfigFilenameFormat = ConfigurationManager.AppSettings["UserAccountPoolConfigNameFormat"];
        private static string EntropyFileSuffix = ConfigurationManager.AppSettings["EntropyFileSuffix"];
        private static string ConfigFileSuffix = ConfigurationManager.AppSettings["ConfigFileSuffix"];

        private readonly Type type;
        private List<UserAccount> userAccountsList;

        private static string userAccountDescriptionFormat = "Local user account for execution of R scripts in SQL Server instance {0}";
        private static string firewallRuleNameFormat = "Block network access for R local user accounts in SQL Server instance {0}";

        private static bool enableFirewall = Settings.ParseBoolWithDefault(
            ConfigurationManager.AppSettings["EnableFirewall"],
            defaultValue: true);

        private static string ownerSddlFormat = "O:{0}";
        private static string daclSddlFormat = "D:{0}";
        private static string aceSddlFormat = "(A;;CC;;;{0})";

        private static string connectionString;
        private static SqlCredential credential;

        internal static int Size
        {
            get { return size; }
            set { size = value; }
        }

        internal List<UserAccount> UserAccountsList
        {
            get { return userAccountsList; }
        }

        public enum Type
        {
            SqlR = 0
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountPool"/> class.
        /// </summary>
        /// <param name="userAccountPoolType">Type of the user account pool.</param>
        internal UserAccountPool(Type userAccountPoolType)
        {
            this.type = userAccountPoolType;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="UserAccountPool"/> class.
        /// </summary>
        ~UserAccountPool()
        {
            if (this.userAccountsList != null)
            {
                foreach (UserAccount userAccount in this.userAccountsList)
                {
                    userAccount.Dispose();
                }
                this.userAccountsList = null;
            }
        }

        internal static int Install(string instance, string targetPath, bool xcopyInstall, int userPoolSize, 
            string connectionString, SqlCredential credential, out FileSecurity configFileSecurity)
        {
            Logger.WriteInfo("Creating user account pool...");
            SetupUserAccountPools(instance, targetPath, xcopyInstall, userPoolSize, connectionString, credential, out configFileSecurity);

            return Size;
        }

        internal static void Uninstall(string instanceId, string targetPath, bool xcopyInstall, int userPoolSize, 
            string connectionString, SqlCredential credential)
        {
            Logger.WriteInfo("Removing user account pool...");
            
            if (UserAccountPool.TryCleanupUserAccountPools(instanceId, targetPath, xcopyInstall, userPoolSize, connectionString, credential))
            {
                Logger.WriteInfo("User account pool with {0} users removed.", Size);
            }
            else
            {
                Logger.WriteInfo("User account pool with {0} users removed with failures. Please see log file {1} for more details.", 
                    Size, Logger.GetLogFilePath());
            }
        }

        internal static void SetupUserAccountPools(string instanceId, string instanceLocation, bool isXcopyInstall, int userPoolSize, 
            string connectionString, SqlCredential credential, out FileSecurity configFileSecurity)
        {
            // initialize out argument
            configFileSecurity = null;

            // setup static variables
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                InstanceId = instanceId;
            }
            InstanceLocation = instanceLocation;
            IsXcopyInstall = isXcopyInstall;
            if (userPoolSize >= 0)
            {
                Size = userPoolSize;
            }
            if (Size > 100)
            {
                throw new ArgumentException(
                    string.Format(
                        "User pool size provided {0} is invalid and needs to be less than {1}.",
                        Size,
                        100));
            }
            UserAccountPool.connectionString = connectionString;
            UserAccountPool.credential = credential;

            try
            {
                //
                // iterate over user account pools of all types (sqlr, etc.)
                //
                foreach (Type type in GetTypes())
                {
                    UserAccountPool userAccountPool = new UserAccountPool(type);
                    userAccountPool.Setup(out configFileSecurity);
                }
            }
            catch (Exception)
            {
                Logger.WriteInfo("User account pool creation encountered failure. Removing user account pool changes.");
                TryCleanupUserAccountPools(instanceId, instanceLocation, isXcopyInstall, userPoolSize, connectionString, credential);
                // throw since this setup was a failure
                throw;
            }
        }

        internal static bool TryCleanupUserAccountPools(string instanceId, string instanceLocation, bool isXcopyInstall, int userPoolSize, 
            string connection, SqlCredential credential)
        {
            bool cleanupSuccess = true;

            // setup static variables
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                InstanceId = instanceId;
            }
            IsXcopyInstall = isXcopyInstall;
            InstanceLocation = instanceLocation;
            if (userPoolSize >= 0)
            {
                Size = userPoolSize;
            }
            UserAccountPool.connectionString = connection;
            UserAccountPool.credential = credential;

            //
            // iterate over each user pool
            //
            if (Size > 0)
            {
                foreach (Type type in GetTypes())
                {
                    UserAccountPool userAccountPool = new UserAccountPool(type);
                    if (!userAccountPool.TryCleanup())
                    {
                        cleanupSuccess = false;
                    }
                }
            }

            return cleanupSuccess;
        }

        private bool IsUserAccountsPresent()
        {
            return File.Exists(GetEntropyFilePath()) && File.Exists(GetConfigFilePath());
        }

        internal void Setup(out FileSecurity configFileSecurity)
        {
            //
            // create necessary folder for the user accounts
            //
            string workingDirectoryRoot = GetWorkingDirectoryRoot();
            if (String.IsNullOrWhiteSpace(workingDirectoryRoot))
            {
                throw new DirectoryNotFoundException("Failed to find working directory root.");
            }

            // if the working directory does not exist, then create it.
            if (!Directory.Exists(workingDirectoryRoot))
            {
                Directory.CreateDirectory(workingDirectoryRoot);
            }

            if (!IsUserAccountsPresent() && Size > 0)
            {
                //
                // create accounts
                //
                CreateUserAccounts();

                //
                // create firewall rule
                //
                if (UserAccountPool.enableFirewall)
                {
                    AddFirewallRule();

                    //
                    // cause warning if firewall is not enabled.
                    //
                    CheckFirewallStatus();
                }

                //
                // create the user working directories.
                //
                CreateUserWorkingDirectories(workingDirectoryRoot);

                //
                // save user account config
                //
                SaveConfig();
            }
            else
            {
                Logger.WriteInfo("User account pool already exists or zero user accounts. Skipping user account pool creation.");
            }

            //
            // Note: Always grab sids for an up-to-date config file security.
            //
            configFileSecurity = GetConfigFileSecurity(this.GetOwnerSids());
        }

        internal bool TryCleanup()
        {
            bool cleanupSuccess = true;

            //
            // delete user account configuration
            //
            if (!this.TryDeleteConfig())
            {
                cleanupSuccess = false;
            }

            // try to remove the working directories
            string workingDirectoryRoot = null;
            if (TryGetWorkingDirectoryRoot(out workingDirectoryRoot)
                && !string.IsNullOrWhiteSpace(workingDirectoryRoot) 
                && Directory.Exists(workingDirectoryRoot)
                && !TryRemoveWorkingDirectories(workingDirectoryRoot))
            {
                cleanupSuccess = false;
            }
            // try to remove the firewall rule
            if (enableFirewall && !TryRemoveFirewallRule())
            {
                cleanupSuccess = false;
            }
            // try to remove the user accounts
            if (!this.TryRemoveUserAccounts())
            {
                cleanupSuccess = false;
            }

            // try to remove the user group sql login
            string userGroupSid = this.GetUserGroupSid();
            if (!this.TryDeleteUserGroupSqlLogin(userGroupSid))
            {
                cleanupSuccess = false;
            }

            // for xcopy install, remove the xcopy user group
            if (IsXcopyInstall)
            {
                if (!this.TryRemoveXcopyUserGroup())
                {
                    cleanupSuccess = false;
                }
            }

            return cleanupSuccess;
        }

        /// <summary>
        /// Create the local user accounts. Add them to the local user group.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        internal void CreateUserAccounts()
        {
            Logger.WriteInfo("Creating user accounts.");

            // create the accounts
            this.userAccountsList = new List<UserAccount>();
            string userGroupSid = this.GetUserGroupSid();
            List<string> userAccountNamesList = this.GetUserAccountNames().ToList();
            int i = 0;
            foreach (string userAccountName in userAccountNamesList)
            {
                i++;
                UpdateStatus(i, userAccountNamesList.Count);
                if (string.IsNullOrEmpty(userAccountName))
                {
                    throw new InvalidOperationException("Failed to create user accounts.");
                }

                string userAccountDescription = string.Format(userAccountDescriptionFormat, InstanceId);
                UserAccount userAccount = UserAccount.Create(userAccountName, userAccountDescription);
                if (!string.IsNullOrEmpty(userGroupSid))
                {
                    userAccount.AddToGroup(userGroupSid);
                }
                userAccountsList.Add(userAccount);
            }

            // add user group SQL login for SQL's WindowsUserAuthentication.
            CreateUserGroupSqlLogin(userGroupSid);
        }

        internal bool TryRemoveUserAccounts()
        {
            Logger.WriteInfo("Removing user accounts.");

            bool removalSucceeded = true;

            List<string> userAccountNames = this.GetUserAccountNamesForDeletion().ToList();
            int i = 0;
            foreach (string userAccountName in userAccountNames)
            {
                i++;
                UpdateStatus(i, userAccountNames.Count);
                if (!string.IsNullOrEmpty(userAccountName) && !UserAccount.TryRemove(userAccountName))
                {
                    removalSucceeded = false;
                }
            }

            return removalSucceeded;
        }

        internal void CreateUserWorkingDirectories(string workingDirectoryRoot)
        {
            Logger.WriteInfo("Creating working directory for user accounts.");
            //
            // all directories will have below permissions.
            // 1) class owner (class owner's primary group too).
            // 2) BuiltinAdministrators - Full permissions.
            // 3) Class user - Read (Execute/List) only at root, so can't enumerate other user accounts, and can't create new file/folder.
            // 4) Class user - Full permission at user account's working directory, and all its child objects combined.
            //
            foreach (UserAccount userAccount in this.userAccountsList)
            {
                DirectorySecurity userAccountDirectorySecurity = GetWorkingDirectorySecurity(userAccount);
                userAccount.CreateWorkingDirectory(workingDirectoryRoot, userAccountDirectorySecurity);
            }
        }

        internal bool TryRemoveWorkingDirectories(string workingDirectoryRoot)
        {
            Logger.WriteInfo("Deleting working directory for user accounts.");
            bool removalSucceeded = true;

            List<string> userAccountNames = this.GetUserAccountNamesForDeletion().ToList();
            int i = 0;
            foreach (string userAccountName in userAccountNames)
            {
                i++;
                UpdateStatus(i, userAccountNames.Count);
                if (!string.IsNullOrEmpty(userAccountName))
                {
                    UserAccount userAccount = UserAccount.FindByName(userAccountName);
                    try
                    {
                        if ((userAccount != null) && !userAccount.TryRemoveUserWorkingDirectory(workingDirectoryRoot))
                        {
                            removalSucceeded = false;
                        }
                    }
                    finally
                    {
                        if (userAccount != null)
                        {
                            userAccount.Dispose();
                        }
                    }
                }
            }

            return removalSucceeded;
        }

        private static void UpdateStatus(int index, int count)
        {
            if (index == 1)
            {
                // for the first process display a message that we're processing accounts
                Console.Write("Processing ");
            }  
            Console.Write("{0:000}/{1:000}", index, count);
            // if we are done processing all accounts, move to next line
            if (index == count)
            {
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Persist user account config data.
        /// </summary>
        internal void SaveConfig()
        {
            Logger.WriteInfo("Saving user account configuration.");

            IEnumerable<string> ownerSids = this.GetOwnerSids();

            // gather user account data
            IEnumerable<byte> configData = new List<byte>();
            foreach (UserAccount userAccount in this.userAccountsList)
            {
                configData = configData.Concat(userAccount.GetConfigData());
            }

            FileSecurity configFileSecurity = GetConfigFileSecurity(ownerSids);

            // persist the accounts
            byte[] entropyData = new byte[256];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(entropyData);
            }

            //
            // protect and save both byte arrays to disk.
            // we need entropy to be saved first, since the accounts config save looks for entropy being available.
            //
            SaveProtectedConfig(entropyData, null, GetEntropyFilePath(), configFileSecurity);
            SaveProtectedConfig(configData.ToArray(), entropyData, GetConfigFilePath(), configFileSecurity);
        }

        /// <summary>
        /// Attempt to delete config and entropy files.
        /// </summary>
        /// <returns>true if old config and entropy files were deleted. false if some/all failed to delete</returns>
        internal bool TryDeleteConfig()
        {
            Logger.WriteInfo("Deleting user account configuration.");
            bool cleanupSucceeded = true;
            string configFilePath = this.GetConfigFilePath();
            if (!TryDeleteFile(configFilePath))
            {
                cleanupSucceeded = false;
            }

            string entropyFilePath = this.GetEntropyFilePath();
            if (!TryDeleteFile(entropyFilePath))
            {
                cleanupSucceeded = false;
            }

            return cleanupSucceeded;
        }

        internal static IEnumerable<Type> GetTypes()
        {
            // get all types and return
            return Enum.GetValues(typeof(Type)) as IEnumerable<Type>;
        }

        internal string GetConfigFilePath()
        {
            return Path.Combine(
                InstanceLocation,
                string.Format(ConfigFilenameFormat, this.type.ToString(), ConfigFileSuffix));
        }

        internal string GetEntropyFilePath()
        {
            return Path.Combine(
                InstanceLocation,
                string.Format(ConfigFilenameFormat, this.type.ToString(), EntropyFileSuffix));
        }

        internal void AddFirewallRule()
        {
            // Block network access for local user account used to execute R scripts.
            Logger.WriteInfo("Adding firewall rule for user account pool.");
            try
            {
                // Add firewall rule
                INetFwPolicy2 firewallPolicy = GetFirewallPolicy();
                firewallPolicy.Rules.Add(this.CreateFirewallRule());
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Adding firewall rule failed", e);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static bool TryRemoveFirewallRule()
        {
            // Block network access for local user account used to execute R scripts.
            Logger.WriteInfo("Removing firewall rule for user account pool.");
            string firewallRuleName = GetFirewallRuleName();
            try
            {
                INetFwPolicy2 firewallPolicy = GetFirewallPolicy();
                if (firewallPolicy.Rules.Cast<INetFwRule>().Any(rule => string.CompareOrdinal(rule.Name, firewallRuleName) == 0))
                {
                    // Remove firewall rule
                    firewallPolicy.Rules.Remove(firewallRuleName);
                }

                return true;
            }
            catch(Exception e)
            {
                Logger.WriteInfo("Failed to remove firewall rule '{0}'.", firewallRuleName);
                Logger.WriteException(e);
                return false;
            }
        }

        internal IEnumerable<string> GetOwnerSids()
        {
            // NOTE: Owners will have full access to config and other files and directories created by InstallHelper.

            if (IsXcopyInstall)
            {
                // If we are doing xcopy install, set the owner as local service sid.
                return new List<string> { new SecurityIdentifier(WellKnownSidType.LocalServiceSid, domainSid: null).Value };
            }

            switch (this.type)
            {
                // We need to explicitly add owners for above cases.
                case Type.SqlR:
                    return new List<string>() { Settings.GetLaunchpadGroup(InstanceId), Settings.GetSqlServerGroup(InstanceId) };
                default:
                    return null;
            }
        }

        private void CreateUserGroupSqlLogin(string userGroupSid)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, userGroupSid))
                    {
                        if (groupPrincipal != null)
                        {
                            using (SqlConnection connection = new SqlConnection(connectionString, credential))
                            {
                                connection.Open();
                                // need singleslash, because SQLBU #835654
                                string userGroupName = string.Format(@"{0}\{1}", Environment.MachineName, groupPrincipal.Name);
                                string createLoginSql = 
                                    @"if not exists(select principal_id from sys.server_principals where name = @userGroupName and type_desc = 'WINDOWS_GROUP') 
                                    begin
                                        declare @createLogin nvarchar(max) = N'create login ' + quotename(@userGroupName) + N' from windows with default_database=[master]';
                                        exec (@createLogin);
                                    end";
                                using (SqlCommand command = new SqlCommand(createLoginSql, connection))
                                {
                                    command.Parameters.AddWithValue("@userGroupName", userGroupName);
                                    command.ExecuteNonQuery();
                                    Logger.WriteInfo("Created SQL login for the R SQL user group {0}", userGroupName);
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool TryDeleteUserGroupSqlLogin(string userGroupSid)
        {
            bool success = false;
            if (!string.IsNullOrEmpty(connectionString))
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, userGroupSid))
                    {
                        if (groupPrincipal != null)
                        {
                            using (SqlConnection connection = new SqlConnection(connectionString, credential))
                            {
                                connection.Open();
                                // need single backslash here because of windows authentication weirdness (SQLBU #835654)
                                string userGroupName = string.Format(@"{0}\{1}", Environment.MachineName, groupPrincipal.Name);
                                string dropLoginSql = 
                                    @"if exists(select principal_id from sys.server_principals where name = @userGroupName and type_desc = 'WINDOWS_GROUP') 
                                    begin
                                        declare @dropLogin nvarchar(max) = N'drop login ' + quotename(@userGroupName);
                                        exec (@dropLogin);
                                    end";
                                using (SqlCommand command = new SqlCommand(dropLoginSql, connection))
                                {
                                    command.Parameters.AddWithValue("@userGroupName", userGroupName);
                                    command.ExecuteNonQuery();
                                    Logger.WriteInfo("Dropped SQL login for the R SQL user group {0}", userGroupName);
                                    success = true;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                success = true;
            }
            return success;
        }

        private string FindOrCreateXcopyUserGroupSid()
        {
            string xcopyGroupName = "SQLRUserGroup";

            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                string accountNameToFind = InstanceId.Equals(System.Configuration.ConfigurationManager.AppSettings["DefaultInstanceName"], StringComparison.OrdinalIgnoreCase) ?
                                                xcopyGroupName :
                                                string.Format("{0}{1}", xcopyGroupName, InstanceId);

                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(
                    context,
                    IdentityType.Name,
                    accountNameToFind))
                {
                    if (groupPrincipal == null)
                    {
                        using (GroupPrincipal newGroupPrincipal = new GroupPrincipal(context, accountNameToFind))
                        {
                            newGroupPrincipal.Save();

                            return newGroupPrincipal.Sid.Value;
                        }
                    }
                    else
                    {
                        return groupPrincipal.Sid.Value;
                    }
                }
            }
        }

        private bool TryRemoveXcopyUserGroup()
        {
            String xcopyGroupName = "SQLRUserGroup";

            bool deleted = false;
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                string accountNameToFind = InstanceId.Equals(System.Configuration.ConfigurationManager.AppSettings["DefaultInstanceName"], StringComparison.OrdinalIgnoreCase) ?
                                                xcopyGroupName :
                                                string.Format("{0}{1}", xcopyGroupName, InstanceId);

                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(
                    context,
                    IdentityType.Name,
                    accountNameToFind))
                {
                    if (groupPrincipal != null)
                    {
                        groupPrincipal.Delete();
                        deleted = true;
                    }
                }
            }

            return deleted;
        }

        private string GetUserGroupSid()
        {
            // For xcopy install, find or create the xcopy user group.
            if (IsXcopyInstall)
            {
                // Find or create the xcopy user group.
                return this.FindOrCreateXcopyUserGroupSid();
            }

            switch (this.type)
            {
                // If we are doing regular SQL install, we have user group by service install.
                case Type.SqlR:
                    return Settings.GetSqlRUserGroup(InstanceId);
                default:
                    return null;
            }
        }

        private DirectorySecurity GetWorkingDirectorySecurity(UserAccount userAccount)
        {
            DirectorySecurity directorySecurity = new DirectorySecurity();

            // Add ACL for owners (local service SID if xcopy install, sql write group SID and Launchpad user group SID of instance otherwise)
            IEnumerable<string> ownerSids = this.GetOwnerSids();
            foreach (string sidString in ownerSids)
            {
                if (!string.IsNullOrWhiteSpace(sidString))
                {
                    var sid = new SecurityIdentifier(sidString);
                    var access = new FileSystemAccessRule(
                        sid,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                    directorySecurity.AddAccessRule(access);
                }
            }

            // Add Builtin/Administrators SID
            var builtinAdministratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);
            var builtinAdministratorsAccess = new FileSystemAccessRule(
                builtinAdministratorsSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            directorySecurity.AddAccessRule(builtinAdministratorsAccess);

            // Add ACLs to allow user account to read the user account working directory root. 
            // Read is to List and traverse contents within the directory
            FileSystemAccessRule userAccountAccess = new FileSystemAccessRule(
                userAccount.Principal.Sid,
                FileSystemRights.Read,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow);
            directorySecurity.AddAccessRule(userAccountAccess);

            // Add Inheritable ACLs to user account to have most rights to its working Directory, and child objects.
            FileSystemAccessRule userAccountFileAccess = new FileSystemAccessRule(
                userAccount.Principal.Sid,
                FileSystemRights.ReadData
                | FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.ReadAttributes
                | FileSystemRights.WriteAttributes
                | FileSystemRights.ReadPermissions,
                inheritanceFlags: InheritanceFlags.ContainerInherit,
                propagationFlags: PropagationFlags.InheritOnly,
                type: AccessControlType.Allow);
            directorySecurity.AddAccessRule(userAccountFileAccess);

            FileSystemAccessRule userAccountDirAccess = new FileSystemAccessRule(
                userAccount.Principal.Sid,
                FileSystemRights.ReadData
                | FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.ReadAttributes
                | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete
                | FileSystemRights.ReadPermissions,
                inheritanceFlags: InheritanceFlags.ObjectInherit,
                propagationFlags: PropagationFlags.InheritOnly,
                type: AccessControlType.Allow);
            directorySecurity.AddAccessRule(userAccountDirAccess);

            //
            // Protect inherited access rules to fix directory permissions on upgrade and reinstalls.
            //
            directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            return directorySecurity;
        }

        private static FileSecurity GetConfigFileSecurity(IEnumerable<string> ownerSidStrings)
        {
            FileSecurity fileSecurity = new FileSecurity();

            // Add ACL for owners (local service SID if xcopy install, sql write group SID and Launchpad user group SID of instance otherwise)
            foreach (string sidString in ownerSidStrings)
            {
                if (!string.IsNullOrWhiteSpace(sidString))
                {
                    var sid = new SecurityIdentifier(sidString);
                    var access = new FileSystemAccessRule(
                        sid,
                        FileSystemRights.Read,
                        AccessControlType.Allow);
                    fileSecurity.AddAccessRule(access);
                }
            }

            // Add Builtin/Administrators SID
            var builtinAdministratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);
            var builtinAdministratorsAccess = new FileSystemAccessRule(
                builtinAdministratorsSid,
                FileSystemRights.FullControl,
                AccessControlType.Allow);
            fileSecurity.AddAccessRule(builtinAdministratorsAccess);

            //
            // Protect inherited access rules to fix file permissions on upgrade and reinstalls.
            //
            fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            return fileSecurity;
        }

        internal static string GetWorkingDirectoryRoot()
        {
            return Settings.GetWorkingDirectory(InstanceId, Path.GetDirectoryName(InstanceLocation), IsXcopyInstall);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static bool TryGetWorkingDirectoryRoot(out string workingDirectoryRoot)
        {
            // initialize out argument
            workingDirectoryRoot = null;
            try
            {
                workingDirectoryRoot = UserAccountPool.GetWorkingDirectoryRoot();
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Unable to get working directory root for cleanup.");
                Logger.WriteException(e);
                return false;
            }
            return true;
        }

        private string GenerateUserName(int index, bool withInstance = true)
        {
            if (string.IsNullOrEmpty(UserAccountNameFormat))
            {
                return null;
            }
            else if (withInstance)
            {
                return string.Format(UserAccountNameFormat, InstanceId, index);
            }
            else
            {
                return string.Format(UserAccountNameFormatWithoutInstance, this.type.ToString(), index);
            }   
        }

        /// <summary>
        /// Gets names of user accounts of the pool.
        /// </summary>
        /// <param name="withInstance">Whether the names include the instance name.</param>
        /// <returns>IEnumerable of user account names.</returns>
        internal IEnumerable<string> GetUserAccountNames(bool withInstance = true)
        {
            for (int index = 0; index < Size; index++)
            {
                yield return this.GenerateUserName(index + 1, withInstance);
            }
        }

        /// <summary>
        /// Gets names of user accounts for deletion, i.e. the user accounts with instance names.
        /// </summary>
        /// <returns>IEnumerable of user account names for deletion.</returns>
        private IEnumerable<string> GetUserAccountNamesForDeletion()
        {
            return this.GetUserAccountNames();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static bool TryDeleteFile(string path)
        {
            if (path != null && File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    Logger.WriteInfo("Failed to delete file {0}.", path);
                    Logger.WriteException(e);
                    return false;
                }
                return !File.Exists(path);
            }
            return true;
        }

        /// <summary>
        /// Save protected config blob to config file.
        /// </summary>
        /// <param name="configData">Config data.</param>
        /// <param name="entropyData">Entropy to use.</param>
        /// <param name="configPath">Path to write config.</param>
        /// <param name="configFileSecurity">The security descriptor for the config file to be created.</param>
        private static void SaveProtectedConfig(byte[] configData, byte[] entropyData, string configPath, FileSecurity configFileSecurity)
        {
            // Protected data with DPAPI
            byte[] protectedConfigData = ProtectedData.Protect(configData, entropyData, DataProtectionScope.LocalMachine);

            // Persist active accounts
            using (FileStream fileStream = new FileStream(
                configPath, 
                FileMode.Create, 
                FileSystemRights.Write, 
                FileShare.None, 
                4096, 
                FileOptions.None, 
                configFileSecurity))
            {
                fileStream.Write(protectedConfigData, 0, protectedConfigData.Length);
            }
        }

        private static INetFwPolicy2 GetFirewallPolicy()
        {   
            return (INetFwPolicy2)Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
        }

        private static IEnumerable<NET_FW_PROFILE_TYPE2_> GetNetworkProfiles()
        {
            IEnumerable<NET_FW_PROFILE_TYPE2_> profiles = (IEnumerable<NET_FW_PROFILE_TYPE2_>)Enum.GetValues(typeof(NET_FW_PROFILE_TYPE2_));
            return profiles.Where(networkProfile => networkProfile != NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL);
        }
        
        private INetFwRule3 CreateFirewallRule()
        {
            INetFwRule3 firewallRule = (INetFwRule3)Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FWRule", true));

            firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
            firewallRule.Enabled = true;
            firewallRule.InterfaceTypes = "All";
            firewallRule.ApplicationName = null; // This means all applications.
            firewallRule.Name = GetFirewallRuleName();
            firewallRule.LocalUserAuthorizedList = GetFirewallUserList();
            firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
            return firewallRule;
        }

        private string GetFirewallUserList()
        {
            string firewallUserList = string.Format(ownerSddlFormat, "LS");
            string userAccountsAces = string.Empty;

            foreach (UserAccount userAccount in this.userAccountsList)
            {
                userAccountsAces += string.Format(aceSddlFormat, userAccount.Sid);
            }

            firewallUserList += string.Format(daclSddlFormat, userAccountsAces);
            
            return firewallUserList;
        }
        private static string GetFirewallRuleName()
        {
            return string.Format(firewallRuleNameFormat, InstanceId);
        }
        
        private static void CheckFirewallStatus()
        {
            INetFwPolicy2 firewallPolicy = GetFirewallPolicy();
            IEnumerable<NET_FW_PROFILE_TYPE2_> networkProfiles = UserAccountPool.GetNetworkProfiles();
            List<NET_FW_PROFILE_TYPE2_> networkProfilesWithDisabledFirewall = networkProfiles.Where(networkProfile => !firewallPolicy[networkProfile]).ToList();

            if (networkProfilesWithDisabledFirewall.Count == 0)
            {
                return;
            }

            string networkProfilesWithDisabledFirewallString =
                string.Join(", ", networkProfilesWithDisabledFirewall.Select(networkProfile => networkProfile.ToString().Replace("NET_FW_PROFILE2_", string.Empty)));
            string warningFormat = "***WARNING: For security reasons, it is recommended to block network access for R processes executing under local user accounts. "
                + "It appears that Windows Firewall is currently disabled for the {0} {1}. Please enable Windows Firewall or use another firewall to block network access";
            string warning = string.Empty;
            if (networkProfilesWithDisabledFirewall.Count() > 1)
            {
                warning = string.Format(warningFormat, "Network Profiles ", networkProfilesWithDisabledFirewallString);
            }
            else
            {
                warning = string.Format(warningFormat, "Network Profile ", networkProfilesWithDisabledFirewallString);
            }

            Logger.WriteError(warning);
        }
    }
}

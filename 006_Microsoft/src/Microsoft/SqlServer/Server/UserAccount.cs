/*
 * Wraps one local Windows user account. Create makes a new account with a random password,
 * FindByName binds to an existing one, and TryRemove deletes one by name. Each instance owns its
 * UserPrincipal and, for created accounts, its SecureString password, and Dispose releases both.
 * CreateWorkingDirectory makes a folder named after the account under a given root, replacing any
 * existing one. GetConfigData formats the name and password through the UserAccountConfigFormat
 * setting and returns the result as UTF-16 bytes.
 */
namespace Microsoft.SqlServer.Server
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.AccountManagement;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Class for creating / removing user accounts.
    /// </summary>
    public class UserAccount : IDisposable
    {
        /// <summary>
        /// Gets config file format.
        /// </summary>
        static string ConfigFormat = ConfigurationManager.AppSettings["UserAccountConfigFormat"];

        readonly string name;
        /// <summary>
        /// Stays null for accounts bound through FindByName, so only created accounts can produce
        /// config data.
        /// </summary>
        SecureString password;
        UserPrincipal principal;
        /// <summary>
        /// Null until CreateWorkingDirectory or TryFindWorkingDirectory sets it.
        /// </summary>
        DirectoryInfo workingDirectory;

        /// <summary>
        /// The new instance takes ownership of both the password and the principal and disposes
        /// them.
        /// </summary>
        private UserAccount(string userAccountName, SecureString userPassword, UserPrincipal userPrincipal)
        {
            name = userAccountName;
            password = userPassword;
            principal = userPrincipal;
            workingDirectory = null;
        }

        /// <summary>
        /// The name is taken from the principal's Name property.
        /// </summary>
        private UserAccount(UserPrincipal userPrincipal)
        {
            name = userPrincipal.Name;
            password = null;
            principal = userPrincipal;
            workingDirectory = null;
        }

        /// <summary>
        /// User account name.
        /// </summary>
        internal string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Gets user account password.
        /// </summary>
        internal SecureString Password
        {
            get
            {
                return password;
            }
        }

        /// <summary>
        /// Gets windows user account principal object.
        /// </summary>
        internal UserPrincipal Principal
        {
            get
            {
                return principal;
            }
        }

        /// <summary>
        /// Gets user working directory.
        /// </summary>
        internal DirectoryInfo WorkingDirectory
        {
            get
            {
                return workingDirectory;
            }
        }

        /// <summary>
        /// Gets user account sid.
        /// </summary>
        public string Sid
        {
            get
            {
                // Needs an undisposed instance, because Dispose sets principal to null.
                return this.principal.Sid.Value;
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~UserAccount()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the resources have already been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Should release managed objects.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Each field is set to null after release, so a second Dispose does nothing.
            if (disposing)
            {
                if (principal != null)
                {
                    principal.Dispose();
                    principal = null;
                }

                if (password != null)
                {
                    password.Dispose();
                    password = null;
                }
            }
        }

        /// <summary>
        /// Create a local user account.
        /// </summary>
        /// <param name="userAccountName">Name of the user account to create.</param>
        /// <param name="descriptionString">Description for the user account.</param>
        /// <returns>Newly created machine user account.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        internal static UserAccount Create(string userAccountName, string descriptionString)
        {
            // Ownership passes to the new UserAccount by setting the locals to null; the finally
            // block disposes them only if a step failed, for example the password when
            // CreatePrincipal throws.
            UserPrincipal up = null;
            UserAccount userAccount = null;
            SecureString secureString = null;
            try
            {
                secureString = GenerateRandomPassword();
                up = CreatePrincipal(userAccountName, secureString, descriptionString);
                userAccount = new UserAccount(userAccountName, secureString, up);
                up = null;
                secureString = null;
            }
            finally
            {
                if (up != null)
                {
                    up.Dispose();
                }
                if (secureString != null)
                {
                    secureString.Dispose();
                }
            }
            return userAccount;
        }

        internal void CreateWorkingDirectory(string workingDirectoryRoot, DirectorySecurity userWorkingDirectorySecurity)
        {
            // The root must already exist; this method never creates it.
            if (string.IsNullOrWhiteSpace(workingDirectoryRoot) || !System.IO.Directory.Exists(workingDirectoryRoot))
            {
                throw new DirectoryNotFoundException("Working directory root not found.");
            }

            // Any existing folder for this account is deleted first, so the new one starts empty
            // and has exactly the security passed in.
            if (!TryRemoveUserWorkingDirectory(workingDirectoryRoot))
            {
                throw new InvalidOperationException("Cannot remove working directory.");
            }

            string userWorkingDirectory = GetWorkingDirectory(workingDirectoryRoot);
            if (string.IsNullOrWhiteSpace(userWorkingDirectory))
            {
                throw new InvalidOperationException("Failed to create user working directory.");
            }
            // The created folder becomes the tracked working directory.
            this.workingDirectory = System.IO.Directory.CreateDirectory(userWorkingDirectory, userWorkingDirectorySecurity);
        }

        /// <summary>
        /// Inspect user principal and remove user working directory when working directory has been created.
        /// </summary>
        /// <param name="workingDirectoryRoot">Parent directory that contains user working directory.</param>
        /// <returns>True, if the user directory is removed. Otherwise false.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal bool TryRemoveUserWorkingDirectory(string workingDirectoryRoot)
        {
            // Nothing to delete counts as success: returns true when no folder is tracked and none
            // exists at root\name.
            if (workingDirectory == null && !TryFindWorkingDirectory(workingDirectoryRoot))
            {
                return true;
            }

            try
            {
                // Deletes recursively, with all contents; a failure is logged and reported as
                // false rather than thrown.
                workingDirectory.Delete(true);
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to remove user working directory {0}.", this.workingDirectory);
                Logger.WriteException(e);
                return false;
            }

            return !workingDirectory.Exists;
        }

        /// <summary>
        /// Remove user account from machine.
        /// </summary>
        /// <param name="userAccountName">Name of the machine user account to be removed.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static bool TryRemove(string userAccountName)
        {
            // Returns true when the account was deleted or was not found at all; it returns false
            // only after a lookup or delete error has been logged.
            bool userAccountRemoved = false;
            try
            {
                using (UserAccount userAccount = FindByName(userAccountName))
                {
                    if (userAccount != null && userAccount.principal != null)
                    {
                        userAccount.principal.Delete();
                    }
                    userAccountRemoved = true;
                }
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to delete the user account: {0}. Please delete the account manually.", userAccountName);
                Logger.WriteException(e);
            }

            return userAccountRemoved;
        }

        /// <summary>
        /// Convert a secure string to an unsecure string.
        /// </summary>
        /// <param name="secureString">Secure string to convert.</param>
        /// <returns>Unsecure string.</returns>
        internal static string ConvertToUnsecureString(SecureString secureString)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // The characters are copied into an unmanaged UTF-16 buffer, and the finally block
                // zeroes and frees that buffer once the managed string is built.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Find user account by user name.
        /// </summary>
        /// <param name="userAccountName">Name of user account to find.</param>
        /// <returns>User account.</returns>
        internal static UserAccount FindByName(string userAccountName)
        {
            UserPrincipal up = null;
            UserAccount userAccount = null;
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    // Looks up the SAM account name on the local machine; returns null when no
                    // such user exists.
                    up = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userAccountName);
                    if (up != null)
                    {
                        userAccount = new UserAccount(up);
                        // Nulling up hands the principal to the UserAccount so the finally block
                        // leaves it undisposed.
                        up = null;
                    }
                }
            }
            finally
            {
                if (up != null)
                {
                    up.Dispose();
                    up = null;
                }
            }
            return userAccount;
        }

        /// <summary>
        /// Create user config data.
        /// </summary>
        /// <returns>Config information as Unicode bytes.</returns>
        internal IEnumerable<byte> GetConfigData()
        {
            // {0} receives the account name and {1} the plain password. The password must be
            // non-null, which holds only for created accounts.
            string config = string.Format(ConfigFormat, this.name, ConvertToUnsecureString(this.password));
            return Encoding.Unicode.GetBytes(config);
        }

        /// <summary>
        /// Add user into a group.
        /// </summary>
        /// <param name="groupSid">SID of group.</param>
        internal void AddToGroup(string groupSid)
        {
            AddPrincipalToGroup(principal, groupSid);
        }

        /// <summary>
        /// Create user principal object.
        /// </summary>
        /// <param name="userAccountName">User account name.</param>
        /// <param name="passwordSecureString">User account password in secure form.</param>
        /// <param name="descriptionString">Description for the user account.</param>
        /// <returns>User principal object.</returns>
        private static UserPrincipal CreatePrincipal(string userAccountName, SecureString passwordSecureString, string descriptionString)
        {
            UserPrincipal up = null;
            UserPrincipal result = null;
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    // The final true creates the account enabled.
                    up = new UserPrincipal(context, userAccountName,
                        ConvertToUnsecureString(passwordSecureString),
                        true);
                    up.Name = userAccountName;
                    up.Description = descriptionString;
                    // The password can neither be changed nor expire, so the password written by
                    // GetConfigData stays valid.
                    up.UserCannotChangePassword = true;
                    up.PasswordNeverExpires = true;
                    up.DisplayName = userAccountName;
                    // Save commits the new account to the local machine; until then it does not
                    // exist.
                    up.Save();
                    result = up;
                    up = null;
                }
            }
            finally
            {
                if (up != null)
                {
                    up.Dispose();
                    up = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Add user principal to group with given principal SID.
        /// </summary>
        /// <param name="userPrincipal">User account principal.</param>
        /// <param name="groupSid">SID of the group.</param>
        private static void AddPrincipalToGroup(UserPrincipal userPrincipal, string groupSid)
        {
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
            {
                // The group is found by SID rather than by name, and a missing group throws
                // InvalidOperationException.
                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(principalContext,
                    IdentityType.Sid, groupSid))
                {
                    if (group == null)
                    {
                        throw new InvalidOperationException(string.Format("Cannot find group with identity {0}.", groupSid));
                    }
                    group.Members.Add(userPrincipal);
                    group.Save();
                }
            }
        }

        /// <summary>
        /// Create a random password in secure form.
        /// </summary>
        /// <returns>Generated secure string.</returns>
        internal static SecureString GenerateRandomPassword()
        {
            // 96 random bytes encode to exactly 128 Base64 characters with no padding, and the
            // UserAccountPasswordPrefix setting is placed before them; a missing setting adds
            // nothing.
            byte[] inputKey = new byte[96];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(inputKey);
            }
            return ConvertToSecureString(ConfigurationManager.AppSettings["UserAccountPasswordPrefix"] + System.Convert.ToBase64String(inputKey));
        }

        /// <summary>
        /// Convert a regular string to secure string.
        /// </summary>
        /// <param name="regularText">Regular string to be converted.</param>
        /// <returns>Secure string.</returns>
        public static SecureString ConvertToSecureString(string regularText)
        {
            SecureString result = null;
            SecureString tempSecureString = null;
            // Null throws ArgumentException; an empty string yields an empty read-only
            // SecureString.
            if (regularText == null)
            {
                throw new ArgumentException("String to be converted cannot be null.");
            }

            try
            {
                tempSecureString = new SecureString();
                for (int i = 0; i < regularText.Length; i++)
                {
                    tempSecureString.AppendChar(regularText[i]);
                }
                // Read-only so the result can be passed to SqlCredential; the temporary is
                // disposed only if copying failed.
                tempSecureString.MakeReadOnly();
                result = tempSecureString;
                tempSecureString = null;
            }
            finally
            {
                if (tempSecureString != null)
                {
                    tempSecureString.Dispose();
                    tempSecureString = null;
                }
            }

            return result;
        }

        string GetWorkingDirectory(string userWorkingDirectoryRoot)
        {
            // Returns null when the root is blank or missing or the account has no name; for
            // example, root "D:\Work" with name "User01" gives "D:\Work\User01".
            if (string.IsNullOrWhiteSpace(userWorkingDirectoryRoot) ||
                !Directory.Exists(userWorkingDirectoryRoot) ||
                (string.IsNullOrEmpty(name)))
            {
                return null;
            }

            return Path.Combine(userWorkingDirectoryRoot, name);
        }

        bool TryFindWorkingDirectory(string workingDirectoryRoot)
        {
            string workingDirectoryPath = GetWorkingDirectory(workingDirectoryRoot);
            // workingDirectory is set only when the folder already exists.
            if (!string.IsNullOrWhiteSpace(workingDirectoryPath) && Directory.Exists(workingDirectoryPath))
            {
                workingDirectory = new DirectoryInfo(workingDirectoryPath);
                return true;
            }

            return false;
        }
    }
}

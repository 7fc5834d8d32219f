using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Runtime.InteropServices; // needed to import from the native dll

using Microsoft.Hpc.Scheduler;

namespace AzureHpcWebApi
{
    /// <summary>
    /// The main class for establishing a connection to the Hpc Web Service
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        /// Struct for storing and retrieving credentials from the CredUI credential manager
        /// </summary>
        private struct Credentials
        {
            public string username;
            public string password;

            public Credentials(string username, string password)
            {
                this.username = username;
                this.password = password;
            }
        }

        /// <summary>
        /// Static, so credentials entered once are reused by every Scheduler in the process. Keys
        /// take the form "cluster.cloudapp.net".
        /// </summary>
        private static Dictionary<string, Credentials> _credentialsLookup = new Dictionary<string, Credentials>();

        /// <summary>
        /// Enumeration for CredUIPromptForCredentials
        /// </summary>
        public enum CredUIReturnCodes
        {
            /// <summary>
            /// GetCredentials treats only NO_ERROR as success. Any other code, including a
            /// cancelled dialog, means no credentials.
            /// </summary>
            NO_ERROR = 0,
            ERROR_CANCELLED = 1223,
            ERROR_NO_SUCH_LOGON_SESSION = 1312,
            ERROR_NOT_FOUND = 1168,
            ERROR_INVALID_ACCOUNT_NAME = 1315,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_FLAGS = 1004,
            ERROR_BAD_ARGUMENTS = 160
        }

        /// <summary>
        /// GetCredentials combines DO_NOT_PERSIST, ALWAYS_SHOW_UI and GENERIC_CREDENTIALS from
        /// these flags.
        /// </summary>
        [Flags]
        enum CREDUI_FLAGS
        {
            INCORRECT_PASSWORD = 0x1,
            DO_NOT_PERSIST = 0x2,
            REQUEST_ADMINISTRATOR = 0x4,
            EXCLUDE_CERTIFICATES = 0x8,
            REQUIRE_CERTIFICATE = 0x10,
            SHOW_SAVE_CHECK_BOX = 0x40,
            ALWAYS_SHOW_UI = 0x80,
            REQUIRE_SMARTCARD = 0x100,
            PASSWORD_ONLY_OK = 0x200,
            VALIDATE_USERNAME = 0x400,
            COMPLETE_USERNAME = 0x800,
            PERSIST = 0x1000,
            SERVER_CREDENTIAL = 0x4000,
            EXPECT_CONFIRMATION = 0x20000,
            GENERIC_CREDENTIALS = 0x40000,
            USERNAME_TARGET_CREDENTIALS = 0x80000,
            KEEP_USERNAME = 0x100000,
        }

        /// <summary>
        /// Uses sequential Unicode layout to match the native struct. cbSize must hold the
        /// marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("credui", CharSet = CharSet.Unicode)]
        private static extern CredUIReturnCodes CredUIPromptForCredentialsW(
            ref CREDUI_INFO credUiInfo,
            string targetName,
            IntPtr reserved1,
            int iError,
            System.Text.StringBuilder userName,
            int maxUserName,
            System.Text.StringBuilder password,
            int maxPassword,
            [MarshalAs(UnmanagedType.Bool)] ref bool pfSave,
            CREDUI_FLAGS flags);

        /// <summary>
        /// Cluster names are joined to this suffix; for example, "c1" gives host "c1.cloudapp.net".
        /// </summary>
        const string webDomainTag = "cloudapp.net";

        /// <summary>
        /// Format of the web service address; {0} is the cluster name and {1} the domain suffix.
        /// The AZUREHPC_BASE_ADDRESS environment variable replaces it, for example with
        /// "http://127.0.0.1:8090/WindowsHPC/{0}" for the local service in stubs/HpcWebService.
        /// </summary>
        static readonly string baseAddressFormat =
            Environment.GetEnvironmentVariable("AZUREHPC_BASE_ADDRESS") ?? "https://{0}.{1}/WindowsHPC/{0}";

        private string _baseAddr;
        /// <summary>
        /// Static, so the last Connect on any instance sets it. RemoveCurrentCredentials uses it.
        /// </summary>
        private static string currentDomain;

        private string _username;
        private string _password;

        /// <summary>
        /// Connect to the scheduler, prompting for credentials if none are stored for the cluster.
        /// </summary>
        /// <param name="clusterName"></param>
        public void Connect(string clusterName)
        {
            // No username is passed here, so a cluster without stored credentials always shows the
            // dialog.
            Connect(clusterName, null, null);
            _baseAddr = String.Format(baseAddressFormat, clusterName, webDomainTag);
        }

        /// <summary>
        /// Shows the Windows credential dialog. The incoming username prefills the name box and is
        /// replaced by what was entered. On any failure code, the method returns false with a null
        /// password.
        /// </summary>
        internal static bool GetCredentials(string domain, ref string username, out string password)
        {
            bool result = false;

            CREDUI_INFO data = new CREDUI_INFO();
            data.pszCaptionText = "Azure HPC Scheduler cluster credentials";
            data.pszMessageText = "Please enter your cluster credentials";
            // Windows does not save what is typed, and the dialog appears even when a saved
            // credential exists.
            CREDUI_FLAGS flags = CREDUI_FLAGS.DO_NOT_PERSIST | CREDUI_FLAGS.ALWAYS_SHOW_UI | CREDUI_FLAGS.GENERIC_CREDENTIALS;
            // Both buffers hold up to 256 characters, matching the maximum lengths passed to the
            // dialog.
            System.Text.StringBuilder un = new System.Text.StringBuilder(username, 256);
            System.Text.StringBuilder pw = new System.Text.StringBuilder(256);

            // Set after the other fields, because the native call reads the struct size from
            // cbSize.
            data.cbSize = Marshal.SizeOf(data);
            bool save = false;

            // The domain argument becomes the dialog's target name. SetCredentials passes the bare
            // cluster name here.
            CredUIReturnCodes retVal = Scheduler.CredUIPromptForCredentialsW(ref data, domain, IntPtr.Zero, 0, un, 256, pw, 256, ref save, flags);

            if (retVal == CredUIReturnCodes.NO_ERROR)
            {
                username = un.ToString();
                password = pw.ToString();
                result = true;
            }
            else
            {
                password = null;
            }

            return result;
        }

        /// <summary>
        /// Set credentials to use on subsequent requests to the specified cluster
        /// </summary>
        /// <param name="clusterName"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void SetCredentials(string clusterName, string username, string password)
        {
            // Builds the lookup key; for example, "c1" becomes "c1.cloudapp.net", the same form
            // Connect uses.
            string domain = String.Format("{0}.{1}", clusterName, webDomainTag);

            bool cont = true;
            // A missing username or password opens the dialog. Any password supplied alongside an
            // empty username is replaced by the typed one.
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                cont = GetCredentials(clusterName, ref username, out password);
            }

            if (cont)
            {
                // Overwrites any earlier entry for the same domain.
                _credentialsLookup[domain] = new Credentials(username, password);
            }
            else
            {
                // Reached when the dialog is cancelled or fails.
                throw new InvalidCredentialException(String.Format("Unable to set Azure Hpc Scheduler credentials for {0}.", domain));
            }
        }

        internal static void RemoveCurrentCredentials()
        {
            // Removes the entry, so the next Connect to this cluster prompts again. This throws
            // ArgumentNullException if Connect has never run, because the key is then null.
            _credentialsLookup.Remove(currentDomain);
        }

        /// <summary>
        /// Connect using specified credentials
        /// </summary>
        /// <param name="clusterName"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void Connect(string clusterName, string username, string password)
        {
            // This is a process-wide setting. It replaces any existing certificate callback for
            // all HTTPS calls and accepts only certificates with no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = delegate(Object obj, X509Certificate cert, X509Chain chain, SslPolicyErrors errs) { return errs == SslPolicyErrors.None; };

            _baseAddr = String.Format(baseAddressFormat, clusterName, webDomainTag);
            currentDomain = String.Format("{0}.{1}", clusterName, webDomainTag);

            Credentials cred;
            // Stored credentials take precedence over the arguments. Without them the arguments are
            // stored, and a missing username or password opens the dialog, prefilled with the name.
            if (!_credentialsLookup.TryGetValue(currentDomain, out cred))
            {
                // Throws InvalidCredentialException if the dialog is cancelled. The base address
                // and current domain have already switched to the new cluster by then.
                SetCredentials(clusterName, username, password);
                cred = _credentialsLookup[currentDomain];
            }

            // Kept so SubmitJob can send them as the job's run-as account.
            _username = cred.username;
            _password = cred.password;

            // Static, so this affects requests of every Scheduler and job, not only this instance.
            RequestFactory.Credentials = new NetworkCredential(_username, _password);
        }

        /// <summary>
        /// Create a new job.  The job is created without being submitted.
        /// </summary>
        /// <returns></returns>
        public SchedulerJob CreateJob()
        {
            SchedulerJob job = null;
            try
            {
                HttpWebRequest request = RequestFactory.CreateRequest(_baseAddr + "/Jobs", "POST");
                // The POST has an empty body, and the response body carries the new job id.
                request.ContentLength = 0;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpUtils.HandleAnyHttpErrors(response);

                int jobId = HttpUtils.GetIntResponse(response);

                job = new SchedulerJob(jobId, _baseAddr);
                response.GetResponseStream().Close();
                response.Close();
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }

            // Loads only State, so the other job getters throw until a full Refresh or a setter
            // adds their key.
            job.Refresh("?Properties=State");
            return job;
        }


        /// <summary>
        /// Open an existing job by specifying a job id
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public SchedulerJob OpenJob(int jobId)
        {
            SchedulerJob job = new SchedulerJob(jobId, _baseAddr);
            // A full refresh loads all job properties into the lookup.
            job.Refresh();
            return job;
        }

        /// <summary>
        /// Factory method for creating a new IFilterCollection.
        /// </summary>
        /// <returns></returns>
        public IFilterCollection CreateFilterCollection()
        {
            return new FilterCollection();
        }

        /// <summary>
        /// Get a collection of schedulernode objects from the subsequent filter and sort params.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public SchedulerCollection GetNodeList(IFilterCollection filter, ISortCollection sort)
        {
            SchedulerCollection nodes = new SchedulerCollection();

            RestRow[] nodeRows = HttpUtils.ReadCollectionWithContinuation(_baseAddr + "/Nodes", "");

            SchedulerNode node;
            // Each row becomes a SchedulerNode that holds that row's properties.
            foreach (RestRow row in nodeRows)
            {
                node = new SchedulerNode();
                node.InitProps(row.Props);
                nodes.Add(node);
            }

            return nodes;
        }

        /// <summary>
        /// Submit a job.
        /// </summary>
        /// <param name="job"></param>
        public void SubmitJob(SchedulerJob job, string username, string password)
        {
            try
            {
                // Posts the held tasks not yet posted before the submit call.
                job.AddTasksToCloud();

                HttpWebRequest request = RequestFactory.CreateRequest(String.Format(_baseAddr + "/Job/{0}/Submit", job.Id), "POST");

                //must have this here, otherwise the property gets set to an empty string on the server.
                if (!String.IsNullOrEmpty(username))
                {
                    job.UserName = username;
                    job.Password = password;
                }
                else if (!String.IsNullOrEmpty(_username))
                {
                    // Falls back to the credentials from Connect. If neither source has a
                    // username, the job's UserName and Password are left unchanged.
                    job.UserName = _username;
                    job.Password = _password;
                }

                // Posts only props set locally on the job, including these credentials and any
                // setters used since the last refresh.
                HttpUtils.WriteRestPropsToRequestBody(request, job.GetPropsForPost());
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpUtils.HandleAnyHttpErrors(response);
                response.GetResponseStream().Close();
                response.Close();
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }
        }

        /// <summary>
        /// Cancel an existing job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="message"></param>
        public void CancelJob(int jobId, string message)
        {
            try
            {
                HttpWebRequest request = RequestFactory.CreateRequest(
                    String.Format(_baseAddr + "/Job/{0}/Cancel?Forced={1}", jobId, false), "POST");
                HttpUtils.WriteStringToRequestBody(request, message);
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpUtils.HandleAnyHttpErrors(response);
                response.GetResponseStream().Close();
                response.Close();
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }
        }

        /// <summary>
        /// Method for creating a StringCollection.
        /// </summary>
        /// <returns></returns>
        public StringCollection CreateStringCollection()
        {
            return new StringCollection();
        }
    }
}

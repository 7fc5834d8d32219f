/*
 * Command-line tool that uploads files from a local directory to an Azure blob container named
 * after that directory, downloads matching blobs back into it, or deletes the container. Main
 * checks the four arguments and derives a directory, a file-name pattern and a container name from
 * the path argument. GetContainer turns the account name and key into a container reference,
 * restoring stripped key padding first. Downloads filter blob names through FileNameMatch, which
 * turns the wildcard pattern into a regex with FindFilesPatternToRegex. Any exception reaching
 * Main is printed and turned into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;

namespace CalviRen
{
    class Program
    {
        /// <summary>
        /// Process exit codes: 1 for a wrong argument count or any exception caught in Main, 0 once
        /// the chosen operation completes.
        /// </summary>
        private const int errorReturn = 1;
        private const int successReturn = 0;

        static int Main(string[] args)
        {
            // Exactly four arguments are required; any other count prints usage and returns before
            // any storage call.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: CalviRen [up|down] [fileReference] [storageName] [storageKey]");
                Console.WriteLine("       CalviRen [delete]  [directoryPath] [storageName] [storageKey]");

                return errorReturn;
            }

            List<string> valid = new List<string>();
            valid.Add("up");
            valid.Add("down");
            valid.Add("delete");

            char[] slash = new char[] { '\\' };

            try
            {
                #region Parse Parameters

                // Lowercasing makes the operation name case-insensitive; an unknown value throws
                // and is reported by the catch at the end of Main.
                string syncType = args[0].ToLower();
                if (!valid.Contains(syncType))
                {
                    throw new ApplicationException("Invaild Parameters: " + syncType);
                }

                string storageName = args[2].ToLower();
                // The key keeps its case, unlike the account name.
                string storageKey = args[3];

                #endregion

                switch (syncType)
                {
                    case ("up"):
                        {
                            #region Upload

                            // Trimming trailing backslashes lets GetFileName return the last
                            // segment. For example "C:\Data\Logs\*.TXT" gives directory
                            // "c:\data\logs", pattern "*.txt" and container "logs".
                            string fileReference = args[1].ToLower().TrimEnd(slash);
                            string directory = Path.GetDirectoryName(fileReference);
                            string pattern = Path.GetFileName(fileReference);

                            string containerName = Path.GetFileName(directory);

                            CloudBlobContainer container = GetContainer(storageName, 
                                                                        storageKey, 
                                                                        containerName);
                            
                            // Creates the container on the first upload into it.
                            container.CreateIfNotExist();

                            DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                            FileInfo[] files = directoryInfo.GetFiles(pattern);
                            foreach (FileInfo file in files)
                            {
                                try
                                {
                                    // The blob is named by the bare file name, so files from
                                    // different directories with the same container name share one
                                    // namespace.
                                    CloudBlob blob = container.GetBlockBlobReference(file.Name);
                                    blob.UploadFile(file.FullName);
                                }
                                catch (IOException)
                                {
                                    Console.WriteLine("Skipping {0}, could not access file.", file.Name);
                                }
                            }

                            break;
                        #endregion
                        }

                    case ("down"):
                        {
                            #region Download

                            string fileReference = args[1].ToLower().TrimEnd(slash);
                            string directory = Path.GetDirectoryName(fileReference);
                            string pattern = Path.GetFileName(fileReference);

                            string containerName = Path.GetFileName(directory);
                            CloudBlobContainer container = GetContainer(storageName, storageKey, containerName);
                            IEnumerable<IListBlobItem> blobCollection = container.ListBlobs();
                            foreach (IListBlobItem blobItem in blobCollection)
                            {
                                CloudBlob blob = container.GetBlockBlobReference(blobItem.Uri.AbsoluteUri);
                                // The local file name is the last segment of the blob's URI path.
                                string fileName = Path.GetFileName(blobItem.Uri.LocalPath);

                                // The blob listing has no wildcard filter, so the pattern is
                                // applied here to mimic the GetFiles matching used on upload.
                                if (FileNameMatch(pattern, fileName))
                                {
                                    string filePath = Path.Combine(directory, fileName);
                                    // Removes any existing local copy before the blob is written
                                    // to the same path.
                                    File.Delete(filePath);
                                    blob.DownloadToFile(filePath);
                                }
                            }

                            break;

                            #endregion
                        }

                    case ("delete"):
                        {
                            #region Delete

                            string directoryPath = args[1].ToLower().TrimEnd(slash);
                            // The last segment of the path names the container; the delete removes
                            // the container with all its blobs and leaves local files untouched.
                            string containerName = Path.GetFileName(directoryPath);
                            CloudBlobContainer container = GetContainer(storageName, storageKey, containerName);
                            container.Delete();

                            break;

                            #endregion
                        }
                }
            }
            catch (Exception ex)
            {
                // Prints the full exception, including stack trace, before reporting failure.
                Console.WriteLine(ex.ToString());
                return errorReturn;
            }

            return successReturn;
        }

        private static CloudBlobContainer GetContainer(string storageName, 
                                                       string storageKey, 
                                                       string containerName)
        {
            // Third-Party Azure Libraries (i.e. Trames Database Provider)  
            // occasionally strip '=' characters off of the StorageKey's end.
            // This code segment locates the kidnapped '=' and adds it back.
            int mod4 = storageKey.Length % 4;
            // Pads the key to a multiple of four with '='. For example a key of length 86 gives 86
            // % 4 = 2, so two '=' are appended to reach 88; a length of 88 is left unchanged.
            if (mod4 > 0) { storageKey = storageKey.PadRight(storageKey.Length + 4 - mod4, '='); }
            
            StorageCredentialsAccountAndKey credentials = new StorageCredentialsAccountAndKey(storageName, storageKey);
            // The second argument selects HTTPS endpoints for the account. The CALVIREN_BLOB_ENDPOINT
            // environment variable replaces them with one blob endpoint, such as a local server's.
            string blobEndpoint = Environment.GetEnvironmentVariable("CALVIREN_BLOB_ENDPOINT");
            CloudStorageAccount cloudStorageAccount = String.IsNullOrEmpty(blobEndpoint)
                ? new CloudStorageAccount(credentials, true)
                : new CloudStorageAccount(credentials, new Uri(blobEndpoint), null, null);
            CloudBlobClient blobClient = cloudStorageAccount.CreateCloudBlobClient();
            // Only builds a reference; the network is reached later by CreateIfNotExist, ListBlobs
            // or Delete.
            return blobClient.GetContainerReference(containerName);
        }

        public static bool FileNameMatch(string pattern, string fileName)
        {
            return FindFilesPatternToRegex.Convert(pattern).IsMatch(fileName);
        }

        /// <summary>
        /// Converts a file-search wildcard into an anchored, case-insensitive regex, keeping the
        /// rule that a three-character extension also matches longer extensions unless the pattern
        /// contains '?'.
        /// </summary>
        internal static class FindFilesPatternToRegex
        {
            private static Regex HasQuestionMarkRegEx = new Regex(@"\?", RegexOptions.Compiled);
            private static Regex IllegalCharactersRegex = new Regex("[" + @"\/:<>|" + "\"]", RegexOptions.Compiled);
            /// <summary>
            /// Captures the text after the last dot, provided at least one character comes before
            /// that dot.
            /// </summary>
            private static Regex CatchExtensionRegex = new Regex(@"^\s*.+\.([^\.]+)\s*$", RegexOptions.Compiled);
            private static string NonDotCharacters = @"[^.]*";
            public static Regex Convert(string pattern)
            {
                if (pattern == null)
                {
                    throw new ArgumentNullException();
                }
                pattern = pattern.Trim();
                if (pattern.Length == 0)
                {
                    throw new ArgumentException("Pattern is empty.");
                }
                if (IllegalCharactersRegex.IsMatch(pattern))
                {
                    throw new ArgumentException("Patterns contains ilegal characters.");
                }
                // For example "*.txt" has extension "txt" of length 3 and no '?', so matching is
                // loose; "*.log1" or "a?.txt" match exactly.
                bool hasExtension = CatchExtensionRegex.IsMatch(pattern);
                bool matchExact = false;
                if (HasQuestionMarkRegEx.IsMatch(pattern))
                {
                    matchExact = true;
                }
                else if (hasExtension)
                {
                    matchExact = CatchExtensionRegex.Match(pattern).Groups[1].Length != 3;
                }
                // Escaping first keeps dots and other regex symbols literal; the escaped "\*" and
                // "\?" are then turned into ".*" and ".".
                string regexString = Regex.Escape(pattern);
                regexString = "^" + Regex.Replace(regexString, @"\\\*", ".*");
                regexString = Regex.Replace(regexString, @"\\\?", ".");
                if (!matchExact)
                {
                    if (hasExtension)
                    {
                        // Allows extra non-dot characters after the extension: "*.txt" becomes
                        // "^.*\.txt[^.]*$", which matches "a.txtx" but not "a.txt.bak".
                        regexString += NonDotCharacters;
                    }
                }
                regexString += "$";
                // A pattern without an extension, such as "data", becomes "^data$".
                return new Regex(regexString, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
        }
    }
}

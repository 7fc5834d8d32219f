/*
 * Runs CalviRen.exe through Run against the blob endpoint that the test sets in the environment,
 * and checks its exit codes and the files it leaves behind. The first test depends on its step
 * order: upload, delete the local files, download by pattern, delete the container, then try the
 * download again. The other tests check how argument errors are reported, and call
 * Program.FileNameMatch directly.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class CalviRenTests
    {
        // The account that .ci/run and the README give azurite in AZURITE_ACCOUNTS.
        const string Account = "calviren";
        const string Key = "Q2FsdmlSZW4gbG9jYWwgdGVzdCBrZXkgZm9yIGF6dXJpdGUgb25seSwgbm90IGEgc2VjcmV0IQ==";

        [Test]
        public void UploadDownloadAndDeleteAContainer()
        {
            // The child process inherits this variable, because ProcessStartInfo copies the
            // current environment. The address has the account name after the host and port.
            Environment.SetEnvironmentVariable("CALVIREN_BLOB_ENDPOINT", "http://127.0.0.1:10000/" + Account);
            // The eight-character random suffix gives each run a new folder. The same folder
            // string is later the argument to delete.
            string folder = Path.Combine(Path.GetTempPath(), "calviren" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(folder, "b.log"), "beta");
            string output;
            // The key loses its '=' padding, which the program adds back.
            Assert.AreEqual(0, Run.Exit("CalviRen.exe", "up " + folder + "/*.* " + Account + " " + Key.TrimEnd('='), out output), output);
            // Deleting both local copies means any file present after the download must have come
            // from storage.
            File.Delete(Path.Combine(folder, "a.txt"));
            File.Delete(Path.Combine(folder, "b.log"));

            // Only a.txt matches *.txt, so b.log must stay absent.
            Assert.AreEqual(0, Run.Exit("CalviRen.exe", "down " + folder + "/*.txt " + Account + " " + Key, out output), output);
            Assert.AreEqual("alpha", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.IsFalse(File.Exists(Path.Combine(folder, "b.log")));

            Assert.AreEqual(0, Run.Exit("CalviRen.exe", "delete " + folder + " " + Account + " " + Key, out output), output);
            // After the delete, the same download exits with 1.
            Assert.AreEqual(1, Run.Exit("CalviRen.exe", "down " + folder + "/*.txt " + Account + " " + Key, out output));
        }

        [Test]
        public void BadArgumentsReturnOne()
        {
            string output;
            // Too few arguments print the usage text.
            Assert.AreEqual(1, Run.Exit("CalviRen.exe", "up x", out output));
            StringAssert.Contains("Usage", output);
            // A command it does not know, even with enough arguments, is named in the error, with
            // the message's own spelling.
            Assert.AreEqual(1, Run.Exit("CalviRen.exe", "sync x y z", out output));
            StringAssert.Contains("Invaild Parameters: sync", output);
        }

        [Test]
        public void PatternRules()
        {
            // A three-letter extension pattern ignores case and still matches one extra trailing
            // character. The four-letter pattern below does not.
            Assert.IsTrue(CalviRen.Program.FileNameMatch("*.txt", "A.TXTA"));
            Assert.IsFalse(CalviRen.Program.FileNameMatch("*.text", "a.textx"));
            Assert.IsTrue(CalviRen.Program.FileNameMatch("a?.txt", "ab.txt"));
            Assert.IsFalse(CalviRen.Program.FileNameMatch("a?.txt", "ab.txtx"));
            // A slash in the pattern throws instead of returning false.
            Assert.Throws<ArgumentException>(() => CalviRen.Program.FileNameMatch("a/b", "a"));
        }
    }
}

/*
 * Runs RegisterRExt.exe against a fake Binn folder under the temp directory. Install must copy
 * REngine.exe there and write RExtension.config, and uninstall must leave the folder with no
 * files. Bad or missing arguments must give exit code 255 and a message.
 */
using System.IO;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class RegisterRExtTests
    {
        [Test]
        public void SqlSetupInstallAndUninstall()
        {
            string binn = Path.Combine(Path.GetTempPath(), "sqltest", "MSSQL", "Binn");
            Directory.CreateDirectory(binn);
            string output;
            // The instance is given as "INST1,1433", but the config records only the name before
            // the comma.
            Assert.AreEqual(0, Run.Exit("RegisterRExt.exe", "/install /user:sa /password:pw /userpoolsize:0 /sqlbinnpath:" + binn + " /instance:INST1,1433", out output), output);
            Assert.IsTrue(File.Exists(Path.Combine(binn, "REngine.exe")));
            StringAssert.Contains("INSTANCE_NAME=INST1", File.ReadAllText(Path.Combine(binn, "RExtension.config")));

            Assert.AreEqual(0, Run.Exit("RegisterRExt.exe", "/uninstall /userpoolsize:0 /sqlbinnpath:" + binn + " /instance:INST1", out output), output);
            // Uninstall leaves no files at all in the folder.
            Assert.AreEqual(0, Directory.GetFiles(binn).Length);
        }

        [Test]
        public void BadArgumentsPrintUsage()
        {
            string output;
            // With no arguments at all, the program prints usage.
            Assert.AreEqual(255, Run.Exit("RegisterRExt.exe", "", out output));
            StringAssert.Contains("Usage: RegisterRExt.exe", output);
            Assert.AreEqual(255, Run.Exit("RegisterRExt.exe", "/install /userpoolsize:0 /instance:I", out output));
            StringAssert.Contains("Missing sqlbinnpath argument.", output);
            // A negative pool size is rejected. Only the exit code is checked here.
            Assert.AreEqual(255, Run.Exit("RegisterRExt.exe", "/install /userpoolsize:-2", out output));
            // Uninstall with a user but no password names the missing password.
            Assert.AreEqual(255, Run.Exit("RegisterRExt.exe", "/uninstall /user:sa", out output));
            StringAssert.Contains("Missing password argument.", output);
        }
    }
}

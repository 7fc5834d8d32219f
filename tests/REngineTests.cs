/*
 * Runs REngine.exe in two ways. As a console it reads R expressions from standard input. As a
 * server it is started with this process's id and a port number, and is reached as
 * CalneTix.RConnector.RSession through .NET remoting over IPC.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using CalneTix.RConnectorUtils;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class REngineTests
    {
        [Test]
        public void ConsoleEvaluatesAndSurvivesErrors()
        {
            string output;
            // An error from stop("x") is printed, and evaluation goes on to sum(1:4), which gives
            // 10. q() ends the program, and the exit code is not checked.
            Run.Exit("REngine.exe", "", out output, "1+1\nstop(\"x\")\nsum(1:4)\nq()\n");
            StringAssert.Contains("[1] 2", output);
            StringAssert.Contains("Error: x", output);
            StringAssert.Contains("[1] 10", output);
        }

        [Test]
        public void ServerAnswersARemotingClient()
        {
            int pid = Process.GetCurrentProcess().Id;
            // The server gets this process's id and 7311, and the client builds its port name from
            // the same two values, so the names agree.
            Process server = Run.Start("REngine.exe", pid + " 7311");
            try
            {
                string first = null, second = null;
                // NUnit's own call context must not travel with the remoting calls.
                using (ExecutionContext.SuppressFlow())
                {
                    // A thread started while flow is suppressed does not capture the current
                    // ExecutionContext, so the remoting calls carry none of it.
                    Thread client = new Thread(() =>
                    {
                        ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                        ISimpleRSession session = (ISimpleRSession)Activator.GetObject(typeof(CalneTix.RConnector.RSession),
                            Util.GetRPEServerRSessionUri(Util.GetRPEServerPortName(pid, 7311)));
                        // Failed InitInstance calls are retried while the server starts. The first
                        // 50 failures are each followed by 200 ms of sleep, about 10 seconds in
                        // all. After that the filter stops catching the exception.
                        for (int i = 0; ; i++)
                        {
                            try
                            {
                                session.InitInstance();
                                break;
                            }
                            catch (Exception) when (i < 50)
                            {
                                Thread.Sleep(200);
                            }
                        }
                        first = session.ExecuteText("1+1");
                        // log with a text base is an R error, so the returned text begins with
                        // "Error".
                        second = session.ExecuteText("log(-1, \"a\")");
                    });
                    client.Start();
                    client.Join();
                }
                // ExecuteText returns the printed output, including its trailing newline.
                Assert.AreEqual("[1] 2\n", first);
                StringAssert.StartsWith("Error", second);
            }
            finally
            {
                // If the server has died, its output explains why. Assert.Fail throws, so Kill is
                // reached only for a server that is still running.
                if (server.HasExited)
                {
                    Assert.Fail("REngine exited: " + server.StandardOutput.ReadToEnd() + server.StandardError.ReadToEnd());
                }
                server.Kill();
            }
        }
    }
}

/*
 * Hosts an RSession object as a remoting singleton on an IPC channel and then drives it in one of
 * two modes. With at least two arguments, the first is a parent process id and the second a port
 * number, and the process stays alive until that parent exits. With fewer arguments it runs a
 * console loop that passes each input line to the session. Session output comes back through the
 * IOEvent handler, which writes it to the console. However the run ends, the finally block
 * detaches the handler and kills the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace CalneTix.REngine
{
    internal class REngine
    {
        private static CalneTix.RConnector.RSession rSession;
        private static void Main(String[] args)
        {
            Int32 pid;
            Int32 port;
            Process parentProcess = null;
            bool cliMode = args.Count() < 2;
            if (cliMode)
            {
                // In console mode both values are fixed at 1, so the channel port name is always
                // built from the same pair.
                pid = 1;
                port = 1;
            }
            else
            {
                pid = Convert.ToInt32(args[0]);
                port = Convert.ToInt32(args[1]);
                parentProcess = Process.GetProcessById(pid);
            }
            // A zero lease time gives remoted objects an unlimited lifetime, so the singleton
            // session is never dropped by lease expiry.
            LifetimeServices.LeaseTime = TimeSpan.Zero;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            Dictionary<string, object> ipcProps = new Dictionary<string, object>();
            // The same string serves as port name and channel name, and later builds the session
            // URI, so server and proxy always agree on it.
            string portString = CalneTix.RConnectorUtils.Util.GetRPEServerPortName(pid, port);
            ipcProps["portName"] = portString;
            ipcProps["name"] = portString;
            IpcChannel channel = new IpcChannel(ipcProps, clientProvider, serverProvider);
            // Mono's IpcChannel (a Unix socket) cannot be secured; there it is registered unsecured.
            ChannelServices.RegisterChannel(channel, (object)channel is ISecurableChannel);

            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(CalneTix.RConnector.RSession), "RSession",
                WellKnownObjectMode.Singleton);

            try
            {
                // The proxy points at the singleton registered on this same channel, so every call
                // below goes through remoting.
                rSession = (CalneTix.RConnector.RSession)Activator.GetObject(
                               typeof(CalneTix.RConnector.RSession), CalneTix.RConnectorUtils.Util.GetRPEServerRSessionUri(portString));
                // The console handler is attached unless the current StartInfo reports
                // CreateNoWindow.
                if (!Process.GetCurrentProcess().StartInfo.CreateNoWindow)
                {
                    ((CalneTix.RConnectorUtils.ISimpleRSession)rSession).IOEvent += new CalneTix.RConnectorUtils.IOEventHandler(rSession_IOEvent);
                }
                if (cliMode)
                {
                    // Only console mode calls InitInstance here before sending input.
                    rSession.InitInstance();
                    while (true)
                    {
                        String input = Console.ReadLine();
                        // A null line means end of input; either it or a line starting with "q()"
                        // ends the loop without executing it.
                        if (input == null || input.StartsWith("q()"))
                        {
                            break;
                        }
                        rSession.ExecuteText(input);
                    }
                }
                else
                {
                    // A zero-sized, fully transparent form without icon or taskbar entry is shown
                    // for five seconds and then disposed.
                    Form rInvisibleForm = new Form();
                    rInvisibleForm.ControlBox = false;
                    rInvisibleForm.FormBorderStyle = FormBorderStyle.None;
                    rInvisibleForm.MaximizeBox = false;
                    rInvisibleForm.MinimizeBox = false;
                    rInvisibleForm.ShowIcon = false;
                    rInvisibleForm.ShowInTaskbar = false;
                    rInvisibleForm.Height = 0;
                    rInvisibleForm.Width = 0;
                    rInvisibleForm.Opacity = 0;
                    rInvisibleForm.Show();
                    System.Threading.Thread.Sleep(1000 * 5);
                    rInvisibleForm.Dispose();
                    // Mono's WaitForExit returns at once for a process that is not its child, so the
                    // parent is polled.
                    while (!parentProcess.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            finally
            {
                // rSession is null only if GetObject threw, so there is no handler to remove then.
                if (rSession != null)
                {
                    ((CalneTix.RConnectorUtils.ISimpleRSession)rSession).IOEvent -= new CalneTix.RConnectorUtils.IOEventHandler(rSession_IOEvent);
                }
                // Kill ends the process even while remoting channel threads are still running.
                Process.GetCurrentProcess().Kill();
            }
        }
        /// <summary>
        /// Writes each output text, and after an evaluation finishes also writes the current R
        /// prompt, so the console shows a prompt before the next input.
        /// </summary>
        private static void rSession_IOEvent(CalneTix.RConnectorUtils.IOEventArgs eventArgs)
        {
            Console.Write(eventArgs.EventText);
            if (eventArgs.Type == CalneTix.RConnectorUtils.IOEventType.EvalDone)
            {
                Console.Write(eventArgs.CurrentSessionStateInfo.RPrompt);
            }
        }
    }
}

/*
 * Hands commands from a caller to a loop thread through static fields and wait handles. DoCommand
 * stores a command in a shared cache and, unless it is SHUTDOWN, blocks on processCommandComplete.
 * ProcessCommand, run on the loop thread, takes and clears the cache, aborts its own thread on
 * SHUTDOWN, and otherwise signals the caller. Abort works under abortLock: it resets
 * abortComplete, sets bAbortStarted and raises a console control event. The constructor hands the
 * API pointer to RNative.
 */
namespace CalneTix.RConnector
{
	using CalneTix.RConnectorUtils;
	using System;
	using System.Runtime.ConstrainedExecution;
	using System.Runtime.CompilerServices;
	using System.Security.Permissions;
	using System.Text;
	using System.Threading;

	internal class R_MainLoopThread
	{
		internal unsafe R_MainLoopThread(R_API* rAPI)
		{
			execReturnText = new StringBuilder();
			currentIOEventArgs = new IOEventArgs();

			RNative.rApi = rAPI;
		}

		internal string RCommandLine
		{
			get
			{
				return rCommandLine;
			}
			set
			{
				rCommandLine = value;
			}
		}

		internal static void DoCommand(Command command)
		{
			commandCache = command;
			if ( command == Command.SHUTDOWN )
				return;
			// processCommandComplete is an auto-reset event created signaled, so the first call
			// returns at once and each wait consumes one Set.
			processCommandComplete.WaitOne();
		}

		internal static void ProcessCommand()
		{
			if ( commandCache != Command.NO_COMMAND )
			{
				Command tempCommand = commandCache;
				// Clearing the cache before acting means each stored command is handled only once.
				commandCache = Command.NO_COMMAND;

				if ( tempCommand == Command.SHUTDOWN )
				{
					Thread.CurrentThread.Abort();
				}

				processCommandComplete.Set();
			}
		}

		internal static void Abort()
		{
			lock(abortLock)
			{
				abortComplete.Reset();
				bAbortStarted = true;
				RNative.GenerateConsoleCtrlEvent(1u, 0u);
			}
		}

		unsafe internal static sbyte* execBuffer = (sbyte*)0;

		internal static SessionStateInfo currentSessionState;

		internal static StringBuilder execReturnText;


		internal static IOEventArgs currentIOEventArgs;


		internal static String interruptText;
	
		private string rCommandLine;

		internal static ManualResetEvent loopReady = new ManualResetEvent(false);

		internal static AutoResetEvent textReady = new AutoResetEvent(false);

		internal static AutoResetEvent processCommandComplete = new AutoResetEvent(true);

		internal static Object abortLock = new Object();

		internal static ManualResetEvent abortComplete = new ManualResetEvent(true);

		internal static bool bAbortStarted = false;

		internal static bool bAbortRequested = false;

		internal enum Command
		{
			SHUTDOWN = 1,
			NO_COMMAND = 0
		}

		private static Command commandCache = Command.NO_COMMAND;
	}
}

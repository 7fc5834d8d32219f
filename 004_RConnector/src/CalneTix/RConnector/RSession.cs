/*
 * Hosts the R interpreter inside the process and feeds it one line at a time. InitInstance loads
 * libR and starts a background thread that runs Run, which initializes R, installs OnReadConsole
 * and OnWriteConsole as R's console callbacks and then enters R's main loop. The caller and R's
 * thread hand off through two events: ExecuteText stores the line, sets textReady and waits on
 * loopReady, and OnReadConsole sets loopReady when R asks for the next input. Output that R writes
 * in between collects in execReturnText and becomes the return value. All of this state is static,
 * so every instance shares one interpreter.
 */
namespace CalneTix.RConnector
{
	using CalneTix.RConnectorUtils;
	using System;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// One R session per process: R runs its own read-eval-print loop on the main loop thread,
	/// reads each line from ExecuteText and reports what it writes through IOEvent.
	/// </summary>
	public class RSession : MarshalByRefObject, ISimpleRSession
	{
		/// <summary>
		/// These delegates match the C signatures of R's entry points and console callbacks.
		/// </summary>
		delegate int InitializeR(int argc, string[] argv);
		delegate void RunMainLoop();
		unsafe delegate int ReadConsole(sbyte* prompt, byte* buffer, int length, int addToHistory);
		unsafe delegate void WriteConsoleEx(byte* text, int length, int outputType);

		/// <summary>
		/// The session whose IOEvent receives events; each InitInstance call replaces it, even
		/// though R is started only once.
		/// </summary>
		static RSession current;
		static R_MainLoopThread mainLoop;
		/// <summary>
		/// The delegates are kept in static fields so the garbage collector does not reclaim them
		/// while R still holds their function pointers.
		/// </summary>
		static ReadConsole readConsole;
		static WriteConsoleEx writeConsole;

		public event IOEventHandler IOEvent;

		public unsafe void InitInstance()
		{
			lock (typeof(RSession))
			{
				current = this;
				// Later calls only re-point current at the new instance.
				if (mainLoop != null)
					return;
				RNative.LoadR();
				mainLoop = new R_MainLoopThread((R_API*)Marshal.AllocHGlobal(sizeof(R_API)));
				R_MainLoopThread.currentSessionState = new SessionStateInfo();
				// The delegates are assigned before the thread starts because Run takes their
				// function pointers.
				readConsole = OnReadConsole;
				writeConsole = OnWriteConsole;
				// 64 << 20 is a 64 MB stack for R's deep recursion; as a background thread it lets
				// the process exit while R waits for input.
				Thread thread = new Thread(Run, 64 << 20);
				thread.IsBackground = true;
				thread.Start();
				// Returns once R reaches its first prompt and OnReadConsole sets loopReady.
				R_MainLoopThread.loopReady.WaitOne();
			}
		}

		public unsafe string ExecuteText(string text)
		{
			lock (typeof(RSession))
			{
				// Frees the previous line, which OnReadConsole has already copied, before storing
				// an ANSI copy of the new one.
				Marshal.FreeHGlobal((IntPtr)R_MainLoopThread.execBuffer);
				R_MainLoopThread.execBuffer = (sbyte*)Marshal.StringToHGlobalAnsi(text);
				R_MainLoopThread.execReturnText.Length = 0;
				// loopReady is reset before textReady is set, so the wait below cannot be
				// satisfied by the signal from the previous prompt.
				R_MainLoopThread.loopReady.Reset();
				R_MainLoopThread.textReady.Set();
				R_MainLoopThread.loopReady.WaitOne();
				return R_MainLoopThread.execReturnText.ToString();
			}
		}

		static void Run()
		{
			// Mono keeps its own signal handlers, and this thread's stack is not the one R measured.
			Marshal.WriteInt32(RNative.Symbol("R_SignalHandlers"), 0);
			// --no-save and --no-restore skip the workspace files, and --silent suppresses the
			// startup banner.
			string[] argv = { "REngine", "--no-save", "--no-restore", "--silent" };
			RNative.Function<InitializeR>("Rf_initialize_R")(argv.Length, argv);
			Marshal.WriteIntPtr(RNative.Symbol("R_CStackLimit"), new IntPtr(-1));
			Marshal.WriteInt32(RNative.Symbol("R_Interactive"), 1);
			Marshal.WriteIntPtr(RNative.Symbol("R_Outputfile"), IntPtr.Zero);
			Marshal.WriteIntPtr(RNative.Symbol("R_Consolefile"), IntPtr.Zero);
			// With ptr_R_WriteConsole cleared, R calls WriteConsoleEx instead, which passes the
			// output type.
			Marshal.WriteIntPtr(RNative.Symbol("ptr_R_WriteConsole"), IntPtr.Zero);
			Marshal.WriteIntPtr(RNative.Symbol("ptr_R_WriteConsoleEx"), Marshal.GetFunctionPointerForDelegate(writeConsole));
			Marshal.WriteIntPtr(RNative.Symbol("ptr_R_ReadConsole"), Marshal.GetFunctionPointerForDelegate(readConsole));
			RNative.Function<RunMainLoop>("setup_Rmainloop")();
			// run_Rmainloop does not return while R is running, so this thread stays inside R and
			// re-enters managed code only through the callbacks.
			RNative.Function<RunMainLoop>("run_Rmainloop")();
		}

		/// <summary>
		/// R asks for input: the previous line is done, so report the prompt, wait for the next
		/// line and copy it, ended by a newline, into R's buffer.
		/// </summary>
		static unsafe int OnReadConsole(sbyte* prompt, byte* buffer, int length, int addToHistory)
		{
			R_MainLoopThread.currentSessionState.RPrompt = new string(prompt);
			Raise(IOEventType.EvalDone, "");
			R_MainLoopThread.loopReady.Set();
			R_MainLoopThread.textReady.WaitOne();
			R_MainLoopThread.ProcessCommand();
			// Example: "1+1" becomes the 4 bytes "1+1\n".
			byte[] line = Encoding.UTF8.GetBytes(Marshal.PtrToStringAnsi((IntPtr)R_MainLoopThread.execBuffer) + "\n");
			// One byte is kept for the terminator, so with length 4 the line "1+1\n" is cut to
			// "1+1"; returning 1 tells R that input is available.
			int count = Math.Min(line.Length, length - 1);
			Marshal.Copy(line, 0, (IntPtr)buffer, count);
			buffer[count] = 0;
			return 1;
		}

		static unsafe void OnWriteConsole(byte* text, int length, int outputType)
		{
			string output = Encoding.UTF8.GetString(text, length);
			R_MainLoopThread.execReturnText.Append(output);
			// Output type 0 is ordinary output; any other value is reported as Error.
			Raise(outputType == 0 ? IOEventType.Output : IOEventType.Error, output);
		}

		static void Raise(IOEventType type, string text)
		{
			// One shared IOEventArgs object is reused for every event, so a handler that keeps it
			// will see later values.
			IOEventArgs eventArgs = R_MainLoopThread.currentIOEventArgs;
			eventArgs.Type = type;
			eventArgs.EventText = text;
			eventArgs.CurrentSessionStateInfo = R_MainLoopThread.currentSessionState;
			IOEventHandler handler = current.IOEvent;
			if (handler != null)
				handler(eventArgs);
		}
	}
}

namespace CalneTix.RConnectorUtils
{
	using System;

	public static class Util
	{
		/// <summary>
		/// Name of the IPC port of the REngine server started for one client process and port.
		/// </summary>
		public static string GetRPEServerPortName(int pid, int port)
		{
			return String.Format("RPEServer_{0}_{1}", pid, port);
		}

		public static string GetRPEServerRSessionUri(string portName)
		{
			return "ipc://" + portName + "/RSession";
		}
	}

	public delegate void IOEventHandler(IOEventArgs eventArgs);

	public enum IOEventType
	{
		/// <summary>Text that R writes to its console.</summary>
		Output,
		/// <summary>Error and warning text that R writes to its console.</summary>
		Error,
		/// <summary>R has finished the input and waits for more at the prompt.</summary>
		EvalDone
	}

	[Serializable]
	public class SessionStateInfo
	{
		public string RPrompt;
	}

	[Serializable]
	public class IOEventArgs : EventArgs
	{
		public string EventText;

		public IOEventType Type;

		public SessionStateInfo CurrentSessionStateInfo;
	}

	public interface ISimpleRSession
	{
		event IOEventHandler IOEvent;

		void InitInstance();

		/// <summary>
		/// Hands one line to R and returns what R wrote while it ran.
		/// </summary>
		string ExecuteText(string text);
	}
}

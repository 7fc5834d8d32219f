using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Module globals of the connector: the R API table that the main loop thread uses, and the
/// R shared library that the session loads from R_HOME.
/// </summary>
internal static class RNative
{
	internal static unsafe R_API* rApi;

	[DllImport("kernel32.dll")]
	internal static extern int GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

	[DllImport("libdl.so.2")]
	static extern IntPtr dlopen(string file, int mode);

	[DllImport("libdl.so.2")]
	static extern IntPtr dlsym(IntPtr handle, string name);

	[DllImport("libdl.so.2")]
	static extern IntPtr dlerror();

	static IntPtr libR;

	/// <summary>
	/// Loads R_HOME/lib/libR.so once; R_HOME defaults to Debian's /usr/lib/R, and R itself reads
	/// it from the environment.
	/// </summary>
	internal static void LoadR()
	{
		if (libR != IntPtr.Zero)
			return;
		string home = Environment.GetEnvironmentVariable("R_HOME");
		if (String.IsNullOrEmpty(home))
		{
			home = "/usr/lib/R";
			Environment.SetEnvironmentVariable("R_HOME", home);
		}
		// RTLD_NOW | RTLD_GLOBAL, so R's own packages resolve against the loaded library.
		libR = dlopen(Path.Combine(home, "lib/libR.so"), 0x102);
		if (libR == IntPtr.Zero)
			throw new DllNotFoundException(Marshal.PtrToStringAnsi(dlerror()));
	}

	internal static IntPtr Symbol(string name)
	{
		IntPtr address = dlsym(libR, name);
		if (address == IntPtr.Zero)
			throw new EntryPointNotFoundException(name);
		return address;
	}

	internal static T Function<T>(string name)
	{
		return (T)(object)Marshal.GetDelegateForFunctionPointer(Symbol(name), typeof(T));
	}
}

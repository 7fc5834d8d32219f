using System;
using System.IO;
using System.Security.Authentication;
using System.Reflection;

using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;

/**
 * Utility class for local functions that don't fit anywhere else
 */
public static class LocalUtils
{
    /// <summary>
    /// Resolves a failed assembly load by looking in this assembly's own folder. It does so only
    /// for assemblies this assembly references, and it returns null otherwise so that the load
    /// fails normally.
    /// </summary>
    public static Assembly OnResolveEvent(object sender, ResolveEventArgs args)
    {
        string theFile = "";
        Assembly MyAssembly = Assembly.GetExecutingAssembly();
        // Find the directory where this DLL resides
        string theDir = Path.GetDirectoryName(MyAssembly.Location);
        AssemblyName[] TheReferences = MyAssembly.GetReferencedAssemblies();
        // Find the run-time DLL that matches the assembly that's being searched for
        for (int iAssembly = 0; iAssembly < TheReferences.Length; iAssembly++)
        {
            AssemblyName TestAssembly = TheReferences[iAssembly];
            // Only the simple name before the first comma is compared, so version, culture and key
            // are ignored. A requested name without a comma is a simple name as a whole.
            if (TestAssembly.FullName.Substring(0, TestAssembly.FullName.IndexOf(",")) ==
                args.Name.Split(',')[0])
            {
                // If we found the required DLL, return the path to that DLL
                theFile = Path.Combine(theDir, String.Concat(
                    args.Name.Split(',')[0], ".dll"));
                break;
            }
        }
        if (theFile.Length == 0)
        {
            return null;
        }
        // The file must exist in this assembly's folder as the simple name plus ".dll".
        return Assembly.LoadFrom(theFile);
    }
}


/**
 * HpcGlobals
 */

public static class HpcGlobals
{
    private static Random _rGenerator = null;
    private static AzureHpcWebApi.Scheduler _scheduler = null;

    public static Random RGenerator
    {
        get
        {
            if (HpcGlobals._rGenerator == null)
            {
                HpcGlobals._rGenerator = new Random();
            }
            return HpcGlobals._rGenerator;
        }
    }

    public static void ResetScheduler()
    {
    }

    public static AzureHpcWebApi.Scheduler Scheduler
    {
        get
        {
            // Created on first use. If construction throws, the field stays null and the next
            // access tries again.
            if (_scheduler == null)
            {
                try
                {
                    _scheduler = new AzureHpcWebApi.Scheduler();
                }
                catch (Exception _e)
                {
                    // The original error is kept as the inner exception.
                    throw new ApplicationException("System Error: Could not create AzureHPCWebApi scheduler.", _e); 
                }
            }
            return _scheduler;
        }
    }
}

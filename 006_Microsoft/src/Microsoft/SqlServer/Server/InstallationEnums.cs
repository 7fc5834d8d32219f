/*
 * Lists trace severity levels and the ways an installation can be run.
 */
namespace Microsoft.SqlServer.Server
{
    internal enum TraceLevelEnum
    {
        Always,
        Error,
        Perf,
        Warning,
        Info,
    }

    internal enum InstallType
    {
        XCopy   = 0,
        SqlSetup,
        RevoSetup
    }
}

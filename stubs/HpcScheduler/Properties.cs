// Stand-in for the Microsoft.Hpc.Scheduler.Properties namespace of the HPC Pack SDK, which no
// package registry serves. The enum values are the names the local HPC web service in
// stubs/HpcWebService sends and the client parses.
namespace Microsoft.Hpc.Scheduler.Properties
{
    public enum JobState { Configuring, Submitted, Queued, Running, Finished, Failed, Canceled }

    public enum JobUnitType { Core, Socket, Node }

    public enum JobPriority { Lowest, BelowNormal, Normal, AboveNormal, Highest }

    public enum TaskType { Basic, ParametricSweep }

    public enum NodeState { Online, Offline, Draining }

    public enum NodeAvailability { AlwaysOn }

    public enum NodeLocation { OnPremise, Azure }

    public enum JobType { Batch }
}

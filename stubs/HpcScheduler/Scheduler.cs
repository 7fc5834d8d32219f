// Stand-in for the Microsoft.Hpc.Scheduler assembly of the HPC Pack SDK, which no package
// registry serves. It holds only the types and members that AzureHpcWebApi and interop use.
using System;
using System.Collections.Generic;

namespace Microsoft.Hpc.Scheduler
{
    public interface IFilterCollection
    {
    }

    public interface ISortCollection
    {
    }

    public interface IStringCollection : IEnumerable<string>
    {
        void Add(string item);

        int Count { get; }
    }

    public interface ISchedulerCollection
    {
    }

    public interface ISchedulerNodeCounters
    {
    }

    public interface ISchedulerNode
    {
        string Name { get; }
    }

    public class NodeReachableEventArg : EventArgs
    {
    }

    public class NodeStateEventArg : EventArgs
    {
    }
}

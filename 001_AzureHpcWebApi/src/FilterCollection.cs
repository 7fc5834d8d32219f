using System.Collections;
using Microsoft.Hpc.Scheduler;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Filter list handed to GetNodeList, which reads every node whatever it holds.
    /// </summary>
    public class FilterCollection : ArrayList, IFilterCollection
    {
    }
}

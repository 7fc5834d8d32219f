using System.Collections.Generic;
using Microsoft.Hpc.Scheduler;

namespace AzureHpcWebApi
{
    /// <summary>
    /// List of strings, such as node names, sent to the web service as one comma-separated value.
    /// </summary>
    public class StringCollection : List<string>, IStringCollection
    {
    }
}

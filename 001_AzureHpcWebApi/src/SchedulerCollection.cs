/*
 * Untyped ArrayList that Scheduler uses to return node objects.
 */
using System.Collections;

namespace AzureHpcWebApi
{
    public class SchedulerCollection : ArrayList
    {
        public SchedulerCollection()
        {
        }
    }
}

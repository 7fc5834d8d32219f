/*
 * Presents a scheduler node through the ISchedulerNode interface by reading string entries from
 * the inherited _propLookup table and converting them to the types the interface declares. Numbers
 * and booleans go through Convert, State goes through Enum.Parse, and NodeGroups turns a single
 * stored string into a collection through HttpUtils. Most getters index the table without first
 * checking that the key exists, so the table has to be filled before they are read.
 */
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;
using System;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Values come from the inherited _propLookup table, keyed by a property name, each entry
    /// holding a string Value.
    /// </summary>
    public class SchedulerNode : PropObject, ISchedulerNode
    {
        public NodeAvailability Availability
        {
            get { throw new NotImplementedException(); }
        }

        public string AzureServiceName
        {
            get { throw new NotImplementedException(); }
        }

        public int CpuSpeed
        {
            // Convert.ToInt32 on a string returns 0 for null and throws FormatException for text
            // such as "2.4".
            get { return Convert.ToInt32(_propLookup["CpuSpeed"].Value); }
        }

        public string DnsSuffix
        {
            get { throw new NotImplementedException(); }
        }

        public ISchedulerCollection GetCores()
        {
            throw new NotImplementedException();
        }

        public ISchedulerNodeCounters GetCounters()
        {
            throw new NotImplementedException();
        }

        public Guid Guid
        {
            get { throw new NotImplementedException(); }
        }

        public int Id
        {
            get { throw new NotImplementedException(); }
        }

        public JobType JobType
        {
            get { throw new NotImplementedException(); }
        }

        public NodeLocation Location
        {
            get { throw new NotImplementedException(); }
        }

        public long MemorySize
        {
            get { return Convert.ToInt64(_propLookup["MemorySize"].Value); }
        }

        public bool MoveToOffline
        {
            get { throw new NotImplementedException(); }
        }

        public string Name
        {
            get { return _propLookup["Name"].Value; }
        }

        public IStringCollection NodeGroups
        {
            get 
            {
                // A missing key yields an empty collection instead of failing, unlike the scalar
                // getters.
                if (_propLookup.ContainsKey("NodeGroups"))
                    return HttpUtils.StringPropToStringCollection(_propLookup["NodeGroups"].Value);
                else
                    return new StringCollection();
            }
            set
            {
                // Replaces the entry with one holding the collection flattened by HttpUtils, which
                // the getter converts back into a collection.
                _propLookup["NodeGroups"] = new RestProp("NodeGroups", HttpUtils.StringCollectionToStringProp(value));
            }
        }

        public int NumberOfCores
        {
            // The stored key is "NumCores", not the property name, and NumberOfSockets likewise
            // reads "NumSockets".
            get { return Convert.ToInt32(_propLookup["NumCores"].Value); }
        }

        public int NumberOfSockets
        {
            get { return Convert.ToInt32(_propLookup["NumSockets"].Value); }
        }

        public DateTime OfflineTime
        {
            get { throw new NotImplementedException(); }
        }

        public event EventHandler<NodeReachableEventArg> OnNodeReachable;
        private void FireNodeReachable(object sender, NodeReachableEventArg arg)
        {
            if (OnNodeReachable != null)
                OnNodeReachable(sender, arg);
        }

        public event EventHandler<NodeStateEventArg> OnNodeState;
        private void FireNodeState(object sender, NodeStateEventArg arg)
        {
            if (OnNodeState != null)
                OnNodeState(sender, arg);
        }

        public DateTime OnlineTime
        {
            get { throw new NotImplementedException(); }
        }

        public bool Reachable
        {
            // Convert.ToBoolean accepts "True" or "false" in any letter case and returns false for
            // null; any other text throws FormatException.
            get { return Convert.ToBoolean(_propLookup["Reachable"].Value); }
        }

        public void Refresh()
        {
            throw new NotImplementedException();
        }

        public NodeState State
        {
            // Enum.Parse here is case-sensitive and accepts a member name or a numeric string; a
            // number such as "99" parses even when no member has that value.
            get { return (NodeState) Enum.Parse(typeof(NodeState), _propLookup["State"].Value); }
        }
    }
}

/*
 * Describes a task as a set of named string properties. Each setter wraps its value in a new
 * RestProp stored under a fixed key in the inherited _propLookup, and each getter reads that key
 * back and converts it to the property's type. Setters store ints and bools with ToString, so the
 * getters' Convert calls parse them back: setting IsExclusive to true stores "True", and
 * Convert.ToBoolean("True") returns true. Only RequiredNodes handles an absent key, so the other
 * properties must be set or loaded before they are read.
 */
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Several keys are shorter than the property names, such as MinNodes and MaxCores, so any code
    /// that builds or reads the same table has to use those exact keys.
    /// </summary>
    public class SchedulerTask : PropObject
    {
        public string Name
        {
            get { return _propLookup["Name"].Value; }
            // Assigning replaces the whole entry rather than changing the existing RestProp.
            set { _propLookup["Name"] = new RestProp("Name", value); }
        }

        public IStringCollection RequiredNodes
        {
            get 
            {
                // When no value has been set, this returns an empty collection, so callers can add
                // node names without a null check.
                if (_propLookup.ContainsKey("RequiredNodes"))
                    return HttpUtils.StringPropToStringCollection(_propLookup["RequiredNodes"].Value);
                else
                    return new StringCollection();
            }
            set
            {
                // The collection is flattened into one string by HttpUtils, and the getter
                // converts it back into a collection.
                _propLookup["RequiredNodes"] = new RestProp("RequiredNodes", HttpUtils.StringCollectionToStringProp(value));
            }
        }

        public TaskType Type
        {
            // The enum is stored by name, as the setter writes it, and parsed case-sensitively, so
            // a name in a different letter case throws ArgumentException.
            get { return (TaskType)System.Enum.Parse(typeof(TaskType), _propLookup["Type"].Value); }
            set { _propLookup["Type"] = new RestProp("Type", value.ToString()); }
        }

        public string CommandLine
        {
            get { return _propLookup["CommandLine"].Value; }
            set { _propLookup["CommandLine"] = new RestProp("CommandLine", value); }
        }

        public string StdInFilePath
        {
            get { return _propLookup["StdInFilePath"].Value; }
            set { _propLookup["StdInFilePath"] = new RestProp("StdInFilePath", value); }
        }

        public string StdOutFilePath
        {
            get { return _propLookup["StdOutFilePath"].Value; }
            set { _propLookup["StdOutFilePath"] = new RestProp("StdOutFilePath", value); }
        }

        public string StdErrFilePath
        {
            get { return _propLookup["StdErrFilePath"].Value; }
            set { _propLookup["StdErrFilePath"] = new RestProp("StdErrFilePath", value); }
        }

        /// <summary>
        /// The int is stored as text, so the value 4 is kept as "4" and Convert.ToInt32 turns it
        /// back into 4.
        /// </summary>
        public int MinimumNumberOfNodes
        {
            get { return System.Convert.ToInt32(_propLookup["MinNodes"].Value); }
            set { _propLookup["MinNodes"] = new RestProp("MinNodes", value.ToString()); }
        }

        public int MaximumNumberOfNodes
        {
            get { return System.Convert.ToInt32(_propLookup["MaxNodes"].Value); }
            set { _propLookup["MaxNodes"] = new RestProp("MaxNodes", value.ToString()); }
        }

        public int MinimumNumberOfCores
        {
            get { return System.Convert.ToInt32(_propLookup["MinCores"].Value); }
            set { _propLookup["MinCores"] = new RestProp("MinCores", value.ToString()); }
        }

        public int MaximumNumberOfCores
        {
            get { return System.Convert.ToInt32(_propLookup["MaxCores"].Value); }
            set { _propLookup["MaxCores"] = new RestProp("MaxCores", value.ToString()); }
        }

        /// <summary>
        /// StartValue, EndValue and IncrementValue are stored independently; nothing here checks
        /// that they form a valid range.
        /// </summary>
        public int StartValue
        {
            get { return System.Convert.ToInt32(_propLookup["StartValue"].Value); }
            set { _propLookup["StartValue"] = new RestProp("StartValue", value.ToString()); }
        }

        public int EndValue
        {
            get { return System.Convert.ToInt32(_propLookup["EndValue"].Value); }
            set { _propLookup["EndValue"] = new RestProp("EndValue", value.ToString()); }
        }

        public int IncrementValue
        {
            get { return System.Convert.ToInt32(_propLookup["IncrementValue"].Value); }
            set { _propLookup["IncrementValue"] = new RestProp("IncrementValue", value.ToString()); }
        }

        public bool IsExclusive
        {
            // Convert.ToBoolean also returns false for a null Value, so an entry with no value
            // reads as false.
            get { return System.Convert.ToBoolean(_propLookup["IsExclusive"].Value); }
            set { _propLookup["IsExclusive"] = new RestProp("IsExclusive", value.ToString()); }
        }

        public bool IsRerunnable
        {
            get { return System.Convert.ToBoolean(_propLookup["IsRerunnable"].Value); }
            set { _propLookup["IsRerunnable"] = new RestProp("IsRerunnable", value.ToString()); }
        }

        public string WorkDirectory
        {
            // String properties are stored and returned unchanged, with no conversion or
            // validation.
            get { return _propLookup["WorkDirectory"].Value; }
            set { _propLookup["WorkDirectory"] = new RestProp("WorkDirectory", value); }
        }
        public bool FailJobOnFailure
        {
            get { return System.Convert.ToBoolean(_propLookup["FailJobOnFailure"].Value); }
            // bool.ToString gives "True" or "False", both of which the getter's Convert.ToBoolean
            // accepts.
            set { _propLookup["FailJobOnFailure"] = new RestProp("FailJobOnFailure", value.ToString()); }
        }
    }
}

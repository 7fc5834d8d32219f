/*
 * Represents one job on the web service, addressed by the base address plus its id. Its values
 * live in the inherited property lookup: Refresh fills it from a GET of the job, and setters
 * replace entries with RestProps marked for post. Tasks are held locally until AddTasksToCloud
 * posts each one; Scheduler.SubmitJob calls that before it posts the job's post-marked properties
 * to the submit address. Most getters index the lookup directly, so reading a property that was
 * neither refreshed nor set throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using Microsoft.Hpc.Scheduler.Properties;
using Microsoft.Hpc.Scheduler;

namespace AzureHpcWebApi
{
    /// <summary>
    /// This class represents a Hpc Job and allows you to perform Job management operations. 
    /// </summary>
    public class SchedulerJob : PropObject
    {
        /// <summary>
        /// Assigned by the server in Scheduler.CreateJob or passed to Scheduler.OpenJob, and part
        /// of every job address.
        /// </summary>
        private int _id;

        /// <summary>
        /// Job addresses are built as this prefix plus "/Job/" plus the id.
        /// </summary>
        private string _baseAddress;

        /// <summary>
        /// Tasks are held locally until AddTasksToCloud posts them; each posted task leaves the list,
        /// so a later post sends only the tasks added since.
        /// </summary>
        private List<SchedulerTask> _tasks = new List<SchedulerTask>();


        /// <summary>
        /// Constructor - should be marked internal for this build, but is public
        /// to allow unit tests.
        /// </summary>
        /// <param name="id"></param>
        public SchedulerJob(int id, string baseAddress)
        {
            // No request is made here, so the property lookup stays empty until Refresh runs.
            _id = id;
            _baseAddress = baseAddress;
        }

        /// <summary>
        /// parameterString is appended right after the id, so it must carry its own "?"; CreateJob
        /// passes "?Properties=State", giving base/Job/7?Properties=State for job 7. Each property
        /// the server returns overwrites the entry of that name, including a locally set one, and
        /// the loaded props are not marked for post, so that value is no longer sent on submit;
        /// names not returned keep their entries.
        /// </summary>
        internal void Refresh(string parameterString)
        {
            try
            {
                HttpWebRequest request = RequestFactory.CreateRequest(_baseAddress + "/Job/" + _id + parameterString, "GET");
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpUtils.HandleAnyHttpErrors(response);
                RestProp[] props = HttpUtils.GetRestPropsResponse(response.GetResponseStream());
                InitProps(props);
                response.GetResponseStream().Close();
                response.Close();
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }
        }

        public void Refresh()
        {
            // An empty string asks for the job with no query, which OpenJob uses to load every
            // returned property.
            Refresh("");
        }

        /// <summary>
        /// Create a new task for the current job
        /// </summary>
        /// <returns></returns>
        public SchedulerTask CreateTask()
        {
            // The new task is not linked to this job until it is passed to AddTask.
            return new SchedulerTask();
        }

        /// <summary>
        /// Add a task to the current job - the task can be submitted along with other
        /// tasks (and the job) using the job submit method
        /// </summary>
        /// <param name="task"></param>
        public void AddTask(SchedulerTask task)
        {
            // Stored locally only; nothing is sent until AddTasksToCloud runs. Adding the same
            // task twice posts it twice.
            _tasks.Add(task);
        }

        public void AddTasksToCloud()
        {
            try
            {
                // Loops over a copy because the body removes from _tasks, and removing from a List
                // during its own foreach throws InvalidOperationException. A task leaves the list
                // only after its post returns, so if a request throws, tasks already posted are
                // gone while the failing task and those after it stay held.
                foreach (SchedulerTask task in _tasks.ToArray())
                {
                    // One POST per task, whose body is the task's post-marked properties.
                    HttpWebRequest request = RequestFactory.CreateRequest(_baseAddress + "/Job/" + _id + "/Tasks", "POST");
                    HttpUtils.WriteRestPropsToRequestBody(request, task.GetPropsForPost());
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    HttpUtils.HandleAnyHttpErrors(response);
                    response.GetResponseStream().Close();
                    response.Close();
                    _tasks.Remove(task);
                }
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }
        }

        /// <summary>
        /// Set an environment variable for the job
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetEnvironmentVariable(string name, string value)
        {
            try
            {
                // Sent at once, unlike properties set on the job, which go out only on submit.
                HttpWebRequest request = RequestFactory.CreateRequest(_baseAddress + "/Job/" + _id + "/EnvVariables", "POST");
                // The two-argument constructor marks the prop for post.
                RestProp[] p =
                {
                    new RestProp(name, value)
                };
                HttpUtils.WriteRestPropsToRequestBody(request, p);
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpUtils.HandleAnyHttpErrors(response);
                response.GetResponseStream().Close();
                response.Close();
            }
            catch (Exception x)
            {
                HttpUtils.HandleException(x);
            }
        }

        /// <summary>
        /// Job id (read-only)
        /// </summary>
        public int Id 
        {
            get { return _id; }
        }

        /// <summary>
        /// Job state (read-only) - the job state may change without your knowledge
        /// </summary>
        public JobState State 
        {
            // Parses the "State" text from the last Refresh by enum name; after CreateJob only
            // State is loaded, so this works while most other getters throw.
            get { return (JobState)Enum.Parse(typeof(JobState), _propLookup["State"].Value); }
        }

        public IStringCollection RequestedNodes
        { 
            get 
            {
                // The one getter that checks for the key, returning an empty collection when the
                // job has no RequestedNodes entry.
                if (_propLookup.ContainsKey("RequestedNodes"))
                {
                    return HttpUtils.StringPropToStringCollection(_propLookup["RequestedNodes"].Value);
                }
                else
                {
                    return new StringCollection();
                }
            }
            set 
            {
                // The collection is flattened to one string by
                // HttpUtils.StringCollectionToStringProp and split back by
                // StringPropToStringCollection on read.
                _propLookup["RequestedNodes"] = new RestProp("RequestedNodes", HttpUtils.StringCollectionToStringProp(value));
            }
        }

        public JobUnitType UnitType 
        {
            get 
            {
                // The setter stores value.ToString(), the enum member name, which Enum.Parse turns
                // back into the same member.
                return (JobUnitType)Enum.Parse(typeof(JobUnitType), _propLookup["UnitType"].Value);
            }
            set 
            {
                _propLookup["UnitType"] = new RestProp("UnitType", value.ToString());
            }
        }

        public JobPriority Priority 
        {
            get 
            {
                return (JobPriority)Enum.Parse(typeof(JobPriority), _propLookup["Priority"].Value);
            }
            set 
            {
                _propLookup["Priority"] = new RestProp("Priority", value.ToString());
            }
        }

        public int MinimumNumberOfNodes 
        {
            get 
            {
                // Convert.ToInt32 gives 0 for a null Value and throws FormatException for
                // non-numeric text.
                return Convert.ToInt32(_propLookup["MinNodes"].Value);
            }
            set 
            {
                // The wire names differ from the member names: MinNodes, MaxNodes, MinCores and
                // MaxCores.
                _propLookup["MinNodes"] = new RestProp("MinNodes", value.ToString());
            }
        }

        public int MaximumNumberOfNodes 
        {
            get 
            {
                return Convert.ToInt32(_propLookup["MaxNodes"].Value);
            }
            set 
            {
                _propLookup["MaxNodes"] = new RestProp("MaxNodes", value.ToString());
            }
        }

        public int MinimumNumberOfCores 
        {
            get 
            {
                return Convert.ToInt32(_propLookup["MinCores"].Value);
            }
            set 
            {
                _propLookup["MinCores"] = new RestProp("MinCores", value.ToString());
            }
        }

        public int MaximumNumberOfCores 
        {
            get 
            {
                return Convert.ToInt32(_propLookup["MaxCores"].Value);
            }
            set 
            {
                _propLookup["MaxCores"] = new RestProp("MaxCores", value.ToString());
            }
        }

        public bool FailOnTaskFailure 
        {
            get 
            {
                // Convert.ToBoolean accepts "True" or "False" in any case, matching bool.ToString
                // in the setter; a null Value gives false.
                return Convert.ToBoolean(_propLookup["FailOnTaskFailure"].Value);
            }
            set 
            {
                _propLookup["FailOnTaskFailure"] = new RestProp("FailOnTaskFailure", value.ToString());
            }
        }

        public bool AutoCalculateMax 
        {
            get 
            {
                return Convert.ToBoolean(_propLookup["AutoCalculateMax"].Value);
            }
            set 
            {
                _propLookup["AutoCalculateMax"] = new RestProp("AutoCalculateMax", value.ToString());
            }
        }

        public bool AutoCalculateMin 
        {
            get 
            {
                return Convert.ToBoolean(_propLookup["AutoCalculateMin"].Value);
            }
            set 
            {
                _propLookup["AutoCalculateMin"] = new RestProp("AutoCalculateMin", value.ToString());
            }
        }

        public bool IsExclusive 
        {
            get 
            {
                return Convert.ToBoolean(_propLookup["IsExclusive"].Value);
            }
            set 
            {
                _propLookup["IsExclusive"] = new RestProp("IsExclusive", value.ToString());
            }
        }

        public bool NotifyOnCompletion 
        {
            get 
            {
                return Convert.ToBoolean(_propLookup["NotifyOnCompletion"].Value);
            }
            set 
            {
                _propLookup["NotifyOnCompletion"] = new RestProp("NotifyOnCompletion", value.ToString());
            }
        }

        public string EmailAddress 
        {
            get 
            {
                return _propLookup["EmailAddress"].Value;
            }
            set 
            {
                // The string is stored as given, null included.
                _propLookup["EmailAddress"] = new RestProp("EmailAddress", value);
            }
        }

        public string Name 
        {
            get
            {
                return _propLookup["Name"].Value;

            }
            set 
            {
                _propLookup["Name"] = new RestProp("Name", value);
            }
        }

        public string UserName 
        {
            get 
            {
                return _propLookup["UserName"].Value;
            }
            set 
            {
                // Scheduler.SubmitJob also sets UserName and Password, from its arguments or the
                // connection's credentials, just before the post-marked properties are written.
                _propLookup["UserName"] = new RestProp("UserName", value);
            }
        }

        public string Password 
        {
            get 
            {
                // Returns only what was set locally or loaded by Refresh.
                return _propLookup["Password"].Value;
            }
            set 
            {
                _propLookup["Password"] = new RestProp("Password", value);
            }
        }
    }
}

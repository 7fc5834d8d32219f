using System.Collections;
using System.Collections.Generic;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Base class for Scheduler object model object types
    /// </summary>
    public abstract class PropObject
    {
        /// <summary>
        /// Storage for Rest Properties
        /// </summary>
        protected Dictionary<string, RestProp> _propLookup = new Dictionary<string, RestProp>();

        /// <summary>
        /// Method for storing list of rest props
        /// </summary>
        /// <param name="restProps"></param>
        public void InitProps(IEnumerable<AzureHpcWebApi.RestProp> restProps)
        {
            // A later prop with the same name replaces the earlier one, so a refresh overwrites
            // values already held.
            foreach (RestProp prop in restProps)
            {
                _propLookup[prop.Name] = prop;
            }
        }

        /// <summary>
        /// Returns an array of all of the rest props with UpdateOnPost set to true
        /// </summary>
        /// <returns></returns>
        public RestProp[] GetPropsForPost()
        {

            List<RestProp> propList = new List<RestProp>();
            foreach (RestProp p in _propLookup.Values)
            {
                // Props read from a server response keep UpdateOnPost false, so only values set
                // locally are posted.
                if (p.UpdateOnPost)
                {
                    propList.Add(p);
                }
            }

            return propList.ToArray();
        }
    }
}

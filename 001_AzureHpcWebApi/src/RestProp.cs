using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace AzureHpcWebApi
{
    /// <summary>
    /// DataContract object for Hpc REST properties
    /// </summary>
    [DataContract(
            Name = "Property",
            Namespace = "http://schemas.microsoft.com/HPCS2008R2/common")]
    [Serializable]
    public class RestProp
    {
        /// <summary>
        /// This is not a data member, so it is never serialized and stays false on props
        /// deserialized from a response.
        /// </summary>
        bool _updateOnPost = false;

        /// <summary>
        /// Name of prop.  Ensure name matches the Hpc Web Service name
        /// </summary>
        [DataMember]
        public string Name;

        /// <summary>
        /// String representation of value.  Ensure value gets converted to the right
        /// type if passed to a PropObject object
        /// </summary>
        [DataMember]
        public string Value;

        /// <summary>
        /// Indicates whether or not to include prop in REST update
        /// </summary>
        public bool UpdateOnPost
        {
            get { return _updateOnPost; }
        }

        /// <summary>
        /// This parameterless constructor is for the serializer and leaves UpdateOnPost false.
        /// </summary>
        public RestProp()
        {
        }

        /// <summary>
        /// RestProp constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public RestProp(string name, string value)
        {
            Name = name;
            Value = value;
            // Marks the prop as a local change, so GetPropsForPost will include it in the next
            // update.
            _updateOnPost = true;
        }

    }
}

using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace AzureHpcWebApi
{
    /// <summary>
    /// Data contract object - used to deserialize Hpc Web REST response
    /// </summary>
    [DataContract(
            Name = "Object",
            Namespace = "http://schemas.microsoft.com/HPCS2008R2/common")]
    [Serializable]
    public class RestRow
    {
        /// <summary>
        /// Prop list
        /// </summary>
        [DataMember(Name = "Properties")]
        public RestProp[] Props;
    }
}

/*
 * Holds a fault from the HPC web service as a data contract: a numeric code, a message and
 * optional key/value pairs, each serialized as a data member.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Data contract object for HpcWebServiceFault
    /// </summary>
    [DataContract(
            Name = "HpcWebServiceFault",
            Namespace = "http://schemas.microsoft.com/HPCS2008R2/common")]
    [Serializable]
    public class HpcWebServiceFault
    {
        public HpcWebServiceFault()
        {
        }

        /// <summary>
        /// Because values is a params array, calling this with only a code and a message gives
        /// Values an empty array, not null.
        /// </summary>
        public HpcWebServiceFault(int code, string message, params KeyValuePair<string, string>[] values)
        {
            Code = code;
            Message = message;
            Values = values;
        }

        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public KeyValuePair<string, string>[] Values { get; set; }
    }
}

/*
 * Captures the outcome of a web call: the raw response text, the HTTP status code and its
 * description, a response object typed only as object, and an exception message.
 */
using System.Runtime.Serialization;
using System.Net;

namespace SolnoRen.Models
{
    [DataContract]
    public class WebResponseModel
    {
        [DataMember]
        public string ResponseString { get; set; }

        [DataMember]
        public HttpStatusCode StatusCode { get; set; }

        [DataMember]
        public string StatusDescription { get; set; }

        [DataMember]
        public object ResponseObject { get; set; }

        [DataMember]
        public string ExceptionMessage { get; set; }
    }
}

/*
 * Country record with a code, a name and two phone prefixes; the constructor sets code and name to
 * empty strings but leaves both phone fields null.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models
{
    [DataContract]
    public class CountryModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string PhoneCode { get; set; }
        public string PhoneIdd { get; set; }

        public CountryModel()
        {
            Code = "";
            Name = "";
        }
    }
}

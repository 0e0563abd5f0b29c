/*
 * Holds a token and its encoded form, both set to empty strings at construction.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models.OAuth
{
    public class TokenModel
    {
        public TokenModel()
        {
            token = "";
            token_encoded = "";
        }

        [DataMember]
        public string token { get; set; }

        [DataMember]
        public string token_encoded { get; set; }
    }
}

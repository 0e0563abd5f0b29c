/*
 * User account shapes: the full account record with its settings and login tokens, the parameters
 * for an account that include a password, and a settings view that holds only preference and
 * profile fields. The three types use the same property names for the fields they share. Unlike
 * FriendModel, the account record does not create its token list up front.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolnoRen.Models.OAuth;

namespace SolnoRen.Models.User
{
    [DataContract]
    public class AccountModel
    {
        /// <summary>
        /// Only id and phone get values here. Every other string, and login_tokens, stays null
        /// until it is set.
        /// </summary>
        public AccountModel()
        {
            id = 0;
            phone = "";
            
        }

        [DataMember]
        public long id { get; set; }

        [DataMember]
        public string username { get; set; }

        [DataMember]
        public string display_name { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public string phone { get; set; }

        [DataMember]
        public string country_code { get; set; }

        [DataMember]
        public int ttl_setting { get; set; }

        [DataMember]
        public string deleteonread_setting { get; set; }

        [DataMember]
        public string deletehistory_settings { get; set; }

        [DataMember]
        public string notification_token { get; set; }
        [DataMember]
        public string notification_type { get; set; }

        [DataMember]
        public string profile_public { get; set; }

        [DataMember]
        public List<TokenModel> login_tokens { get; set; }

        [DataMember]
        public string created_on { get; set; }

        [DataMember]
        public string verification_date { get; set; }
    }

    public class AccountParamsModel
    {
        public string username { get; set; }
        public string phone { get; set; }
        public string password { get; set; }
        public string display_name { get; set; }
        public string country_code { get; set; }
    }

    /// <summary>
    /// Leaves out id, username, phone, country code and tokens. It carries only the seven
    /// preference and profile fields, with names matching those on AccountModel.
    /// </summary>
    public class AccountSettingsViewModel
    {
        public int ttl_setting { get; set; }
        public string display_name { get; set; }
        public string deletehistory_settings { get; set; }
        public string deleteonread_setting { get; set; }
        public string notification_token { get; set; }
        public string notification_type { get; set; }
        public string profile_public { get; set; }
    }
}

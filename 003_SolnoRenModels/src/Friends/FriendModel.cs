/*
 * Shapes for friend data: a friend entry with its nested account details and membership tokens, a
 * flatter view of a friend, and the parameters of an invitation. Both the entry and the view
 * implement CompareTo on alias, so List.Sort and other default comparers put friends in
 * alphabetical alias order under the current culture's string comparison.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolnoRen.Models.OAuth;

namespace SolnoRen.Models.Friends
{
    public class FriendModel
        : IComparable<FriendModel>
    {
        public FriendModel()
        {
            id = 0;
            // Builds an empty nested account and token list up front, so code reading
            // friend.membership_tokens on a fresh instance gets an empty list rather than a null
            // reference.
            friend = new FriendAccountModel
                            {membership_tokens = new List<TokenModel>()};
        }

        [DataMember]
        public long id { get; set; }

        [DataMember]
        public string alias { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public string created_on { get; set; }

        [DataMember]
        public FriendAccountModel friend { get; set; }

        public int CompareTo(FriendModel other)
        {
            // Culture-sensitive string comparison: a null other.alias sorts first, while a null
            // alias on this instance, or a null other, throws NullReferenceException.
            return alias.CompareTo(other.alias);
        }
    }

    public class FriendAccountModel
    {
        [DataMember]
        public string friend_key { get; set; }

        [DataMember]
        public string username { get; set; }

        [DataMember]
        public string phone { get; set; }

        [DataMember]
        public string display_name { get; set; }

        [DataMember]
        public List<TokenModel> membership_tokens { get; set; }
    }

    public class FriendViewModel
        : IComparable<FriendViewModel>
    {
        public string key { get; set; }
        public string username { get; set; }
        public string phone { get; set; }
        public string alias { get; set; }

        public int CompareTo(FriendViewModel other)
        {
            // Same alias ordering and null behaviour as FriendModel, applied to the flattened
            // view.
            return alias.CompareTo(other.alias);
        }
    }

    public class InviteFriendParamsModel
    {
        public string display_name { get; set; }
        public string phone { get; set; }
        public string message { get; set; }
    }
}

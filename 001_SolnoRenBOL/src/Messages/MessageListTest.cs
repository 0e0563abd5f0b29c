using SolnoRen.Models.Messages;
using System.Windows.Threading;
using SolnoRen.Models.Result;

namespace SolnoRen.BOL.Messages
{
    /// <summary>
    /// Empty class with no members, so nothing in this file affects conversation handling.
    /// </summary>
    public class MessageListTest
    {
    }
}

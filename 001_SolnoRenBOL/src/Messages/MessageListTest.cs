/*
 * Declares an empty class with no fields or methods.
 */
using SolnoRen.Models.Messages;
using System.Windows.Threading;

namespace SolnoRen.BOL.Messages
{
    public class MessageListTest
    {
    }
}

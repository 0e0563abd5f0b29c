/*
 * Holds the title text for a page.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models
{
    [DataContract]
    public class PageModel
    {
        public string PageTitle { get; set; }
    }
}

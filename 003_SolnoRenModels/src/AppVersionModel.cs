/*
 * Data contract carrying a single application version string, set to empty instead of null at
 * construction.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models
{
    [DataContract]
    public class AppVersionModel
    {
        [DataMember]
        public string AppVersion { get; set; }
        public AppVersionModel()
        {
            AppVersion = "";
        }
    }
}

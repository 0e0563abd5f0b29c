/*
 * Serializable settings record carrying one application version string, which starts empty rather
 * than null.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models
{
    [DataContract]
    public class AppSettingsModel
    {
        [DataMember]
        public string AppVersion { get; set; }
        public AppSettingsModel()
        {
            AppVersion = "";
        }
    }
}

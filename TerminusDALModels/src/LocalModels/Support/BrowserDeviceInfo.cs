/*
 * Holds an id, a name and a kind as settable strings.
 */
namespace Terminus.DAL.Models.LocalModels.Support
{
    public class BrowserDeviceInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string kind { get; set; }
    }
}

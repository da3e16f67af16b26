/*
 * Accepts the call CallId, naming the target's call id string and username.
 */
namespace Terminus.DAL.Models.LocalModels.Calls
{
    public class AcceptCall
    {
        public Guid CallId { get; set; }
        public string TargetCallId { get; set; }
        
        public string TargetUsername { get; set; }
        
    }
}

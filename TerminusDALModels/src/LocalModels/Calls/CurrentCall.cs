/*
 * Holds a single call identifier as a settable string, with no other state.
 */
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.User;

namespace Terminus.DAL.Models.LocalModels.Calls
{
    public class CurrentCall
    {
        public string CallId { get; set; }

    }
}

/*
 * Pairs the latest removal event with lists of private and group chat ids, so deletions can be
 * synced in one payload.
 */
using System.Collections.Generic;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;

namespace Terminus.DAL.Models.LocalModels.RemovalEvent
{
    public class RemovalEventDTO
    {
        public DataBaseModels.RemovalEvent.RemovalEvent LastRemovalEvent { get; set; }
        public List<Guid> PrivateChatsIds { get; set; }
        public List<Guid> GroupChatsIds { get; set; }
    }
}

/*
 * Tracks group message IDs currently being handled, in a set that every method locks on, so
 * concurrent callers see consistent membership.
 */
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.ConnectionServices.Support.GroupChat
{
    public class SyncGroupMessageRegistry : ISyncGroupMessageRegistry
    {
        private readonly HashSet<Guid> _processing = new();

        /// <summary>
        /// Adding an ID already present changes nothing, so one Unmark clears it however many times
        /// it was marked.
        /// </summary>
        public void MarkAsProcessing(Guid messageId)
        {
            lock (_processing)
            {
                _processing.Add(messageId);
            }
        }

        public void Unmark(Guid messageId)
        {
            lock (_processing)
            {
                _processing.Remove(messageId);
            }
        }

        public bool IsProcessing(Guid messageId)
        {
            lock (_processing)
            {
                return _processing.Contains(messageId);
            }
        }
    }
}

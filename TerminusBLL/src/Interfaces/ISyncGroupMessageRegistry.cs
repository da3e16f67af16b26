/*
 * Declares marking, unmarking and checking whether a message id is being processed.
 */
using System;

namespace Terminus.BLL.Interfaces
{
    public interface ISyncGroupMessageRegistry
    {

        void MarkAsProcessing(Guid messageId);

        void Unmark(Guid messageId);

        bool IsProcessing(Guid messageId);
    }
}

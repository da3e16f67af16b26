/*
 * Declares the same mark, unmark and check members as the group registry, but as a separate type.
 */
using System;

namespace Terminus.BLL.Interfaces
{
    public interface ISyncPrivateMessageRegistry
    {

        void MarkAsProcessing(Guid messageId);

        void Unmark(Guid messageId);

        bool IsProcessing(Guid messageId);
    }
}

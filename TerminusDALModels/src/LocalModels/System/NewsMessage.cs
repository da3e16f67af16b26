/*
 * Pairs a news status label with its message text, with no logic.
 */
namespace Terminus.DAL.Models.LocalModels.System
{
    public class NewsMessage
    {
        public string Status { get; set; }

        public string MessageText { get; set; }
    }
}

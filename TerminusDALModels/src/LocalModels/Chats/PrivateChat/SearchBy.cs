/*
 * Wraps one search value of any type; the parameterless constructor leaves that value at its
 * default.
 */
namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat
{
    public class SearchBy<T>
    {
        public SearchBy()
        {
        }

        public SearchBy(T search)
        {
            Search = search;
        }

        public T Search { get; set; }
    }
}

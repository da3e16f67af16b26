/*
 * Wraps a payload of any type together with a token string.
 */
namespace Terminus.DAL.Models.LocalModels.MultyService
{
    public class MultiServicePayload<T>
    {
        public T Data { get; set; }
        public string Token { get; set; }
    }
}

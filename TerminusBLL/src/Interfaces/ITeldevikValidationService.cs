/*
 * Declares processing a non-generic TeldevikResult asynchronously, with no return value.
 */
using System.Threading.Tasks;

using Teldevik.Infrastructure;

namespace Terminus.BLL.Interfaces
{
    public interface ITeldevikValidationService
    {
        public Task ProcessResult(TeldevikResult result);
    }
}

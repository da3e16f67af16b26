/*
 * Declares handling an unauthorized state asynchronously; the reason is optional and defaults to
 * null.
 */
using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface IUnauthorizedHandler
    {
        Task HandleUnauthorizedAsync(string reason = null);
    }
}

using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface ISlackLogger
    {
        Task LogAsync(string message);
    }
}

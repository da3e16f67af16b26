using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface ISlackLogger
    {
        Task LogAsync(string message);
        // The log has one level (Error): another level is named in the message.
        Task LogAsync(string message, string level) => LogAsync($"{level}: {message}");
    }
}

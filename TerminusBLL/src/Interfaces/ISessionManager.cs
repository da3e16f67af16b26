using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface ISessionManager
    {
        /// <summary>
        /// Полностью очищает сессию текущего пользователя:
        /// - Жёсткое удаление локальной истории сообщений
        /// - Удаление ключей SignalR
        /// - Удаление аутентификации
        /// - Перезапуск процесса
        /// </summary>
        Task ClearUserSessionData();
    }
}

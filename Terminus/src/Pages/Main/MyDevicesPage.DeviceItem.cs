using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Devices;

namespace Terminus.Pages.Main;

public partial class MyDevicesPage : ContentPage
{
    /// <summary>
    /// Элемент статуса устройства, привязанный к карточке устройства в UI.
    /// </summary>
    public sealed class DeviceItemVm
    {
        /// <summary>
        /// Устройство пользователя, которому соответствует карточка.
        /// </summary>
        public UserDevice Device { get; set; } = null!;
        /// <summary>
        /// Уникальный идентификатор записи на карточке устройства.
        /// </summary>
        public string UniqueId { get; set; } = null!;
        /// <summary>
        /// Идентификатор устройства.
        /// </summary>
        public string DeviceId { get; set; } = null!;
        /// <summary>
        /// Платформа устройства для корректной иконки.
        /// </summary>
        public DevicePlatforms? DevicePlatform { get; set; }
        /// <summary>
        /// Отображаемое имя устройства.
        /// </summary>
        public string DisplayName { get; set; } = null!;
        /// <summary>
        /// Подзаголовок устройства.
        /// </summary>
        public string Subtitle { get; set; } = null!;
        /// <summary>
        /// Дата последней авторизации.
        /// </summary>
        public string LastAuthorizedText { get; set; } = null!;
        /// <summary>
        /// Ключ иконки платформы устройства.
        /// </summary>
        public string PlatformIcon { get; set; } = null!;
        /// <summary>
        /// Признак текущего устройства пользователя.
        /// </summary>
        public bool IsCurrent { get; set; }
    }
}

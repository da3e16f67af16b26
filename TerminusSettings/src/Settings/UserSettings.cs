/*
 * Keeps the signed-in user's identity, device data and subscription state on one lazily created
 * instance. Only the full name, username, SubStatus and SubUntil raise PropertyChanged, and only
 * when the new value differs; the other properties are plain and change silently. SubStatus and
 * SubUntil have private setters and are changed through SetSubStatus and SetSubUntil, which
 * complete synchronously.
 */
using System;
using System.Threading.Tasks;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Terminus.Settings.Settings
{
    public class UserSettings : INotifyPropertyChanged
    {
        private static UserSettings? _instance;
        public static UserSettings Instance => _instance ?? (_instance = new UserSettings());

        public Guid? CURRENT_USER_ID { get; set; }

        private string? _currentUserFullName;
        public string? CURRENT_USER_FULLNAME
        {
            get => _currentUserFullName;
            set
            {
                // String != compares contents, not references, so assigning an equal string from
                // another source raises no notification.
                if (_currentUserFullName != value)
                {
                    _currentUserFullName = value;
                    OnPropertyChanged(nameof(CURRENT_USER_FULLNAME));
                }
            }
        }

        private string? _currentUserUsername;
        public string? CURRENT_USER_USERNAME
        {
            get => _currentUserUsername;
            set
            {
                if (_currentUserUsername != value)
                {
                    _currentUserUsername = value;
                    OnPropertyChanged(nameof(CURRENT_USER_USERNAME));
                }
            }
        }

        public string? FCM_TOKEN { get; set; }
        public string? DEVICE_ID { get; set; }
        public string? DEVICE_NAME { get; set; }
        /// <summary>
        /// Plain flag with no notification, kept apart from SubStatus, so setting one does not
        /// update the other.
        /// </summary>
        public bool IS_ACTIVE_SUB { get; set; }
        public string? SUB_DEVICE_ID { get; set; }


        private int _subStatus;
        public int SubStatus
        {
            get => _subStatus;
            private set
            {
                if (_subStatus != value)
                {
                    _subStatus = value;
                    OnPropertyChanged(nameof(SubStatus));
                }
            }
        }

        /// <summary>
        /// Defaults to DateTime.MinValue, so it compares as earlier than any real date until
        /// SetSubUntil runs.
        /// </summary>
        private DateTime _subUntil;
        public DateTime SubUntil
        {
            get => _subUntil;
            private set
            {
                if (_subUntil != value)
                {
                    _subUntil = value;
                    OnPropertyChanged(nameof(SubUntil));
                }
            }
        }

        /// <summary>
        /// Completes synchronously, and any PropertyChanged handlers have run by the time the task
        /// is returned.
        /// </summary>
        public Task SetSubStatus(int subStatus)
        {
            SubStatus = subStatus;
            return Task.CompletedTask;
        }

        public Task SetSubUntil(DateTime subUntil)
        {
            SubUntil = subUntil;
            return Task.CompletedTask;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}

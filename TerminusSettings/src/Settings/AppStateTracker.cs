/*
 * Holds app-wide runtime flags in one eagerly created instance and raises PropertyChanged so bound
 * UI can react. Every flag except ShouldShowUpdateButton has a private setter, so callers change
 * it only through the Task-returning methods, which set the value and finish synchronously. Each
 * setter compares first and notifies only on a real change, so repeating a call with the same
 * value raises nothing.
 */
using System.Threading.Tasks;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Terminus.Settings.Settings
{
    public class AppStateTracker : INotifyPropertyChanged
    {        
        /// <summary>
        /// Created once when the type is first used, and the private constructor keeps it the only
        /// instance, so all subscribers see the same flags.
        /// </summary>
        public static AppStateTracker Instance { get; } = new AppStateTracker();

        private AppStateTracker()
        {
        }

        private bool _shouldShowUpdateButton;
        /// <summary>
        /// This is the one flag with a public setter, so any code can toggle it directly without
        /// going through a method.
        /// </summary>
        public bool ShouldShowUpdateButton
        {
            get => _shouldShowUpdateButton;
            set
            {
                if (_shouldShowUpdateButton != value)
                {
                    _shouldShowUpdateButton = value;
                    OnPropertyChanged(nameof(ShouldShowUpdateButton));
                }
            }
        }

        private bool _isAppInForeground;
        public bool IsAppInForeground
        {
            get => _isAppInForeground;
            private set
            {
                if (_isAppInForeground != value)
                {
                    _isAppInForeground = value;
                    OnPropertyChanged(nameof(IsAppInForeground));
                }
            }
        }

        private bool _onStartSyncEnd;
        /// <summary>
        /// Within this class only OnStartSyncEnded sets this, and only to true, so once raised it
        /// stays true for the life of the instance.
        /// </summary>
        public bool OnStartSyncEnd
        {
            get => _onStartSyncEnd;
            private set
            {
                if (_onStartSyncEnd != value)
                {
                    _onStartSyncEnd = value;
                    OnPropertyChanged(nameof(OnStartSyncEnd));
                }
            }
        }

        private bool _isAccessible;
        public bool IsAccessible
        {
            get => _isAccessible;
            private set
            {
                if (_isAccessible != value)
                {
                    _isAccessible = value;
                    OnPropertyChanged(nameof(IsAccessible));
                }
            }
        }

        private bool _isHubConnected;
        public bool IsHubConnected
        {
            get => _isHubConnected;
            private set
            {
                if (_isHubConnected != value)
                {
                    _isHubConnected = value;
                    OnPropertyChanged(nameof(IsHubConnected));
                }
            }
        }

        /// <summary>
        /// Aktualizuje stav na„aktivní v popředí“.
        /// </summary>
        public Task OnAppResumed()
        {
            // Completes synchronously: any PropertyChanged handlers have already run before the
            // completed task is returned to an awaiting caller.
            IsAppInForeground = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Aktualizuje stav na„neaktivní v popředí“.
        /// </summary>
        public Task OnAppPaused()
        {
            IsAppInForeground = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Aktualizuje stav na „startSync skončil“.
        /// </summary>
        public Task OnStartSyncEnded()
        {
            OnStartSyncEnd = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Aktualizuje stav, zda je aplikace éaccessible“.
        /// </summary>
        public Task ChangeAccess(bool isAccessible)
        {
            // Notifies only if the passed value differs from the current one, so calling
            // ChangeAccess(true) twice raises PropertyChanged once.
            IsAccessible = isAccessible;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Aktualizuje stav, zda je aplikace pŇ‰ipojena do éhub“.
        /// </summary>
        public Task ChangeHub(bool isHubConnected)
        {
            IsHubConnected = isHubConnected;
            return Task.CompletedTask;
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Handlers run synchronously on whichever thread called the setter, so UI subscribers may
        /// need to marshal to their own thread.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

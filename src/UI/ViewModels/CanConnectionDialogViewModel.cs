/*
 * Backs a dialog that picks a PCAN adapter channel and a baud rate for a CAN or CAN UDS
 * connection. Construction fills the baud list, picks a starting baud, wires the three commands
 * and runs a first channel discovery. RefreshChannels rebuilds the channel list from the discovery
 * object and reselects a channel, preferring the one saved in the settings. Connect writes the
 * chosen handle and baud code into the shared settings object and raises DialogConfirmed, while
 * cancel only raises DialogCancelled, leaving the host to close the dialog.
 */
namespace BMS.Desktop.UI.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using BMS.Desktop.Core.Can;
    using BMS.Desktop.UI.ViewModels;

    public sealed class CanConnectionDialogViewModel : ViewModelBase
    {
        private readonly PcanConnectionSettings _settings;
        private readonly PcanChannelDiscovery _discovery;
        private PcanChannelOption _selectedChannel;
        private PcanBaudRateOption _selectedBaud;
        private string _statusMessage;
        private string _errorMessage;
        private bool _isRefreshing;

        public ObservableCollection<PcanChannelOption> Channels { get; } = new();

        public ObservableCollection<PcanBaudRateOption> BaudRates { get; } = new();

        public CanConnectionDialogViewModel(
            ConnectionType connectionType,
            PcanConnectionSettings settings,
            PcanChannelDiscovery discovery)
        {
            ConnectionType = connectionType;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));

            Title = connectionType == ConnectionType.CanUds ? "CAN UDS connection" : "CAN connection";
            Subtitle = "Select the PCAN adapter and baud rate.";

            foreach (var rate in PcanBaudRateOption.All)
            {
                BaudRates.Add(rate);
            }

            // Falls back from the saved code to 500K, then to the third entry, which needs
            // PcanBaudRateOption.All to hold at least three rates.
            _selectedBaud = BaudRates.FirstOrDefault(b => b.Code == _settings.BaudRate)
                ?? BaudRates.FirstOrDefault(b => b.Code == PcanApi.PCAN_BAUD_500K)
                ?? BaudRates[2];

            // Refresh is disabled while a discovery runs; Connect follows CanConnect.
            RefreshCommand = new RelayCommand<object>(_ => RefreshChannels(), _ => !_isRefreshing);
            ConnectCommand = new RelayCommand<object>(_ => Connect(), _ => CanConnect);
            CancelCommand = new RelayCommand<object>(_ => DialogCancelled?.Invoke(this, EventArgs.Empty));

            // Runs after the commands exist because RefreshChannels raises CanExecuteChanged on
            // them.
            RefreshChannels();
        }

        public ConnectionType ConnectionType { get; }

        public string Title { get; }

        public string Subtitle { get; }

        public PcanChannelOption SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                // Only a real change clears the stale error and re-evaluates Connect, since
                // CanConnect depends on the selection.
                if (SetProperty(ref _selectedChannel, value))
                {
                    ErrorMessage = null;
                    OnPropertyChanged(nameof(CanConnect));
                    (ConnectCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                }
            }
        }

        public PcanBaudRateOption SelectedBaud
        {
            get => _selectedBaud;
            set => SetProperty(ref _selectedBaud, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public bool HasChannels => Channels.Count > 0;

        /// <summary>
        /// Needs an available channel with a non-empty DisplayName plus a baud; an unavailable
        /// adapter may be selected but not connected.
        /// </summary>
        public bool CanConnect => SelectedChannel is { IsAvailable: true } && SelectedBaud != null
            && !string.IsNullOrEmpty(SelectedChannel.DisplayName);

        public ICommand RefreshCommand { get; }

        public ICommand ConnectCommand { get; }

        public ICommand CancelCommand { get; }

        public event EventHandler DialogConfirmed;

        public event EventHandler DialogCancelled;

        public void RefreshChannels()
        {
            // The flag is cleared in the finally block, so Refresh becomes usable again even when
            // Discover throws.
            _isRefreshing = true;
            (RefreshCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();

            try
            {
                ErrorMessage = null;
                var discovered = _discovery.Discover();
                // Cleared only after Discover returns, so a failed discovery keeps the previous
                // list and selection.
                Channels.Clear();

                foreach (var channel in discovered)
                {
                    Channels.Add(channel);
                }

                OnPropertyChanged(nameof(HasChannels));

                if (Channels.Count == 0)
                {
                    StatusMessage = "No PCAN adapters detected. Connect hardware and click Refresh.";
                    SelectedChannel = null;
                }
                else
                {
                    StatusMessage = $"{Channels.Count} adapter(s) found.";
                    // Preference order: the saved handle if it is available, else the first
                    // available channel, else the first channel even if busy. With saved handle
                    // 0x51 busy and 0x52 free, 0x52 is chosen.
                    var preferred = Channels.FirstOrDefault(c =>
                        c.Handle == _settings.Channel && c.IsAvailable)
                        ?? Channels.FirstOrDefault(c => c.IsAvailable)
                        ?? Channels[0];
                    SelectedChannel = preferred;
                }
            }
            catch (Exception ex)
            {
                // The selection is left unchanged here; only the messages switch to the error.
                ErrorMessage = "Discovery failed: " + ex.Message;
                StatusMessage = null;
            }
            finally
            {
                _isRefreshing = false;
                (RefreshCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                // Re-evaluated once more because the selection may have been set to null or
                // replaced during the rebuild.
                OnPropertyChanged(nameof(CanConnect));
                (ConnectCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
            }
        }

        private void Connect()
        {
            // Repeats the CanConnect checks so a direct invocation still reports a reason instead
            // of saving an incomplete choice.
            if (SelectedChannel == null || SelectedBaud == null)
            {
                ErrorMessage = "Select a channel and baud rate.";
                return;
            }

            if (!SelectedChannel.IsAvailable)
            {
                ErrorMessage = "Selected channel is not available. Close other applications using it or choose another adapter.";
                return;
            }

            // Settings are changed only after both checks pass, so a refused attempt leaves the
            // saved channel and baud untouched.
            _settings.Channel = SelectedChannel.Handle;
            _settings.BaudRate = SelectedBaud.Code;
            DialogConfirmed?.Invoke(this, EventArgs.Empty);
        }
    }
}

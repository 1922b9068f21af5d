/*
 * Drives a provisioning form in three steps. It first reads the unit's identity through the BMS
 * commands. On submit it asks the server to verify and approve, sends the returned payload to the
 * unit at PackSubIndex, and then asks the server to confirm. The caller sets PackSubIndex and Uuid
 * before InitializeDeviceInfoAsync, whose results fill the identity fields that both server
 * requests carry. IsProcessing, IsSuccess and CanRetry decide which of the three commands are
 * available. A success raises ProvisioningCompleted after a short pause, and Cancel raises
 * ProvisioningCancelled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using BMS.Desktop.Core.Provisioning;
using BMS.Desktop.Core.Provisioning.Models;

namespace BMS.Desktop.UI.ViewModels
{
    public class ProvisioningViewModel : ViewModelBase
    {
        private readonly ProvisioningService _provisioningService;
        private readonly BmsProvisioningCommands _bmsCommands;
        private readonly ILogger<ProvisioningViewModel> _logger;

        // Properties
        private ushort _packSubIndex = 1;
        
        /// <summary>
        /// This setter raises no change notification. Both the device-info read and the payload
        /// send read the value, so it must be set before InitializeDeviceInfoAsync runs, or the
        /// default unit 1 is used.
        /// </summary>
        public ushort PackSubIndex
        {
            get => _packSubIndex;
            set => _packSubIndex = value;
        }

        // UI State
        private bool _isProcessing;
        private string? _errorMessage;
        private string? _statusMessage;
        private bool _isSuccess;
        private bool _canRetry;

        // Form Fields
        private string _company = string.Empty;
        private string _email = string.Empty;
        private string _phone = string.Empty;
        private string _location = "India";
        private string _uuid = string.Empty;
        private string _fwVersion = string.Empty;
        private string _toolVersion = string.Empty;
        private string _installerId = string.Empty;

        // Events
        public event EventHandler? ProvisioningCompleted;
        public event EventHandler? ProvisioningCancelled;

        #region Form Fields

        public string Company
        {
            get => _company;
            set
            {
                // CanSubmit depends on this field, so its notice and the command refresh run only
                // when SetProperty reports a real change. Email and Phone follow the same pattern.
                if (SetProperty(ref _company, value))
                {
                    OnPropertyChanged(nameof(CanSubmit));
                    (SubmitCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (SetProperty(ref _email, value))
                {
                    OnPropertyChanged(nameof(CanSubmit));
                    (SubmitCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string Phone
        {
            get => _phone;
            set
            {
                if (SetProperty(ref _phone, value))
                {
                    OnPropertyChanged(nameof(CanSubmit));
                    (SubmitCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string Location
        {
            get => _location;
            set => SetProperty(ref _location, value);
        }

        /// <summary>
        /// Uuid is not part of CanSubmit, so no command refresh is needed.
        /// InitializeDeviceInfoAsync overwrites it, and both server requests send it.
        /// </summary>
        public string Uuid
        {
            get => _uuid;
            set => SetProperty(ref _uuid, value);
        }

        public string FwVersion
        {
            get => _fwVersion;
            set => SetProperty(ref _fwVersion, value);
        }

        public string ToolVersion
        {
            get => _toolVersion;
            set => SetProperty(ref _toolVersion, value);
        }

        public string InstallerId
        {
            get => _installerId;
            set => SetProperty(ref _installerId, value);
        }

        #endregion

        #region UI State

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                // All three commands depend on IsProcessing, so all three are refreshed here. The
                // IsSuccess and CanRetry setters raise nothing extra, so their effect on the
                // commands appears only when IsProcessing next changes, as it does in the finally
                // block of ExecuteSubmitAsync.
                if (SetProperty(ref _isProcessing, value))
                {
                    OnPropertyChanged(nameof(CanSubmit));
                    OnPropertyChanged(nameof(CanCancel));
                    (SubmitCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                    (CancelCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                    (RetryCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public string? StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set => SetProperty(ref _isSuccess, value);
        }

        public bool CanRetry
        {
            get => _canRetry;
            set => SetProperty(ref _canRetry, value);
        }

        /// <summary>
        /// Submitting needs a non-blank Company, Email and Phone, so a Phone of "   " keeps this
        /// false. Once IsSuccess is true the form can never be submitted again.
        /// </summary>
        public bool CanSubmit =>
            !IsProcessing &&
            !string.IsNullOrWhiteSpace(Company) &&
            !string.IsNullOrWhiteSpace(Email) &&
            !string.IsNullOrWhiteSpace(Phone) &&
            !IsSuccess;

        /// <summary>
        /// Cancel is blocked while a submit is running and after a success.
        /// </summary>
        public bool CanCancel => !IsProcessing && !IsSuccess;

        #endregion

        #region Commands

        public ICommand SubmitCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RetryCommand { get; }

        #endregion

        #region Constructor

        public ProvisioningViewModel(
            ProvisioningService provisioningService,
            BmsProvisioningCommands bmsCommands,
            ILogger<ProvisioningViewModel> logger)
        {
            _provisioningService = provisioningService ?? throw new ArgumentNullException(nameof(provisioningService));
            _bmsCommands = bmsCommands ?? throw new ArgumentNullException(nameof(bmsCommands));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            SubmitCommand = new RelayCommand<object>(_ => ExecuteSubmitAsync(), _ => CanSubmit);
            CancelCommand = new RelayCommand<object>(_ => ExecuteCancel(), _ => CanCancel);
            // Retry needs the form to be idle and a prior failure, because only the failure paths
            // set CanRetry to true.
            RetryCommand = new RelayCommand<object>(_ => ExecuteRetry(), _ => !IsProcessing && CanRetry);

            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            ToolVersion = assemblyVersion != null
                ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}"
                : "1.0.0";
        }

        #endregion

        /// <summary>
        /// Reads the unit once the caller has set PackSubIndex and Uuid. Failures are caught inside
        /// and surface as ErrorMessage with CanRetry set.
        /// </summary>
        public async Task InitializeDeviceInfoAsync()
        {
            try
            {
                StatusMessage = "Loading device information...";
                
                // The Uuid set by the caller (empty when it has none) is passed in. The values
                // that come back replace the form's Uuid, firmware and installer fields.
                var (uuid, fwVersion, installerId) = await _bmsCommands.GetDeviceInfoAsync(_packSubIndex, _uuid);
                
                // These assignments replace the Uuid that the caller passed in. Later requests
                // send the value the unit returned.
                Uuid = uuid;
                FwVersion = fwVersion;
                InstallerId = installerId;
                
                StatusMessage = "Ready to provision device";
                _logger.LogInformation("Device info loaded: UUID={Uuid}, FW={FwVersion}, Installer={InstallerId}", uuid, fwVersion, installerId);
            }
            catch (Exception ex)
            {
                // The fields keep their earlier values. CanRetry enables RetryCommand, but a retry
                // reruns the submit flow and does not repeat this read.
                _logger.LogError(ex, "Failed to load device information");
                ErrorMessage = "Failed to load device information: " + ex.Message;
                CanRetry = true;
            }
        }

        /// <summary>
        /// Callers cannot await this method, so every failure is caught here and becomes
        /// ErrorMessage with CanRetry set.
        /// </summary>
        private async void ExecuteSubmitAsync()
        {
            // Setting IsProcessing first disables all three commands for the whole run, so a
            // second submit cannot start while one is in progress.
            IsProcessing = true;
            ErrorMessage = null;
            StatusMessage = null;
            CanRetry = false;

            try
            {
                _logger.LogInformation("Starting provisioning flow for UUID: {Uuid}", Uuid);
                
                // Step 1: Verify & Approve with server
                StatusMessage = "Verifying device with server...";
                _logger.LogInformation("Step 1: Calling Verify & Approve API");

                var verifyRequest = new ProvisioningVerifyRequest
                {
                    Uuid = Uuid,
                    ClientInfo = new ClientInfo
                    {
                        Company = Company,
                        Email = Email,
                        Phone = Phone,
                        Location = string.Empty
                    },
                    InstallerId = InstallerId,
                    FwVersion = FwVersion,
                    ToolVersion = ToolVersion
                };

                var verifyResponse = await _provisioningService.VerifyAndApproveAsync(verifyRequest);
                
                // Both checks stop the flow before the device is touched. A status other than
                // "APPROVED", or an approval with no payload, throws into the general catch below.
                if (verifyResponse.Status != "APPROVED" || verifyResponse.ProvisioningPayload == null)
                {
                    throw new Exception($"Provisioning not approved: {verifyResponse.Status}");
                }

                _logger.LogInformation("Device approved by server");

                // Step 2: Send provisioning payload to BMS
                StatusMessage = "Updating device...";
                _logger.LogInformation("Step 2: Sending provisioning payload to BMS");

                // The send reports failure as false rather than by throwing, so the result is
                // turned into an exception here and handled by the same failure path.
                var bmsSuccess = await _bmsCommands.SendProvisioningPayloadAsync(verifyResponse.ProvisioningPayload, _packSubIndex);
                
                if (!bmsSuccess)
                {
                    throw new Exception("Failed to update device with provisioning data");
                }

                _logger.LogInformation("BMS updated successfully");

                // Step 3: Complete provisioning
                StatusMessage = "Confirming provisioning with server...";
                _logger.LogInformation("Step 3: Calling Complete Provisioning API");

                var completeRequest = new ProvisioningCompleteRequest
                {
                    Uuid = Uuid,
                    Result = "SUCCESS"
                };

                var completeResponse = await _provisioningService.CompleteProvisioningAsync(completeRequest);
                
                // Step 2 has already written the payload to the unit by this point, so a status
                // other than "PROVISIONED" leaves the device updated while the form still reports
                // failure.
                if (completeResponse.Status != "PROVISIONED")
                {
                    throw new Exception($"Provisioning completion failed: {completeResponse.Status}");
                }

                _logger.LogInformation("Provisioning completed successfully");

                // IsSuccess is set while IsProcessing is still true. When the finally block later
                // resets IsProcessing, it notifies CanSubmit and CanCancel, and both then read
                // false because of IsSuccess.
                IsSuccess = true;
                StatusMessage = "Device provisioned successfully!";
                ErrorMessage = null;

                // The 1.5 second pause keeps the success message visible before listeners react.
                // The commands stay disabled during the pause, and the event is queued on the UI
                // thread.
                await Task.Delay(1500);
                Dispatcher.UIThread.Post(() =>
                {
                    ProvisioningCompleted?.Invoke(this, EventArgs.Empty);
                });
            }
            catch (ProvisioningException ex)
            {
                // The message of a ProvisioningException is shown as is. Any other exception,
                // including the ones thrown in the steps above, gets a prefix, so "Provisioning
                // not approved: PENDING" is shown as "An unexpected error occurred: Provisioning
                // not approved: PENDING".
                _logger.LogWarning(ex, "Provisioning failed with known error");
                ErrorMessage = ex.Message;
                StatusMessage = "Provisioning failed";
                CanRetry = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during provisioning");
                ErrorMessage = "An unexpected error occurred: " + ex.Message;
                StatusMessage = "Provisioning failed";
                CanRetry = true;
            }
            finally
            {
                // This reset runs on every path and re-enables commands through the IsProcessing
                // setter.
                IsProcessing = false;
            }
        }

        private void ExecuteCancel()
        {
            _logger.LogInformation("Provisioning cancelled by user");
            // This only raises the event. CanCancel is false while a submit is running, so the
            // command cannot fire during one.
            ProvisioningCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void ExecuteRetry()
        {
            _logger.LogInformation("Retrying provisioning");
            // The state is cleared and the whole flow runs again from step 1, with a new verify
            // call rather than resuming at the step that failed.
            ErrorMessage = null;
            StatusMessage = null;
            CanRetry = false;
            IsSuccess = false;
            
            ExecuteSubmitAsync();
        }
    }
}

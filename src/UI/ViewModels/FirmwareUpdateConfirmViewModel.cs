using System.Windows.Input;
using BMS.Desktop.Core.OTA.Models;

namespace BMS.Desktop.UI.ViewModels;

/// <summary>
/// ViewModel for the firmware update confirmation dialog.
/// </summary>
public class FirmwareUpdateConfirmViewModel : ViewModelBase
{
    private bool _isVisible;
    private string _currentVersion = "";
    private string _newVersion = "";
    private string _releaseNotes = "";
    private TaskCompletionSource<bool>? _responseTask;

    /// <summary>
    /// Gets or sets whether the dialog is visible.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// Gets or sets the current firmware version.
    /// </summary>
    public string CurrentVersion
    {
        get => _currentVersion;
        set => SetProperty(ref _currentVersion, value);
    }

    /// <summary>
    /// Gets or sets the new firmware version.
    /// </summary>
    public string NewVersion
    {
        get => _newVersion;
        set => SetProperty(ref _newVersion, value);
    }

    /// <summary>
    /// Gets or sets the release notes for the new version.
    /// </summary>
    public string ReleaseNotes
    {
        get => _releaseNotes;
        set
        {
            // HasReleaseNotes depends on this field, so it is raised only when the value actually
            // changed.
            if (SetProperty(ref _releaseNotes, value))
            {
                OnPropertyChanged(nameof(HasReleaseNotes));
            }
        }
    }

    /// <summary>
    /// Gets whether release notes are available.
    /// </summary>
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(_releaseNotes);

    /// <summary>
    /// Gets the command to confirm the update.
    /// </summary>
    public ICommand UpdateCommand { get; }

    /// <summary>
    /// Gets the command to skip the update.
    /// </summary>
    public ICommand SkipCommand { get; }

    /// <summary>
    /// Initializes a new instance of the FirmwareUpdateConfirmViewModel class.
    /// </summary>
    public FirmwareUpdateConfirmViewModel()
    {
        UpdateCommand = new RelayCommand<object>(_ => OnUpdate());
        SkipCommand = new RelayCommand<object>(_ => OnSkip());
    }

    /// <summary>
    /// Shows the dialog and waits for user response.
    /// </summary>
    /// <param name="currentVersion">Current firmware version.</param>
    /// <param name="updateInfo">Update information.</param>
    /// <returns>True if user confirms update, false if skipped.</returns>
    public Task<bool> ShowAndWaitForResponseAsync(string currentVersion, FirmwareMetadataResponse updateInfo)
    {
        // A null version shows as "Unknown" rather than an empty field.
        CurrentVersion = currentVersion ?? "Unknown";
        NewVersion = updateInfo.Version;
        ReleaseNotes = updateInfo.ReleaseNotes ?? "";
        
        // A fresh completion source per call, so each caller awaits only its own answer; a caller
        // still waiting on an earlier call is never completed.
        _responseTask = new TaskCompletionSource<bool>();
        // Visibility is set after the completion source exists, so a button press can always
        // complete the current task.
        IsVisible = true;
        
        return _responseTask.Task;
    }

    private void OnUpdate()
    {
        IsVisible = false;
        // TrySetResult ignores a task that is already completed, so a second press before the dialog
        // hides has no effect.
        _responseTask?.TrySetResult(true);
    }

    private void OnSkip()
    {
        IsVisible = false;
        _responseTask?.TrySetResult(false);
    }
}

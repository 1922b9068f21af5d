/*
 * Shows a list of calculated parameters, each with a previous and a new value, for a given cell
 * count, and lets the user start one write through a delegate supplied by the caller. The write
 * command is disabled while IsWriting is true. The asynchronous handler sets that flag, reports
 * progress and the outcome through StatusMessage, and clears the flag in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BMS.Desktop.UI.ViewModels;

public class CalculatedParameterItem
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PreviousValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
}

public class AutoCalculatedParametersDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Performs the actual write and returns whether it succeeded. A false result is shown to the
    /// user as a failure they can retry, not raised as an exception.
    /// </summary>
    private readonly Func<Task<bool>> _writeParametersFunc;
    private bool _isWriting;
    private string _statusMessage = string.Empty;

    public int BatteryCellNumber { get; }

    public ObservableCollection<CalculatedParameterItem> CalculatedParameters { get; } = new();

    public bool IsWriting
    {
        get => _isWriting;
        set
        {
            // The command is only re-queried when the flag actually changes, so the Write button
            // greys out during a write and comes back afterwards.
            if (SetProperty(ref _isWriting, value))
            {
                (WriteCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public ICommand WriteCommand { get; }

    public AutoCalculatedParametersDialogViewModel(
        int batteryCellNumber,
        IEnumerable<CalculatedParameterItem> calculatedParameters,
        Func<Task<bool>> writeParametersFunc)
    {
        BatteryCellNumber = batteryCellNumber;
        _writeParametersFunc = writeParametersFunc ?? throw new ArgumentNullException(nameof(writeParametersFunc));

        // The items are copied once at construction, so later changes to the source sequence do
        // not appear in the dialog.
        foreach (var param in calculatedParameters)
        {
            CalculatedParameters.Add(param);
        }

        WriteCommand = new RelayCommand<object>(_ => WriteParametersAsync(), _ => !IsWriting);
    }

    /// <summary>
    /// This is async void because the command takes a synchronous action, so any exception from the
    /// delegate must be caught here instead of escaping the handler.
    /// </summary>
    private async void WriteParametersAsync()
    {
        try
        {
            IsWriting = true;
            StatusMessage = "Writing parameters to BMS...";

            var success = await _writeParametersFunc();

            if (success)
            {
                StatusMessage = "Parameters written successfully!";
            }
            else
            {
                StatusMessage = "Write failed. Please try again.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // This runs on success, on failure and on exception, so the command is never left
            // disabled.
            IsWriting = false;
        }
    }
}

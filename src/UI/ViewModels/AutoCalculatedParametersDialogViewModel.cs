/*
 * Backs a dialog that lists calculated parameters, each with its previous and new value, and runs
 * a caller-supplied write when WriteCommand fires. The constructor copies the given items into an
 * observable collection. The write reports progress and its outcome through StatusMessage, and
 * IsWriting disables the command while a write is in flight.
 */
using System.Collections.ObjectModel;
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
            // CanExecute is re-evaluated only when the flag really changes, which greys Write out
            // for the duration of a write and enables it again afterwards.
            if (SetProperty(ref _isWriting, value))
                (WriteCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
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

        // The items are copied once here; later changes to the caller's sequence are not
        // reflected. A null sequence throws on enumeration.
        foreach (var item in calculatedParameters)
            CalculatedParameters.Add(item);

        WriteCommand = new RelayCommand<object>(_ => WriteParametersAsync(), _ => !IsWriting);
    }

    /// <summary>
    /// async void handler, so every exception from the delegate is caught here rather than
    /// escaping. A false result and a thrown exception produce different messages. The finally
    /// block resets IsWriting, so the command is enabled again even after a throw.
    /// </summary>
    private async void WriteParametersAsync()
    {
        try
        {
            IsWriting = true;
            StatusMessage = "Writing parameters to BMS...";

            var success = await _writeParametersFunc().ConfigureAwait(true);

            StatusMessage = success
                ? "Parameters written successfully!"
                : "Write failed. Please try again.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsWriting = false;
        }
    }
}

/*
 * Plain data holders for per-task and per-peripheral counts, plus a view model whose constructor
 * does nothing; the counters are 16-bit unsigned values.
 */
namespace BMS.Desktop.UI.ViewModels;

public class TaskDiagnosticItem
{
    public int TaskNumber { get; set; }
    public ushort Duration { get; set; }
    public ushort ErrorCount { get; set; }
}

public class PeripheralCounter
{
    public int Index { get; set; }
    public ushort FailCount { get; set; }
}

public class CanPeripheralCounter
{
    public int Index { get; set; }
    public ushort QueueFailCount { get; set; }
    public ushort FailCount { get; set; }
}

public class DiagnosticsViewModel : ViewModelBase
{
    public DiagnosticsViewModel()
    {
    }
}

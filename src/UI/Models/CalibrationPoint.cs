using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>
/// One reference current of the current-calibration wizard, the raw reading captured for it and,
/// once a gain and offset are calculated, the corrected reading and its error.
/// </summary>
public class CalibrationPoint : ViewModelBase
{
    private double? _capturedCurrentA;
    private double? _correctedCurrentA;
    private string _status = "Pending";

    public CalibrationPoint(double referenceCurrentA)
    {
        ReferenceCurrentA = referenceCurrentA;
    }

    public double ReferenceCurrentA { get; }

    public double? CapturedCurrentA
    {
        get => _capturedCurrentA;
        set
        {
            if (SetProperty(ref _capturedCurrentA, value))
            {
                OnPropertyChanged(nameof(IsCaptured));
                OnPropertyChanged(nameof(CapturedDisplay));
            }
        }
    }

    public bool IsCaptured => CapturedCurrentA.HasValue;

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>Captured reading after the calculated gain and offset (offset in mA).</summary>
    public double? CorrectedCurrentA
    {
        get => _correctedCurrentA;
        private set
        {
            if (SetProperty(ref _correctedCurrentA, value))
            {
                OnPropertyChanged(nameof(ErrorA));
                OnPropertyChanged(nameof(CorrectedDisplay));
                OnPropertyChanged(nameof(ErrorDisplay));
            }
        }
    }

    public double? ErrorA => CorrectedCurrentA - ReferenceCurrentA;

    public string ReferenceDisplay => $"{ReferenceCurrentA:F2} A";
    public string CapturedDisplay => CapturedCurrentA.HasValue ? $"{CapturedCurrentA.Value:F3} A" : "—";
    public string CorrectedDisplay => CorrectedCurrentA.HasValue ? $"{CorrectedCurrentA.Value:F3} A" : "—";
    public string ErrorDisplay => ErrorA.HasValue ? $"{ErrorA.Value:+0.000;-0.000;0.000} A" : "—";

    /// <summary>The BMS corrects a raw reading as raw_mA × gain − offset.</summary>
    public void ApplyPreview(double gain, double offset)
    {
        if (CapturedCurrentA is double captured)
            CorrectedCurrentA = (captured * 1000.0 * gain - offset) / 1000.0;
    }

    public void ClearPreview() => CorrectedCurrentA = null;
}

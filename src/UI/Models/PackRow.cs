/*
 * Holds one parameter's values for up to sixteen packs as sixteen separate string properties, so a
 * grid with fixed Pack1 to Pack16 columns can bind each cell directly. Each pack property raises
 * change notification on its own, so updating one pack refreshes only that cell. Every value
 * starts as "-" until it is set.
 */
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Models;

/// <summary>One parameter row of the Packs page, with one value column per pack.</summary>
public class PackRow : ViewModelBase
{
    /// <summary>
    /// These two are plain auto-properties without change notification, so set them before the row
    /// is shown.
    /// </summary>
    public string ParameterName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// "-" is the placeholder shown for a pack whose value has not been set.
    /// </summary>
    private string _pack1 = "-";
    public string Pack1 { get => _pack1; set => SetProperty(ref _pack1, value); }
    private string _pack2 = "-";
    public string Pack2 { get => _pack2; set => SetProperty(ref _pack2, value); }
    private string _pack3 = "-";
    public string Pack3 { get => _pack3; set => SetProperty(ref _pack3, value); }
    private string _pack4 = "-";
    public string Pack4 { get => _pack4; set => SetProperty(ref _pack4, value); }
    private string _pack5 = "-";
    public string Pack5 { get => _pack5; set => SetProperty(ref _pack5, value); }
    private string _pack6 = "-";
    public string Pack6 { get => _pack6; set => SetProperty(ref _pack6, value); }
    private string _pack7 = "-";
    public string Pack7 { get => _pack7; set => SetProperty(ref _pack7, value); }
    private string _pack8 = "-";
    public string Pack8 { get => _pack8; set => SetProperty(ref _pack8, value); }
    private string _pack9 = "-";
    public string Pack9 { get => _pack9; set => SetProperty(ref _pack9, value); }
    private string _pack10 = "-";
    public string Pack10 { get => _pack10; set => SetProperty(ref _pack10, value); }
    private string _pack11 = "-";
    public string Pack11 { get => _pack11; set => SetProperty(ref _pack11, value); }
    private string _pack12 = "-";
    public string Pack12 { get => _pack12; set => SetProperty(ref _pack12, value); }
    private string _pack13 = "-";
    public string Pack13 { get => _pack13; set => SetProperty(ref _pack13, value); }
    private string _pack14 = "-";
    public string Pack14 { get => _pack14; set => SetProperty(ref _pack14, value); }
    private string _pack15 = "-";
    public string Pack15 { get => _pack15; set => SetProperty(ref _pack15, value); }
    private string _pack16 = "-";
    public string Pack16 { get => _pack16; set => SetProperty(ref _pack16, value); }
}

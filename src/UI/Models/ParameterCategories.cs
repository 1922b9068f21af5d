using System;

namespace BMS.Desktop.UI.Models;

/// <summary>Display order of the parameter categories that ParametersViewModel assigns.</summary>
public static class ParameterCategories
{
    private static readonly string[] Order =
    {
        "Configuration",
        "Balancing",
        "Voltage Alarms",
        "Hard Clear Limits",
        "Temperature Alarms",
        "Current Alarms",
        "Voltage Difference",
        "Cell Voltage Protection",
        "Pack Voltage Protection",
        "Temperature Protection",
        "Charging Over Current Protection",
        "Discharge Over Current Protection 1",
        "Discharge Over Current Protection 2",
        "Short Circuit Protection",
        "Thermal Management",
        "Power Management",
        "Charge Termination",
        "Control Registers",
        "System"
    };

    /// <summary>Position in the list above; unknown categories go last.</summary>
    public static int GetOrder(string category)
    {
        var index = Array.IndexOf(Order, category);
        return index >= 0 ? index : Order.Length;
    }

    /// <summary>Every category is editable in this version.</summary>
    public static bool IsGroupEnabled(string category) => true;
}

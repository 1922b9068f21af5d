/*
 * Keeps the last COM port and baud rate as in-memory properties defaulting to COM1 and 115200;
 * LoadAsync and SaveAsync each only await a 10 ms delay.
 */
using System.Threading.Tasks;

namespace BMS.Desktop.Infrastructure
{
    public class SettingsStore
    {
        public async Task LoadAsync()
        {
            await Task.Delay(10);
        }

        public async Task SaveAsync()
        {
            await Task.Delay(10);
        }

        // Default properties required by ViewModels
        public string LastComPort { get; set; } = "COM1";
        public int LastBaudRate { get; set; } = 115200;
    }
}

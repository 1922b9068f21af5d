using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BMS.Desktop.Core
{
    /// <summary>
    /// The serial line to the BMS. DataReceived carries raw chunks in any split, one at a time.
    /// </summary>
    public interface ISerialService
    {
        event EventHandler<byte[]> DataReceived;
        event EventHandler<string> ErrorOccurred;
        bool IsConnected { get; }
        Task ConnectAsync(string port, int baud);
        Task DisconnectAsync();
        Task SendDataAsync(byte[] data);
        IEnumerable<string> GetAvailablePorts();
    }
}

/*
 * Manages a single serial connection at a time and pushes received bytes to subscribers through a
 * background read loop. Connecting first tears down any previous connection, opens the port as
 * 8N1, and starts a loop bound to that particular port object. Disconnecting clears the shared
 * fields first, cancels and closes the port to end a pending read, waits for the loop, then
 * disposes. Read failures that happen outside a disconnect are reported through ErrorOccurred as a
 * message string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BMS.Desktop.Core
{
    /// <summary>
    /// ISerialService on System.IO.Ports. One read loop per connection raises DataReceived, so
    /// chunks arrive in order and never concurrently.
    /// </summary>
    public class SerialService : ISerialService
    {
        /// <summary>
        /// These three fields describe one connection; ConnectAsync sets all of them and
        /// DisconnectAsync clears all of them.
        /// </summary>
        private SerialPort? _port;
        private CancellationTokenSource? _readCts;
        private Task? _readLoop;

        public event EventHandler<byte[]>? DataReceived;
        public event EventHandler<string>? ErrorOccurred;

        public bool IsConnected => _port?.IsOpen == true;

        public IEnumerable<string> GetAvailablePorts()
        {
            var ports = SerialPort.GetPortNames().AsEnumerable();
            if (OperatingSystem.IsLinux())
            {
                // On Linux the full /dev paths of USB serial and ACM devices are added; Distinct
                // then removes any path that GetPortNames already listed.
                ports = ports
                    .Concat(Directory.EnumerateFiles("/dev", "ttyUSB*"))
                    .Concat(Directory.EnumerateFiles("/dev", "ttyACM*"));
            }
            return ports.Distinct().OrderBy(p => p).ToList();
        }

        public async Task ConnectAsync(string port, int baud)
        {
            // Stops the old read loop and frees the old port before a port of possibly the same
            // name is opened again.
            await DisconnectAsync();
            var serialPort = new SerialPort(port, baud, Parity.None, 8, StopBits.One);
            // If Open throws, the earlier connection is already gone and _port stays null, so
            // IsConnected reports false.
            serialPort.Open();
            _port = serialPort;
            _readCts = new CancellationTokenSource();
            // The loop is given the local port rather than reading _port, so it keeps working on
            // its own port after DisconnectAsync sets the field to null.
            _readLoop = Task.Run(() => ReadLoopAsync(serialPort, _readCts.Token));
        }

        public async Task DisconnectAsync()
        {
            var port = _port;
            if (port == null)
                return;
            // Cleared first, so IsConnected and SendDataAsync see the disconnect immediately, even
            // while the loop is still being awaited.
            _port = null;
            // Cancelling before Close matters: the exception that Close causes in the pending read
            // then passes the token check and is swallowed instead of being reported.
            _readCts?.Cancel();
            // Closing the port ends a read that is still waiting.
            port.Close();
            // The loop is awaited before Dispose so the port is never disposed while a read is
            // still running on it.
            if (_readLoop != null)
                await _readLoop;
            port.Dispose();
            _readCts?.Dispose();
            _readCts = null;
            _readLoop = null;
        }

        public async Task SendDataAsync(byte[] data)
        {
            var port = _port;
            if (port == null || !port.IsOpen)
                throw new InvalidOperationException("Serial port is not connected");
            await port.BaseStream.WriteAsync(data, 0, data.Length);
            await port.BaseStream.FlushAsync();
        }

        private async Task ReadLoopAsync(SerialPort port, CancellationToken token)
        {
            var buffer = new byte[4096];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read = await port.BaseStream.ReadAsync(buffer, 0, buffer.Length, token);
                    if (read <= 0)
                        continue;
                    // The shared 4096-byte buffer is reused on every read, so each handler gets a
                    // fresh copy of just the bytes read.
                    DataReceived?.Invoke(this, buffer.AsSpan(0, read).ToArray());
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
            catch
            {
                // Read aborted by DisconnectAsync.
            }
        }
    }
}

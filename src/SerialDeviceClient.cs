/*
 * Talks to the device over a serial port. Connect opens the port, SendReceiveAsync writes a
 * request and collects every byte that follows until the line stays silent, and Close releases the
 * port. No framing or checksum is applied; the raw bytes read are returned.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ECRService
{
    internal class SerialDeviceClient : DeviceClient
    {
        private readonly string _portName;
        private readonly int _baudRate;
        private readonly Logger _logger;
        private SerialPort _serial;

        public SerialDeviceClient(string portName, int baudRate, Logger logger = null)
        {
            _portName = portName;
            _baudRate = baudRate;
            _logger = logger;
        }

        public override void Connect()
        {
            _logger?.Debug($"SerialDeviceClient: Opening {_portName}@{_baudRate}...");
            // The 500 ms read timeout sets how often the read loop wakes to check the silence
            // timer and cancellation.
            _serial = new SerialPort(_portName, _baudRate)
            {
                ReadTimeout = 500,
                WriteTimeout = 500
            };
            _serial.Open();
            _logger?.Info($"SerialDeviceClient: Opened {_portName}@{_baudRate}");
        }

        public override void Close()
        {
            try
            {
                _serial?.Close();
                _serial?.Dispose();
            }
            catch { }
            _serial = null;
            _logger?.Info("SerialDeviceClient: Closed.");
        }

        public override Task<byte[]> SendReceiveAsync(byte[] request, int responseTimeoutMs, CancellationToken cancellationToken)
        {
            // This check runs before the task starts, so a closed port throws to the caller
            // directly rather than through the returned task.
            if (_serial == null || !_serial.IsOpen) throw new InvalidOperationException("Serial port not open");

            _logger?.Debug($"SerialDeviceClient: Writing {request.Length} bytes to serial.");

            // Serial port I/O is synchronous; run it on threadpool so callers can await
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                _serial.Write(request, 0, request.Length);

                var result = new System.Collections.Generic.List<byte>();
                var sw = Stopwatch.StartNew();
                // Read bytes into list until inactivity or timeout.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        int b = _serial.ReadByte();
                        if (b >= 0)
                        {
                            result.Add((byte)b);
                            sw.Restart();
                        }
                    }
                    catch (TimeoutException)
                    {
                        // responseTimeoutMs counts silence since the last byte, not total time,
                        // and it is checked only when a 500 ms read times out. With 1200 ms the
                        // loop ends after three idle timeouts, about 1500 ms after the last byte;
                        // with 500 ms or less, the first idle timeout ends it.
                        if (sw.ElapsedMilliseconds >= responseTimeoutMs) break;
                    }
                }

                var buf = result.ToArray();
                _logger?.Debug($"SerialDeviceClient: Read {buf.Length} bytes from serial. Preview: {ToHexPreview(buf, 200)}");
                return buf;
            }, cancellationToken);
        }

        /// <summary>
        /// Formats up to maxBytes bytes as lowercase hex pairs separated by spaces, for example "01
        /// ab", and adds " ..." when the data was longer.
        /// </summary>
        private static string ToHexPreview(byte[] data, int maxBytes)
        {
            if (data == null || data.Length == 0) return "<empty>";
            int len = Math.Min(data.Length, maxBytes);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < len; i++)
            {
                sb.AppendFormat("{0:x2}", data[i]);
                if (i < len - 1) sb.Append(' ');
            }
            if (data.Length > len) sb.Append(" ...");
            return sb.ToString();
        }
    }
}

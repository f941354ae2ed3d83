/*
 * Talks to the device over TCP and reads one framed reply per request. SendReceiveAsync writes the
 * request and skips bytes until a START byte, keeping any ACK bytes seen on the way. It then reads
 * a two-byte little-endian length, that many payload bytes and a one-byte checksum. The returned
 * array holds the ACKs and the frame from START to checksum. All reads share one deadline taken
 * from the response timeout, and timeouts, a closed stream or disposal during I/O come out as
 * DeviceNoAckException. Connect and Close swap the client and stream under one lock.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;

namespace ECRService
{
    internal class TcpDeviceClient : DeviceClient
    {
        private readonly string _host;
        private readonly int _port;
        private readonly Logger _logger;
        private TcpClient _tcp;
        private NetworkStream _stream;
        private const int DefaultPollIntervalMs = 10;
        private const int DefaultInactivityMs = 150;
        private const int MaxFragmentWaitMs = 500;
        private readonly int _pollIntervalMs;
        private readonly int _inactivityMs;
        private readonly int _ackTimeoutMs;
        private readonly object _sync = new object();

        public TcpDeviceClient(string host, int port, Logger logger = null, int inactivityMs = DefaultInactivityMs, int pollIntervalMs = DefaultPollIntervalMs, int ackTimeoutMs = 10000)
        {
            _host = host;
            _port = port;
            _logger = logger;
            // Settings are clamped: poll interval at least 1 ms, inactivity at least 10 ms, ACK
            // timeout at least 100 ms.
            _pollIntervalMs = Math.Max(1, pollIntervalMs);
            _inactivityMs = Math.Max(DefaultPollIntervalMs, inactivityMs);
            _ackTimeoutMs = Math.Max(100, ackTimeoutMs);
        }

        public override void Connect()
        {
            lock (_sync)
            {
                _logger?.Debug($"TcpDeviceClient: Connecting to {_host}:{_port}...");
                // Any previous connection is closed first, so a repeated Connect acts as a
                // reconnect; its stream is dropped, so a failed Connect leaves none behind.
                try { _stream?.Close(); _tcp?.Close(); } catch { }
                _stream = null;
                _tcp = new TcpClient();
                _tcp.Connect(_host, _port);
                _stream = _tcp.GetStream();
                // Socket-level read/write timeouts (useful for synchronous ops). Async reads will be cancelled cooperatively.
                _stream.ReadTimeout = MaxFragmentWaitMs;
                _stream.WriteTimeout = MaxFragmentWaitMs;
                _logger?.Info($"TcpDeviceClient: Connected to {_host}:{_port}.");
            }
        }

        public override void Close()
        {
            lock (_sync)
            {
                try
                {
                    _stream?.Close();
                    _tcp?.Close();
                }
                catch { }
                // Nulling the fields makes later SendReceiveAsync calls fail at once with
                // InvalidOperationException until Connect runs again.
                _stream = null;
                _tcp = null;
                _logger?.Info("TcpDeviceClient: Closed.");
            }
        }

        public override Task<byte[]> SendReceiveAsync(byte[] request, int responseTimeoutMs, CancellationToken cancellationToken)
        {
            NetworkStream localStream;
            // The stream is captured under the lock, so a concurrent Close or Connect cannot swap
            // it mid-request; if it gets closed, the I/O fails with ObjectDisposedException or
            // IOException, which are translated at the end.
            lock (_sync)
            {
                // A missing stream throws to the caller synchronously; every later failure comes
                // through the returned task.
                if (_stream == null) throw new InvalidOperationException("TCP device stream not connected");
                localStream = _stream;
            }

            _logger?.Debug($"TcpDeviceClient: Sending {request.Length} bytes to device.");

            return Task.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Write request
                    await localStream.WriteAsync(request, 0, request.Length, cancellationToken).ConfigureAwait(false);
                    await localStream.FlushAsync(cancellationToken).ConfigureAwait(false);

                    var result = new List<byte>();

                    // Initialize a deadline for the overall wait (protects against hangs)
                    var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(100, responseTimeoutMs));

                    // helper: ReadAsync with deadline and non-blocking wait using Task.WhenAny(readTask, Delay)
                    async Task<int> ReadWithDeadlineAsync(byte[] buf, int off, int cnt)
                    {
                        int readTotal = 0;
                        while (readTotal < cnt)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The remaining time comes from the single deadline set before the
                            // helpers, which is never extended. The ACK scan and the length,
                            // payload and checksum reads together must therefore finish within
                            // max(100, responseTimeoutMs), so a 50 ms timeout becomes 100 ms.
                            int remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                            // Running out of time returns the partial count rather than throwing,
                            // leaving callers to compare it with what they asked for.
                            if (remainingMs <= 0) return readTotal;

                            var readTask = localStream.ReadAsync(buf, off + readTotal, cnt - readTotal, cancellationToken);
                            var waitTask = Task.Delay(remainingMs, cancellationToken);
                            // Racing the read against a delay enforces the deadline even when the
                            // read itself would keep waiting.
                            var winner = await Task.WhenAny(readTask, waitTask).ConfigureAwait(false);

                            if (ReferenceEquals(winner, readTask))
                            {
                                int r = await readTask.ConfigureAwait(false);
                                // A zero-byte read means the device closed the connection; this
                                // IOException becomes DeviceNoAckException in the outer catch.
                                if (r == 0) throw new IOException("Stream closed by remote");
                                readTotal += r;
                            }
                            else
                            {
                                return readTotal;
                            }
                        }
                        return readTotal;
                    }

                    // Fallback single-byte read helper with deadline (first byte scanning)
                    async Task<int> ReadNextByteAsync(byte[] buf)
                    {
                        // Both wrappers forward to ReadWithDeadlineAsync, so the ACK scan and the
                        // frame reads all draw on the same deadline.
                        return await ReadWithDeadlineAsync(buf, 0, 1).ConfigureAwait(false);
                    }

                    var one = new byte[1];
                    var startFound = false;
                 
                    // Every 0x06 before START is added to the result, so a reply can begin with
                    // one or more ACK bytes. Other bytes are dropped, and running out of time
                    // here, even after an ACK, throws.
                    while (!startFound)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int read = 0;
                        try
                        {
                            // Use ReadNextByteAsync which itself respects deadline
                            read = await ReadNextByteAsync(one).ConfigureAwait(false);
                        }
                        catch (ObjectDisposedException)
                        {
                            _logger?.Info("TcpDeviceClient: Stream disposed while waiting for response.");
                            throw new DeviceNoAckException("Stream disposed while waiting for response.");
                        }

                        if (read == 0)
                        {
                            _logger?.Info("TcpDeviceClient: No data received from device within response timeout.");
                            throw new DeviceNoAckException("No data from device within response timeout.");
                        }

                        var b0 = one[0];
                        if (b0 == 0x06) // ACK
                        {
                            result.Add(0x06);
                            _logger?.Debug("TcpDeviceClient: ACK(0x06) received from device.");
                            continue;
                        }
                        if (b0 == 0x01) // START (0x01)
                        {
                            startFound = true;
                            result.Add(0x01);
                            break;
                        }

                        _logger?.Trace($"TcpDeviceClient: Ignoring leading byte 0x{b0:X2} while searching for START/ACK.");
                    }

                    // extra local helper: guarantees reading up to 'cnt' bytes from localStream with overall deadline
                    async Task<int> ReadFullOrTimeoutAsync(byte[] buf, int off, int cnt)
                    {
                        return await ReadWithDeadlineAsync(buf, off, cnt).ConfigureAwait(false);
                    }

                    // Read 2 byte length reliably (with timeout)
                    var lenBuf = new byte[2];
                    int got = await ReadFullOrTimeoutAsync(lenBuf, 0, 2).ConfigureAwait(false);
                    // Length, payload and checksum each need their full byte count before the
                    // deadline, or the exchange fails with DeviceNoAckException.
                    if (got < 2)
                    {
                        _logger?.Info("TcpDeviceClient: Failed to read length bytes from device within timeout.");
                        throw new DeviceNoAckException("Incomplete length bytes from device within response timeout.");
                    }
                    result.Add(lenBuf[0]);
                    result.Add(lenBuf[1]);
                    // Low byte first: length bytes 0x05 0x00 give a 5-byte payload, and 0x00 0x01
                    // give 256.
                    int payloadLen = lenBuf[0] | (lenBuf[1] << 8);
                    if (payloadLen < 0)
                    {
                        _logger?.Info($"TcpDeviceClient: Invalid payload length {payloadLen}.");
                        return result.ToArray();
                    }

                    // Read payload reliably (with timeout)
                    var payload = new byte[payloadLen];
                    // A zero length skips the payload read and goes straight to the checksum byte,
                    // whose expected value is then 0x00.
                    if (payloadLen > 0)
                    {
                        int read = await ReadFullOrTimeoutAsync(payload, 0, payloadLen).ConfigureAwait(false);
                        if (read < payloadLen)
                        {
                            _logger?.Info($"TcpDeviceClient: Incomplete payload read ({read}/{payloadLen}) from device within timeout.");
                            throw new DeviceNoAckException("Incomplete payload from device within response timeout.");
                        }
                        result.AddRange(payload);
                    }

                    // Read CRC reliably (with timeout)
                    var crcBuf = new byte[1];
                    int gotCrc = await ReadFullOrTimeoutAsync(crcBuf, 0, 1).ConfigureAwait(false);
                    if (gotCrc < 1)
                    {
                        _logger?.Info("TcpDeviceClient: CRC byte not received (timeout/closed).");
                        throw new DeviceNoAckException("CRC byte not received within response timeout.");
                    }
                    result.Add(crcBuf[0]);

                    // Validate CRC: sum over length bytes + payload (checksum = low byte ^ high byte of the sum)
                    int checksum = 0;
                    checksum += lenBuf[0];
                    checksum += lenBuf[1];
                    for (int i = 0; i < payloadLen; i++) checksum += payload[i];
                    // Example: length 0x02 0x00 and payload 0xFF 0xF3 sum to 500 (0x1F4), so the
                    // expected byte is 0xF4 ^ 0x01 = 0xF5. The START byte is not included, and
                    // bits above the second byte of the sum are ignored.
                    byte expected = (byte)((checksum & 0xFF) ^ ((checksum >> 8) & 0xFF));

                    if (crcBuf[0] != expected)
                    {
                        _logger?.Info($"TcpDeviceClient: CRC mismatch. Received=0x{crcBuf[0]:X2} Expected=0x{expected:X2}");
                        // Continue and return data (protocol semantics decided at higher layers)
                    }
                    else
                    {
                        _logger?.Debug("TcpDeviceClient: CRC validated.");
                    }

                    return result.ToArray();
                }
                catch (ObjectDisposedException)
                {
                    // A stream closed by a concurrent Close lands here and is reported as
                    // DeviceNoAckException, without the original exception attached.
                    _logger?.Info("TcpDeviceClient: ObjectDisposedException caught, translating to DeviceNoAckException.");
                    throw new DeviceNoAckException("Device stream disposed during I/O.");
                }
                catch (IOException ex)
                {
                    _logger?.Info($"TcpDeviceClient: IOException during SendReceiveAsync: {ex.Message}");
                    // The IOException is kept as the inner exception, and this includes the
                    // remote-close case raised by the read helper.
                    throw new DeviceNoAckException("IO error during device I/O.", ex);
                }
            }, cancellationToken);
        }
    }
}

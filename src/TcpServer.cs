using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ECRService
{
    internal class TcpServer
    {
        private readonly int _port;
        private readonly DeviceManager _deviceManager;
        private readonly int _deviceTimeoutMs;
        private readonly Logger _logger;
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private readonly bool _useLengthPrefix;
        private readonly int _rawClientReceiveTimeoutMs;
        private readonly bool _earlyAckForwarding;
        private readonly int _earlyAckDelayMs;
        private const int WriteChunkSize = 8192;

        // useLengthPrefix selects the framing (default true). rawClientReceiveTimeoutMs is used only when useLengthPrefix==false.
        public TcpServer(int port, DeviceManager deviceManager, int deviceTimeoutMs, Logger logger = null, bool useLengthPrefix = true, int rawClientReceiveTimeoutMs = 100, bool earlyAckForwarding = false, int earlyAckDelayMs = 5)
        {
            _port = port;
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            _deviceTimeoutMs = deviceTimeoutMs;
            _logger = logger;
            _useLengthPrefix = useLengthPrefix;
            _rawClientReceiveTimeoutMs = rawClientReceiveTimeoutMs > 0 ? rawClientReceiveTimeoutMs : 100;
            _earlyAckForwarding = earlyAckForwarding;
            _earlyAckDelayMs = Math.Max(0, earlyAckDelayMs);
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
            }
            catch
            {
                // Ignore teardown issues.
            }

            _cts = null;
            _listener = null;
        }

        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    try
                    {
                        var ep = client.Client.RemoteEndPoint;
                        _logger?.Info($"TcpServer: Client connected from {ep}");
                    }
                    catch { }
                    _ = Task.Run(() => HandleClientAsync(client, cancellationToken));
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.Error("TcpServer: AcceptLoop exception", ex);
                    client?.Close();
                }
            }
        }

        // Loops handling multiple messages until client disconnects.
        private async Task HandleClientAsync(TcpClient tcp, CancellationToken serverCancellation)
        {
            using (tcp)
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(serverCancellation))
            {
                var cancellationToken = cancellationTokenSource.Token;
                var stream = tcp.GetStream();
                string clientEp = "unknown";
                try
                {
                    try { clientEp = tcp.Client.RemoteEndPoint.ToString(); } catch { }
                    _logger?.Info($"TcpServer: Handling client {clientEp} (framing={(_useLengthPrefix ? "length" : "raw")})");

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        byte[] requestData = null;

                        if (_useLengthPrefix)
                        {
                            // Read length-prefixed request; EOF => client closed; zero-length => invalid/no data -> close
                            var lenBuf = new byte[4];
                            var read = await ReadExactAsync(stream, lenBuf, 0, 4, cancellationToken).ConfigureAwait(false);
                            if (read == 0)
                                break; // client disconnected

                            int reqLen = (lenBuf[0] << 24) | (lenBuf[1] << 16) | (lenBuf[2] << 8) | lenBuf[3];
                            if (reqLen <= 0)
                            {
                                _logger?.Debug($"TcpServer: Received malformed length {reqLen} from {clientEp}");
                                break;
                            }

                            requestData = await ReadPayloadAsync(stream, reqLen, cancellationToken).ConfigureAwait(false);
                            if (requestData == null)
                                break; // client closed after sending length
                        }
                        else
                        {
                            // Raw mode: wait until data available or client disconnected; do not return empty payloads.
                            requestData = await ReadRawMessageAsync(stream, _rawClientReceiveTimeoutMs, cancellationToken).ConfigureAwait(false);
                            if (requestData == null)
                                break; // client closed

                            if (requestData.Length == 0)
                            {
                                // DataAvailable stays false after the client closes; a readable socket with nothing to read has been closed.
                                if (tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Available == 0)
                                    break; // client closed
                                _logger?.Trace($"TcpServer: No data yet from {clientEp} (raw mode) — keeping connection open.");
                                // short idle to avoid busy loop
                                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                        }

                        // Log the client->server bytes (hex) as received.
                        _logger?.Debug($"[Client -> Server] {clientEp} len={requestData.Length} data={ToHex(requestData)}");

                        byte[] respData;
                        try
                        {
                            respData = await _deviceManager.SendRequestAsync(requestData, _deviceTimeoutMs, cancellationToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger?.Error($"TcpServer: Error while sending to device for client {clientEp}", ex);
                            break;
                        }

                        if (respData == null)
                            respData = new byte[0];

                        // Log the server->client bytes (hex) before sending back.
                        _logger?.Debug($"[Server -> Client] {clientEp} len={respData.Length} data={ToHex(respData)}");

                        _logger?.Info($"TcpServer: Sending response ({respData.Length} bytes) to {clientEp}");

                        if (_useLengthPrefix)
                        {
                            var respLen = respData.Length;
                            var lenOut = new byte[4];
                            lenOut[0] = (byte)((respLen >> 24) & 0xFF);
                            lenOut[1] = (byte)((respLen >> 16) & 0xFF);
                            lenOut[2] = (byte)((respLen >> 8) & 0xFF);
                            lenOut[3] = (byte)(respLen & 0xFF);

                            // Write length prefix + entire payload, then flush.
                            await stream.WriteAsync(lenOut, 0, 4, cancellationToken).ConfigureAwait(false);
                            if (respLen > 0)
                                await stream.WriteAsync(respData, 0, respLen, cancellationToken).ConfigureAwait(false);
                            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            // Raw mode: optional early-ACK forwarding, then forward the whole payload.
                            if (_earlyAckForwarding && respData.Length > 0 && respData[0] == 0x06)
                            {
                                // Send a single 0x06 back to the client immediately so the client can tx without waiting
                                // for the device's own final ACK. We still forward the rest of the payload afterwards.
                                await stream.WriteAsync(respData, 0, 1, cancellationToken).ConfigureAwait(false);
                                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                                _logger?.Debug($"TcpServer: Forwarded ACK(0x06) immediately to {clientEp} (early-ack enabled).");

                                // Optional delay after early ACK (0 = none)
                                if (_earlyAckDelayMs > 0)
                                {
                                    try
                                    {
                                        await Task.Delay(_earlyAckDelayMs, cancellationToken).ConfigureAwait(false);
                                    }
                                    catch (OperationCanceledException) { /* ignore */ }
                                }

                                if (respData.Length > 1)
                                {
                                    for (int off = 1; off < respData.Length; off += WriteChunkSize)
                                    {
                                        int chunk = Math.Min(WriteChunkSize, respData.Length - off);
                                        await stream.WriteAsync(respData, off, chunk, cancellationToken).ConfigureAwait(false);
                                    }
                                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                for (int off = 0; off < respData.Length; off += WriteChunkSize)
                                {
                                    int chunk = Math.Min(WriteChunkSize, respData.Length - off);
                                    await stream.WriteAsync(respData, off, chunk, cancellationToken).ConfigureAwait(false);
                                }
                                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                            }
                        }
                        // After a successful request/response cycle continue listening
                    }
                }
                catch (System.IO.IOException)
                {
                    _logger?.Info($"TcpServer: Client {clientEp} disconnected (IO).");
                }
                catch (OperationCanceledException)
                {
                    _logger?.Info($"TcpServer: Client {clientEp} handler canceled.");
                }
                catch (Exception ex)
                {
                    _logger?.Error($"TcpServer: Client {clientEp} handler exception.", ex);
                }
                finally
                {
                    _logger?.Info($"TcpServer: Client {clientEp} disconnected.");
                }
            }
        }

        // Reads exactly 'length' bytes, growing the buffer only as data actually arrives. Returns null on EOF.
        private static async Task<byte[]> ReadPayloadAsync(NetworkStream stream, int length, CancellationToken token)
        {
            var buffer = new byte[Math.Min(length, WriteChunkSize)];
            using (var ms = new System.IO.MemoryStream())
            {
                var remaining = length;
                while (remaining > 0)
                {
                    var r = await stream.ReadAsync(buffer, 0, Math.Min(buffer.Length, remaining), token).ConfigureAwait(false);
                    if (r == 0) return null; // EOF
                    ms.Write(buffer, 0, r);
                    remaining -= r;
                }
                return ms.ToArray();
            }
        }

        private static async Task<int> ReadExactAsync(NetworkStream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            var readTotal = 0;
            while (readTotal < count)
            {
                var r = await stream.ReadAsync(buffer, offset + readTotal, count - readTotal, token).ConfigureAwait(false);
                if (r == 0) return 0; // EOF
                readTotal += r;
            }
            return readTotal;
        }

        // ReadRawMessageAsync: robust for very fast clients that send raw control bytes.
        // Waits up to a short initial timeout for any byte(s), then aggregates as long as bytes keep arriving
        // (resetting the inactivity timer). Returns null on EOF. Returns an empty array if no bytes arrived within
        // the initial wait so the caller can keep the connection open and retry.
        private async Task<byte[]> ReadRawMessageAsync(NetworkStream stream, int inactivityTimeoutMs, CancellationToken token)
        {
            var received = new List<byte>();
            var buffer = new byte[1024];

            var watch = Stopwatch.StartNew();

            bool started = false;
            var initialDeadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(inactivityTimeoutMs); // short initial window
            var overallDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(30); // safety cap to avoid runaway reads

            while (!token.IsCancellationRequested)
            {
                if (stream.DataAvailable)
                {
                    var r = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (r == 0) return null; // remote closed
                    for (int i = 0; i < r; i++) received.Add(buffer[i]);
                    started = true;
                    watch.Restart(); // reset inactivity timer on incoming data
                    // loop immediately to pick up more bytes without delay
                    continue;
                }
                else
                {
                    if (!started)
                    {
                        // No data yet: start small wait until initialDeadline expires
                        if (DateTime.UtcNow < initialDeadline)
                        {
                            await Task.Delay(5, token).ConfigureAwait(false);
                            continue;
                        }
                        // No data within initial window — do not treat this as end-of-message here.
                        // Return an empty payload so the caller can observe a live client with no bytes yet.
                        // Callers there will continue to poll the connection (explicit raw-mode handling).
                        _logger?.Trace("TcpServer: ReadRawMessageAsync initial wait expired - returning empty payload (no bytes received).");
                        return new byte[0];
                    }
                    else
                    {
                        // We've started receiving bytes; wait for inactivity window to expire => complete
                        if (watch.ElapsedMilliseconds >= inactivityTimeoutMs)
                            break;
                        await Task.Delay(5, token).ConfigureAwait(false);
                        if (DateTime.UtcNow > overallDeadline)
                            break;
                        continue;
                    }
                }
            }

            return received.ToArray();
        }

        private static string ToHexPreview(byte[] data, int maxBytes)
        {
            if (data == null || data.Length == 0) return "<empty>";
            var len = Math.Min(data.Length, maxBytes);
            var sb = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                sb.AppendFormat("{0:X2}", data[i]);
                if (i < len - 1) sb.Append(' ');
            }
            if (data.Length > len) sb.Append(" ...");
            return sb.ToString();
        }

        private static string ToHex(byte[] data)
        {
            if (data == null || data.Length == 0) return "<empty>";
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.AppendFormat("{0:X2}", data[i]);
                if (i < data.Length - 1) sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}

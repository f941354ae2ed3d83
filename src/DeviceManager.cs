/*
 * Keeps one device link alive and passes requests through it one at a time, turning most failures
 * into a single refusal byte 0x15. Start launches a background connect loop that retries until
 * Connect succeeds. That success completes a shared task that waiting requests watch, and it
 * starts a keep-alive loop. A failed keep-alive or request calls MarkConnectionLost, which clears
 * the connected flag, replaces that shared task and restarts the connect loop. Keep-alives and
 * requests share a one-slot semaphore, so only one exchange is ever on the wire. Each request
 * spends a single deadline across three steps: waiting for the connection, waiting for the
 * semaphore and doing the device I/O.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ECRService
{
    /// <summary>
    /// Wraps one DeviceClient. Call Start before sending, and call Stop or Dispose to end the
    /// background loops.
    /// </summary>
    internal class DeviceManager : IDisposable
    {
        private readonly DeviceClient _client;
        private readonly Logger? _logger;
        private readonly int _reconnectIntervalMs;
        /// <summary>
        /// Cancels the current connect loop. It is replaced every time a new loop starts.
        /// </summary>
        private CancellationTokenSource? _connectCts;
        private Task? _connectTask;
        /// <summary>
        /// Volatile because the connect loop, the keep-alive loop and request callers read and
        /// write it from different threads.
        /// </summary>
        private volatile bool _connected;
        /// <summary>
        /// Held during every device exchange, both keep-alives and requests, so their bytes never
        /// interleave on the link.
        /// </summary>
        private readonly SemaphoreSlim _singleAccess = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completed by the connect loop on success. It is swapped for a fresh instance on each
        /// loss, so later requests wait for the next successful connect rather than seeing the old
        /// result.
        /// </summary>
        private TaskCompletionSource<bool> _connectedTcs = new TaskCompletionSource<bool>();
        private bool _disposed;

        // Keepalive settings
        private readonly int _keepAliveIntervalMs;
        private readonly int _keepAliveTimeoutMs;
        private readonly byte[] _keepAliveRequest;
        private CancellationTokenSource? _keepAliveCts;
        private Task? _keepAliveTask;

        /// <summary>
        /// A keep-alive interval of 0 or less disables keep-alives. The keep-alive timeout is
        /// raised to at least 100 ms, and a null or empty keep-alive request falls back to the
        /// single byte 0x05.
        /// </summary>
        public DeviceManager(DeviceClient client, Logger? logger = null, int reconnectIntervalMs = 5000, int keepAliveIntervalMs = 0, int keepAliveTimeoutMs = 1000, byte[]? keepAliveRequest = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger;
            _reconnectIntervalMs = reconnectIntervalMs;
            _keepAliveIntervalMs = keepAliveIntervalMs;
            _keepAliveTimeoutMs = Math.Max(100, keepAliveTimeoutMs);
            _keepAliveRequest = (keepAliveRequest != null && keepAliveRequest.Length > 0) ? keepAliveRequest : new byte[] { 0x05 };
        }

        public void Start()
        {
            _logger?.Debug("DeviceManager: Starting connect loop...");
            StartReconnectLoop();
        }

        /// <summary>
        /// Cancels the connect loop and waits up to 1 s for it, then stops keep-alives and closes
        /// the client. Errors from each step are swallowed so the remaining steps still run.
        /// </summary>
        public void Stop()
        {
            _logger?.Debug("DeviceManager: Stopping and closing device connection...");
            try { _connectCts?.Cancel(); _connectTask?.Wait(1000); } catch { }
            // Stop keepalive loop
            try { StopKeepAliveLoop(); } catch { }
            try { _client?.Close(); } catch (Exception ex) { _logger?.Error("DeviceManager: Error while closing device client.", ex); }
            _connected = false;
            // Cancels the current connection signal, so any request waiting on it stops waiting.
            _connectedTcs.TrySetCanceled();
            _logger?.Info("DeviceManager: Stopped.");
        }

        /// <summary>
        /// Does nothing while a loop is still running and not cancelled, so repeated loss reports
        /// never start two connect loops.
        /// </summary>
        private void StartReconnectLoop()
        {
            lock (this)
            {
                if (_connectCts != null && !_connectCts.IsCancellationRequested && _connectTask != null && !_connectTask.IsCompleted) return;
                _connectCts = new CancellationTokenSource();
                _connectTask = Task.Run(() => ConnectLoopAsync(_connectCts.Token));
            }
        }

        /// <summary>
        /// Retries Connect every _reconnectIntervalMs until it succeeds or the token is cancelled.
        /// The loop exits after the first success; a later loss starts a new loop.
        /// </summary>
        private async Task ConnectLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    _logger?.Debug("DeviceManager: Attempting to connect to device...");
                    _client.Connect();
                    _connected = true;
                    _logger?.Info("DeviceManager: Connected to device.");
                    _connectedTcs.TrySetResult(true);
                    // start keepalive monitor
                    StartKeepAliveLoop();
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.Error("DeviceManager: Connect attempt failed.", ex);
                    // With an interval of 0 or less, a single failed attempt ends the loop.
                    // Nothing reconnects until a later MarkConnectionLost starts a new loop.
                    if (_reconnectIntervalMs <= 0)
                    {
                        _logger?.Info("DeviceManager: Reconnect disabled by configuration (Reconnect=0). Will not retry.");
                        break;
                    }

                    try
                    {
                        await Task.Delay(_reconnectIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Returns at once when already disconnected, so several failures during one outage
        /// schedule only one reconnect.
        /// </summary>
        private void MarkConnectionLost()
        {
            // Tested and cleared under the lock, so two concurrent failures replace the signal once.
            lock (this)
            {
                if (!_connected) return;
                _connected = false;
            }
            _logger?.Info("DeviceManager: Connection lost. Scheduling reconnect...");
            // stop current keepalive loop; new loop will be started when connect succeeds
            try { StopKeepAliveLoop(); } catch { }
            // The fresh signal is created before the loop restarts, so the loop's TrySetResult
            // completes this new instance and not the old one.
            _connectedTcs = new TaskCompletionSource<bool>();
            StartReconnectLoop();
        }

        /// <summary>
        /// Called only after a successful connect. The guard under the lock prevents a second
        /// keep-alive loop.
        /// </summary>
        private void StartKeepAliveLoop()
        {
            if (_keepAliveIntervalMs <= 0) return;
            lock (this)
            {
                if (_keepAliveCts != null && !_keepAliveCts.IsCancellationRequested && _keepAliveTask != null && !_keepAliveTask.IsCompleted) return;
                _keepAliveCts = new CancellationTokenSource();
                _keepAliveTask = Task.Run(() => KeepAliveLoopAsync(_keepAliveCts.Token));
            }
        }

        /// <summary>
        /// Waits up to 500 ms for the loop to end, then always clears both fields so
        /// StartKeepAliveLoop can create a new loop.
        /// </summary>
        private void StopKeepAliveLoop()
        {
            try
            {
                _keepAliveCts?.Cancel();
                _keepAliveTask?.Wait(500);
            }
            catch { }
            finally
            {
                _keepAliveCts = null;
                _keepAliveTask = null;
            }
        }

        /// <summary>
        /// Sleeps first, so the first keep-alive goes out one full interval after connecting. The
        /// loop ends as soon as the connection flag clears.
        /// </summary>
        private async Task KeepAliveLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _connected)
            {
                try { await Task.Delay(_keepAliveIntervalMs, token).ConfigureAwait(false); } catch (TaskCanceledException) { break; }
                if (token.IsCancellationRequested || !_connected) break;

                try
                {
                    // Waits behind any request in progress, so a keep-alive never interrupts a
                    // request exchange.
                    await _singleAccess.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        _logger?.Debug("DeviceManager: Sending keepalive to device.");
                        // The reply's content is not checked. Only an exception counts as a
                        // failure, while a null or empty reply is just logged.
                        var resp = await _client.SendReceiveAsync(_keepAliveRequest, _keepAliveTimeoutMs, token).ConfigureAwait(false);
                        _logger?.Debug($"DeviceManager: Keepalive response length={resp?.Length ?? 0}");
                    }
                    finally
                    {
                        _singleAccess.Release();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any error other than cancellation closes the client and hands over to
                    // MarkConnectionLost, which starts reconnecting.
                    _logger?.Error("DeviceManager: Keepalive failed, marking connection lost.", ex);
                    try { _client?.Close(); } catch { }
                    MarkConnectionLost();
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the device reply, or the single byte 0x15 on timeout, missing reply, no ACK or
        /// command mismatch. Each of those cases closes the client and schedules a reconnect, except
        /// a timeout before the send lock is held, which leaves the link to the lock's holder.
        /// Caller cancellation during I/O and other I/O errors are rethrown instead.
        /// </summary>
        public async Task<byte[]> SendRequestAsync(byte[] request, int responseTimeoutMs, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            _logger?.Debug($"DeviceManager: Waiting to send request of {request.Length} bytes to device...");

            // Diagnostic: log current connection state
            _logger?.Trace($"DeviceManager: current connected flag = {_connected}. Will wait up to {responseTimeoutMs}ms for connection/send.");

            // Compute deadline for this request
            var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(100, responseTimeoutMs));

            // Wait for connection up to deadline
            Task<bool> connectedTask = _connected ? Task.FromResult(true) : _connectedTcs.Task;
            var waitConnTimeoutMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            // This delay is bound to the caller's token, so cancelling during this wait makes the
            // delay task finish first. That case is handled as a timeout and returns 0x15 instead
            // of throwing.
            var connTimeoutTask = Task.Delay(Math.Max(1, waitConnTimeoutMs), cancellationToken);
            if (!_connected)
            {
                _logger?.Debug("DeviceManager: Device not connected - waiting for reconnect to complete before sending request.");
            }
            else
            {
                _logger?.Debug("DeviceManager: Device already marked connected - will attempt to acquire send lock.");
            }

            // Whichever task finishes first decides the outcome. A connection signal cancelled by
            // Stop is answered like a timeout.
            var connTaskFinished = await Task.WhenAny(connectedTask, connTimeoutTask).ConfigureAwait(false);
            if (connTaskFinished != connectedTask || connectedTask.IsCanceled)
            {
                _logger?.Info("DeviceManager: Timeout waiting for device connection before send. Returning NAK and scheduling reconnect.");
                try { _client.Close(); } catch { }
                MarkConnectionLost();
                return new byte[] { 0x15 };
            }

            // Now wait to acquire the single-access lock, but only until the deadline
            var waitLockTimeoutMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (waitLockTimeoutMs <= 0)
            {
                // The link may be serving another exchange, so it is left open.
                _logger?.Info("DeviceManager: No time left to acquire send lock after waiting for connection. Returning NAK.");
                return new byte[] { 0x15 };
            }

            // The semaphore wait itself is not cancellable, so it is raced against a delay that
            // is.
            var waitLockTask = _singleAccess.WaitAsync();
            var lockTimeoutTask = Task.Delay(waitLockTimeoutMs, cancellationToken);
            var lockFinished = await Task.WhenAny(waitLockTask, lockTimeoutTask).ConfigureAwait(false);
            if (lockFinished != waitLockTask)
            {
                // The pending wait may still acquire the lock later; give it back when it does
                _ = waitLockTask.ContinueWith(t => { try { _singleAccess.Release(); } catch { } }, TaskContinuationOptions.OnlyOnRanToCompletion);
                // The lock holder's exchange is still on the link, so it is left open.
                _logger?.Info("DeviceManager: Timeout waiting to acquire device send lock. Returning NAK.");
                return new byte[] { 0x15 };
            }

            // The semaphore is held from here on, so the finally block releases it on every path
            // out, including the early 0x15 returns and rethrows.
            try
            {
                _logger?.Info("[Server -> Device] To device: " + ToHex(request));
                _logger?.Debug($"DeviceManager: Sending request ({request.Length} bytes) to device.");

                // Perform device send/receive but bounded by remaining time until deadline
                var remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                {
                    _logger?.Info("DeviceManager: No time left to perform device I/O. Returning NAK and scheduling reconnect.");
                    try { _client.Close(); } catch { }
                    MarkConnectionLost();
                    return new byte[] { 0x15 };
                }

                try
                {
                    var result = await _client.SendReceiveAsync(request, remainingMs, cancellationToken).ConfigureAwait(false);
                    // A null or empty result means the client timed out. It is treated like a dead
                    // link.
                    if (result == null || result.Length == 0)
                    {
                        _logger?.Info("DeviceManager: No response received from device within response timeout. Returning NAK to client and scheduling reconnect.");
                        try { _client.Close(); } catch { }
                        MarkConnectionLost();
                        return new byte[] { 0x15 };
                    }

                    // Validate command byte: a command request starts with 0x01 and carries <cmd> at index 3
                    try
                    {
                        // Only requests starting with 0x01 and at least 4 bytes long are checked.
                        // Any other request passes its reply through unchecked.
                        if (request.Length >= 4 && request[0] == 0x01)
                        {
                            int reqCmd = request[3] & 0xFF;
                            // Device may prefix responses with an ACK (0x06). If the first byte is ACK,
                            // the command will be at index 4. Otherwise it's at index 3.
                            int cmdIndex = (result.Length > 0 && result[0] == 0x06) ? 4 : 3;
                            // Example: a 4-byte reply starting with 0x06 has no byte at index 4,
                            // so it is refused.
                            if (result.Length <= cmdIndex)
                            {
                                _logger?.Info($"DeviceManager: Response too short to validate command (len={result.Length}). Closing device and returning NAK.");
                                try { _client.Close(); } catch { }
                                MarkConnectionLost();
                                return new byte[] { 0x15 };
                            }

                            int respCmd = result[cmdIndex] & 0xFF;
                            if (respCmd != reqCmd)
                            {
                                _logger?.Info($"DeviceManager: Response command mismatch. Expected 0x{reqCmd:X2}, received 0x{respCmd:X2}. Closing device and returning NAK.");
                                try { _client.Close(); } catch { }
                                MarkConnectionLost();
                                return new byte[] { 0x15 };
                            }
                        }
                    }
                    catch (Exception validateEx)
                    {
                        _logger?.Error("DeviceManager: Error while validating response command, closing device.", validateEx);
                        try { _client.Close(); } catch { }
                        MarkConnectionLost();
                        return new byte[] { 0x15 };
                    }

                    _logger?.Info("[Device -> Server] From device: " + ToHex(result));
                    _logger?.Debug($"DeviceManager: Received response ({result.Length} bytes) from device.");
                    return result;
                }
                catch (DeviceNoAckException)
                {
                    _logger?.Info("DeviceManager: Device did not ACK within ack timeout. Returning NAK to client and scheduling reconnect.");
                    try { _client.Close(); } catch { }
                    MarkConnectionLost();
                    return new byte[] { 0x15 };
                }
                catch (OperationCanceledException)
                {
                    // Propagate cancellations so the caller can handle CancellationToken as expected
                    throw;
                }
                catch (Exception sendEx)
                {
                    // Other device/client errors - log and rethrow
                    _logger?.Error("DeviceManager: Error during SendReceiveAsync, marking connection lost.", sendEx);
                    try { _client?.Close(); } catch { }
                    MarkConnectionLost();
                    throw;
                }
            }
            finally
            {
                try { _singleAccess.Release(); } catch { }
                _logger?.Debug("DeviceManager: Released single-access semaphore.");
            }
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. Unlike Stop, it does not wait for the
        /// connect loop and does not signal waiting requests.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _connectCts?.Cancel(); } catch { }
            try { StopKeepAliveLoop(); } catch { }
            _singleAccess?.Dispose();
            try { _client?.Close(); } catch { }
        }

        /// <summary>
        /// Formats bytes as lowercase hex pairs separated by spaces, for example {0x01, 0xAB} gives
        /// "01 ab". Null and empty arrays both log as "&lt;empty&gt;".
        /// </summary>
        private static string ToHex(byte[]? data)
        {
            if (data == null || data.Length == 0) return "<empty>";
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.AppendFormat("{0:x2}", data[i]);
                if (i < data.Length - 1) sb.Append(' ');
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Lets a DeviceClient signal that the device sent no acknowledgement. SendRequestAsync catches
    /// it and replies 0x15 instead of failing.
    /// </summary>
    [Serializable]
    internal class DeviceNoAckException : Exception
    {
        public DeviceNoAckException() { }
        public DeviceNoAckException(string message) : base(message) { }
        public DeviceNoAckException(string message, Exception innerException) : base(message, innerException) { }
        protected DeviceNoAckException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}

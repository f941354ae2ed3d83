/*
 * Defines the transport contract the device manager is given: connect, close, and one awaited
 * request-reply exchange with a timeout and cancellation. The base class takes Name from the
 * runtime type name, and its Dispose simply calls Close.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ECRService
{
    // Abstract interface for device transport - centralizes buffering & serialization
    interface IDeviceClient : IDisposable
    {
        string Name { get; } // for logging
        void Connect();
        void Close();
        Task<byte[]> SendReceiveAsync(byte[] request, int responseTimeoutMs, CancellationToken cancellationToken);
    }

    // Minimal async device client base class. Implementations live in separate files (Tcp, Serial).
    /// <summary>
    /// DeviceManager relies on this contract. Connect throws when it fails, SendReceiveAsync may
    /// return null or an empty array when nothing arrives, and it may throw DeviceNoAckException.
    /// </summary>
    internal abstract class DeviceClient : IDeviceClient
    {
        public string Name => GetType().Name;
        public abstract void Connect();
        public abstract void Close();
        public abstract Task<byte[]> SendReceiveAsync(byte[] request, int responseTimeoutMs, CancellationToken cancellationToken);
        /// <summary>
        /// Disposing a client therefore closes its connection.
        /// </summary>
        public virtual void Dispose() => Close();
    }
}

/*
 * Plays the device in the tests: a TCP listener on the loopback that reads request frames (0x01,
 * 2-byte little-endian length, payload, checksum) and answers each as Reply decides, by default
 * with 0x06 and a frame that carries the request's payload back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ECRService.Tests
{
    internal sealed class FakeDevice : IDisposable
    {
        private readonly TcpListener _listener;

        // Given a request's payload, returns the bytes to answer; null drops the link instead.
        public Func<byte[], byte[]> Reply = Answer;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public FakeDevice(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public static byte[] Frame(params byte[] payload)
        {
            int sum = (payload.Length & 0xFF) + (payload.Length >> 8) + payload.Sum(b => b);
            return new byte[] { 0x01, (byte)payload.Length, (byte)(payload.Length >> 8) }
                .Concat(payload)
                .Concat(new[] { (byte)((sum & 0xFF) ^ ((sum >> 8) & 0xFF)) })
                .ToArray();
        }

        public static byte[] Answer(byte[] payload) => new byte[] { 0x06 }.Concat(Frame(payload)).ToArray();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    while (true)
                    {
                        var head = ReadExact(stream, 3);
                        var payload = ReadExact(stream, head[1] | (head[2] << 8));
                        ReadExact(stream, 1);
                        var reply = Reply(payload);
                        if (reply == null) return;
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException) { } // the service closed the link
            }
        }

        public static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, r; got < count; got += r)
            {
                r = stream.Read(buffer, got, count - got);
                if (r == 0) throw new IOException("closed");
            }
            return buffer;
        }

        public void Dispose() => _listener.Stop();
    }
}

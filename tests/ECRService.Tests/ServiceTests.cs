/*
 * Runs EcrService as Program and mono-service do, with a config.xml written beside the test
 * assembly (or the copied exe), against the FakeDevice. The tests of this class run one at a time,
 * since they share that config.xml and its logs folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ECRService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Payload is the message carried to the device, Request is that payload wrapped by
        /// FakeDevice.Frame as it goes over the device link, and Reply is what FakeDevice.Answer
        /// says the device sends back, so every test compares the service's output with Reply.
        /// </summary>
        private static readonly byte[] Payload = { 0x31, 0x41, 0x42 };
        private static readonly byte[] Request = FakeDevice.Frame(Payload);
        private static readonly byte[] Reply = FakeDevice.Answer(Payload);

        /// <summary>
        /// The file name takes the local date at the moment of the call, so the tests and the
        /// service agree on one log file per day, and counts read from it include lines from
        /// earlier runs that day.
        /// </summary>
        internal static string LogPath(string dir) => Path.Combine(dir, "logs", $"ecrservice-{DateTime.Now:yyyyMMdd}.log");

        // Shares the file with the service's logger, which may be writing to it.
        private static string ReadLog(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static void WriteConfig(string dir, int port, string settings)
        {
            // Each call overwrites config.xml; settings is pasted raw after ListeningPort inside
            // Config, so callers must pass well-formed XML elements.
            File.WriteAllText(Path.Combine(dir, "config.xml"),
                $"<Config><FormatVersion>2.0</FormatVersion><ListeningPort>{port}</ListeningPort>{settings}</Config>");
        }

        private static EcrService Start(int port, string settings)
        {
            // The config must exist before the service is built and started, because the service
            // reads it from this directory at startup; the tests connect as soon as Start returns.
            WriteConfig(AppDomain.CurrentDomain.BaseDirectory, port, settings);
            var service = new EcrService();
            service.StartAsConsole(new string[0]);
            return service;
        }

        /// <summary>
        /// Builds the single Network connection with Id 1 whose Path is host:port of the fake
        /// device.
        /// </summary>
        private static string TcpConnection(int devicePort) =>
            $"<Connections><Connection Id=\"1\" Type=\"Network\" Path=\"127.0.0.1:{devicePort}\" /></Connections>";

        private static byte[] SendLengthFramed(NetworkStream stream, byte[] request)
        {
            // BitConverter gives host byte order, and reversing it on a little-endian host gives a
            // big-endian prefix, so a length of 3 goes out as 00 00 00 03.
            var length = BitConverter.GetBytes(request.Length).Reverse().ToArray();
            stream.Write(length.Concat(request).ToArray(), 0, 4 + request.Length);
            var replyLength = FakeDevice.ReadExact(stream, 4);
            // The reply length is read back big-endian as well: a prefix of 00 00 01 02 gives 1 <<
            // 8 | 2 = 258 bytes to read.
            return FakeDevice.ReadExact(stream, (replyLength[0] << 24) | (replyLength[1] << 16) | (replyLength[2] << 8) | replyLength[3]);
        }

        /// <summary>
        /// Opens a fresh connection for one exchange and closes it when the reply has been read.
        /// </summary>
        private static byte[] SendLengthFramed(int port, byte[] request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
                return SendLengthFramed(client.GetStream(), request);
        }

        [Fact]
        public void ConsoleRunForwardsLengthFramedRequestsUntilStopped()
        {
            using (var device = new FakeDevice())
            {
                var port = FakeDevice.FreePort();
                var service = Start(port, TcpConnection(device.Port));
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var stream = client.GetStream();
                        Assert.Equal(Reply, SendLengthFramed(stream, Request));
                        // The second exchange on the same stream shows that the connection stays
                        // open between requests.
                        Assert.Equal(FakeDevice.Answer(new byte[] { 0x32 }), SendLengthFramed(stream, FakeDevice.Frame(0x32)));

                        // A length of 0 closes the connection.
                        stream.Write(new byte[4], 0, 4);
                        // The timeout makes Read throw rather than block if the service never
                        // closes; a Read of 0 bytes means the service ended the stream.
                        stream.ReadTimeout = 5000;
                        Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                    }
                }
                finally
                {
                    service.StopAsConsole();
                }
                // Once StopAsConsole has returned, the listening port must refuse connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
        }

        [Fact]
        public void RawFramingSendsTheLeadingAckAtOnceOnlyWithEarlyAckForwarding()
        {
            using (var device = new FakeDevice())
            {
                var log = LogPath(AppDomain.CurrentDomain.BaseDirectory);
                // The log is shared by every run of the day, so the test counts matching lines
                // before each pass and compares only the increase.
                int ForwardedAcks() => File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("Forwarded ACK(0x06) immediately")) : 0;

                // The first pass turns EarlyAckForwarding on and the second leaves the element
                // out.
                foreach (var earlyAck in new[] { "<EarlyAckForwarding>true</EarlyAckForwarding>", "" })
                {
                    var before = ForwardedAcks();
                    var port = FakeDevice.FreePort();
                    // With eot client framing the request is written as bare bytes with no length
                    // prefix, and the reply is read by its known length.
                    var service = Start(port, "<ClientFraming>eot</ClientFraming>" + earlyAck + TcpConnection(device.Port));
                    try
                    {
                        string disconnected;
                        using (var client = new TcpClient("127.0.0.1", port))
                        {
                            // The endpoint text is taken while the client is still open, because
                            // the service logs its disconnect under that same endpoint.
                            disconnected = $"Client {client.Client.LocalEndPoint} disconnected.";
                            var stream = client.GetStream();
                            stream.Write(Request, 0, Request.Length);
                            Assert.Equal(Reply, FakeDevice.ReadExact(stream, Reply.Length));
                        }
                        // The handler must let the closed client go while the service still runs.
                        for (int i = 0; i < 30 && !ReadLog(log).Contains(disconnected); i++) Thread.Sleep(100);
                        // After polling up to 30 times 100 ms, the disconnect line must be in the
                        // log even though the service has not been stopped yet.
                        Assert.Contains(disconnected, ReadLog(log));
                    }
                    finally
                    {
                        service.StopAsConsole();
                    }
                    // Only the pass with EarlyAckForwarding on may add exactly one forwarded-ACK
                    // line; the other pass must add none.
                    Assert.Equal(earlyAck == "" ? before : before + 1, ForwardedAcks());
                }
            }
        }

        [Fact]
        public void SerialConnectionTalksToTheDeviceThroughAPseudoTerminal()
        {
            using (var device = new FakeDevice())
            {
                // A fresh name per run keeps the link from clashing with one left behind by an
                // earlier run.
                var tty = Path.Combine(Path.GetTempPath(), "ttyECR-" + Guid.NewGuid().ToString("N"));
                // socat creates a raw pseudo terminal, links it at tty and relays it to the fake
                // device's TCP port, so the service's serial connection ends up talking to
                // FakeDevice.
                var socat = Process.Start("socat", $"pty,raw,echo=0,link={tty} tcp:127.0.0.1:{device.Port}");
                try
                {
                    // Waits up to 50 times 100 ms for socat to create the link before the service
                    // tries to open it.
                    for (int i = 0; i < 50 && !File.Exists(tty); i++) Thread.Sleep(100);
                    var port = FakeDevice.FreePort();
                    var service = Start(port, $"<DeviceResponseTimeoutMs>600</DeviceResponseTimeoutMs><Connections><Connection Id=\"1\" Type=\"Serial\" Path=\"{tty}:9600\" /></Connections>");
                    try
                    {
                        Assert.Equal(Reply, SendLengthFramed(port, Request));
                    }
                    finally
                    {
                        service.StopAsConsole();
                    }
                }
                finally
                {
                    // Killing socat removes the pseudo terminal and closes its link to the device.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void InvalidNetworkPathFallsBackToTheSingleDeviceSettings()
        {
            using (var device = new FakeDevice())
            {
                var port = FakeDevice.FreePort();
                // The connection Path has no port, so the exchange can only succeed if the service
                // uses the DeviceInterface, DeviceIp and DevicePort settings instead.
                var service = Start(port, $"<DeviceInterface>ETH</DeviceInterface><DeviceIp>127.0.0.1</DeviceIp><DevicePort>{device.Port}</DevicePort>"
                    + "<Connections><Connection Id=\"1\" Type=\"Network\" Path=\"no-port\" /></Connections>");
                try
                {
                    Assert.Equal(Reply, SendLengthFramed(port, Request));
                }
                finally
                {
                    service.StopAsConsole();
                }
            }
        }

        [Fact]
        public void MonoServiceHostsTheServiceAndSigtermStopsIt()
        {
            using (var device = new FakeDevice())
            {
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ecr-" + Guid.NewGuid().ToString("N"))).FullName;
                // The assembly holding EcrService is copied under the name mono-service is given,
                // so the service reads its config and writes its logs in dir.
                File.Copy(typeof(EcrService).Assembly.Location, Path.Combine(dir, "ECRService.exe"));
                var port = FakeDevice.FreePort();
                WriteConfig(dir, port, TcpConnection(device.Port));
                var log = LogPath(dir);
                var lockFile = Path.Combine(dir, "ecr.lock");

                // The launched process is waited for, but the service runs on after it, and its
                // pid is read from the lock file.
                Process.Start("mono-service", $"-l:{lockFile} -d:{dir} {Path.Combine(dir, "ECRService.exe")}").WaitForExit();
                string pid = null;
                // Polls up to 10 seconds for the lock file to hold a non-blank pid.
                for (int i = 0; i < 100 && string.IsNullOrWhiteSpace(pid); i++)
                {
                    Thread.Sleep(100);
                    pid = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : null;
                }
                try
                {
                    byte[] reply = null;
                    // Retries up to 50 times, 100 ms apart, because connections are refused until
                    // the hosted service is listening.
                    for (int i = 0; i < 50 && reply == null; i++)
                    {
                        try { reply = SendLengthFramed(port, Request); }
                        catch (SocketException) { Thread.Sleep(100); }
                    }
                    Assert.Equal(Reply, reply);
                }
                finally
                {
                    // kill with no signal option sends SIGTERM, which is the stop path this test
                    // checks.
                    Process.Start("kill", pid).WaitForExit();
                }
                // Polls up to 10 seconds for the service to log its stop after the signal.
                for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("Service stopped."); i++) Thread.Sleep(100);
                Assert.Contains("Service stopped.", File.ReadAllText(log));
            }
        }
    }
}

/*
 * Checks how Config.Load reads the XML settings file: the ordered connection list with
 * per-connection overrides, the single-device settings that build one connection, ServerPort as a
 * fallback for ListeningPort, defaults for missing settings, and refusal of a missing file or
 * another format version. Each test gets its settings through the Load helper.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ECRService.Tests
{
    public class ConfigTests
    {
        private static Config Load(string settings)
        {
            // GetTempFileName makes a new file on every call, so tests never read each other's
            // settings.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<Config>" + settings + "</Config>");
            return Config.Load(path);
        }

        [Fact]
        public void ConnectionsAreReadInOrderWithTheGlobalReconnectIntervalAsDefault()
        {
            // Connection 3 sets its own interval of 250, while connection 4 leaves out both Type
            // and interval.
            var config = Load("<FormatVersion>2.0</FormatVersion><DeviceReconnectIntervalMs>700</DeviceReconnectIntervalMs><Connections>"
                + "<Connection Id=\"3\" Type=\"Serial\" Path=\"COM4:19200\" ReleasePort=\"true\" DeviceReconnectIntervalMs=\"250\" />"
                + "<Connection Id=\"4\" Path=\"ecr-printer:9100\" /></Connections>");

            Assert.Equal(2, config.Connections.Count);
            var first = config.Connections[0];
            Assert.Equal((3, "Serial", "COM4:19200", true, 250), (first.Id, first.Type, first.Path, first.ReleasePort, first.DeviceReconnectIntervalMs));
            var second = config.Connections[1];
            // Connection 4 is expected to get Type "Network" and the global 700 ms interval.
            Assert.Equal((4, "Network", false, 700), (second.Id, second.Type, second.ReleasePort, second.DeviceReconnectIntervalMs));
        }

        /// <summary>
        /// Without a Connections element, the ETH settings join host and port, and the COM settings
        /// join port name and baud rate, into the connection's Path.
        /// </summary>
        [Theory]
        [InlineData("<DeviceInterface>ETH</DeviceInterface><DeviceIp>ecr-device</DeviceIp><DevicePort>4000</DevicePort>", "Network", "ecr-device:4000")]
        [InlineData("<DeviceInterface>COM</DeviceInterface><SerialPortName>COM3</SerialPortName><SerialBaudRate>115200</SerialBaudRate>", "Serial", "COM3:115200")]
        public void SingleDeviceSettingsMakeTheOnlyConnection(string settings, string type, string path)
        {
            var connection = Load(settings).Connections.Single();
            Assert.Equal((type, path), (connection.Type, connection.Path));
        }

        [Fact]
        public void ServerPortStandsInForListeningPort()
        {
            Assert.Equal(2500, Load("<ServerPort>2500</ServerPort>").ListeningPort);
            // When both settings are present, ListeningPort wins over ServerPort.
            Assert.Equal(2600, Load("<ListeningPort>2600</ListeningPort><ServerPort>2500</ServerPort>").ListeningPort);
        }

        [Fact]
        public void MissingSettingsTakeTheirDefaults()
        {
            // An empty Config element with no FormatVersion is still accepted.
            var config = Load("");
            Assert.Equal((2000, 2000, 5000, "length", 100, "DEBUG", 30, false),
                (config.ListeningPort, config.DeviceResponseTimeoutMs, config.DeviceReconnectIntervalMs, config.ClientFraming,
                 config.RawClientReceiveTimeoutMs, config.LogLevel, config.DaysToKeepLogs, config.EarlyAckForwarding));
            Assert.Equal("COM1:9600", config.Connections.Single().Path);
        }

        [Fact]
        public void MissingFileAndOtherFormatVersionsAreRefused()
        {
            // A new GUID file name makes sure the file does not exist.
            Assert.Throws<FileNotFoundException>(() => Config.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
            // 3.0 is refused, while 2.0 loads in the first test.
            Assert.Throws<NotSupportedException>(() => Load("<FormatVersion>3.0</FormatVersion>"));
        }
    }
}

/*
 * Reads the service settings from an XML file whose settings are direct child elements of the
 * root, filling each missing setting with a built-in default. Load checks the optional format
 * version, then builds the list of device connections from a Connections element. If that element
 * yields no entries, it builds one connection from the single-device interface, port and address
 * settings. The resulting Config is read-only to callers, and each Connection carries its own
 * reconnect interval, which defaults to the global one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ECRService
{
    /// <summary>
    /// Instances are created only through Load, since every property has a private setter.
    /// </summary>
    internal class Config
    {
        public string DeviceInterface { get; private set; }
        public string SerialPortName { get; private set; }
        public int SerialBaudRate { get; private set; }
        public string DeviceIp { get; private set; }
        public int DevicePort { get; private set; }
        public int ListeningPort { get; private set; }
        // Backwards-compatible alias expected by some modules
        [Obsolete("Use ListeningPort")]
        public int ServerPort => ListeningPort;
        public int DeviceResponseTimeoutMs { get; private set; }
        public int DeviceReconnectIntervalMs { get; private set; }
        // Client framing: "length" (use leading 2-byte length) or "eot" (client sends raw messages ending with 0x04)
        public string ClientFraming { get; private set; }
        // Timeout for reading raw-terminated client messages when framing is 'eot'
        public int RawClientReceiveTimeoutMs { get; private set; }
        public string LogLevel { get; private set; }
        public string FormatVersion { get; private set; }
        /// <summary>
        /// Never empty after Load, because a single fallback connection is added when the file
        /// lists none.
        /// </summary>
        public IReadOnlyList<Connection> Connections { get; private set; }

        // How many days to keep log files (files older than this will be deleted). Default = 30
        public int DaysToKeepLogs { get; private set; }

        // If true, send an early ACK byte (0x06) to the TCP client after sending a length-framed request
        // to the upstream device, while continuing to wait for the real device response.
        public bool EarlyAckForwarding { get; private set; }

        /// <summary>
        /// Throws FileNotFoundException when the file is absent. An element that is present but
        /// malformed makes the explicit XElement conversion throw FormatException instead of
        /// falling back to the default. A FormatVersion other than "2.0" throws
        /// NotSupportedException.
        /// </summary>
        public static Config Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Configuration file not found", path);
            }

            // Every setting is read with Element on the root, so only direct children count and
            // element names must match exactly, including case.
            var doc = XElement.Load(path);

            // Each nullable cast gives null when the element is absent, so the ?? default applies
            // only to missing elements, never to empty or invalid ones.
            var cfg = new Config
            {
                DeviceInterface = (string)doc.Element("DeviceInterface") ?? "COM",
                SerialPortName = (string)doc.Element("SerialPortName") ?? "COM1",
                SerialBaudRate = (int?)doc.Element("SerialBaudRate") ?? 9600,
                DeviceIp = (string)doc.Element("DeviceIp") ?? "127.0.0.1",
                DevicePort = (int?)doc.Element("DevicePort") ?? 9001,
                DeviceResponseTimeoutMs = (int?)doc.Element("DeviceResponseTimeoutMs") ?? 2000,
                DeviceReconnectIntervalMs = (int?)doc.Element("DeviceReconnectIntervalMs") ?? 5000,
                ClientFraming = (string)doc.Element("ClientFraming") ?? "length",
                RawClientReceiveTimeoutMs = (int?)doc.Element("RawClientReceiveTimeoutMs") ?? 100,
                LogLevel = (string)doc.Element("LogLevel") ?? "DEBUG",
                FormatVersion = (string)doc.Element("FormatVersion"),
                DaysToKeepLogs = (int?)doc.Element("DaysToKeepLogs") ?? 30,
                EarlyAckForwarding = (bool?)doc.Element("EarlyAckForwarding") ?? false
            };

            // If FormatVersion is specified, require exactly '2.0'. If null, allow for backwards compatibility.
            if (cfg.FormatVersion != null)
            {
                // The comparison is exact and ordinal, so "2" or "2.00" is rejected as well.
                if (cfg.FormatVersion != "2.0")
                {
                    throw new NotSupportedException($"Unsupported config format version: '{cfg.FormatVersion}'. Expected: '2.0'.");
                }
            }

            // Prefer ListeningPort element but keep backwards compatibility with ServerPort
            cfg.ListeningPort = (int?)doc.Element("ListeningPort") ?? (int?)doc.Element("ServerPort") ?? 2000;

            // Parse Connections element (format v2.0)
            var connsElem = doc.Element("Connections");
            // Each Connection child becomes one entry in document order, and duplicate Id values
            // are kept as they are.
            var parsed = new List<Connection>();
            if (connsElem != null)
            {
                foreach (var c in connsElem.Elements("Connection"))
                {
                    var idStr = (string)c.Attribute("Id");
                    var idVal = 0;
                    // An Id that is missing or not an integer leaves idVal at 0, because TryParse
                    // writes 0 to its out argument on failure.
                    int.TryParse(idStr, out idVal);
                    var type = (string)c.Attribute("Type") ?? "Network";
                    var connPath = (string)c.Attribute("Path") ?? string.Empty;
                    var rel = (string)c.Attribute("ReleasePort");
                    var relBool = false;
                    // Only a value that TryParse accepts as a boolean, such as "true" or "False",
                    // turns ReleasePort on. Anything else leaves it false.
                    if (!string.IsNullOrEmpty(rel)) bool.TryParse(rel, out relBool);
                    var devRecStr = (string)c.Attribute("DeviceReconnectIntervalMs");
                    var devRecVal = cfg.DeviceReconnectIntervalMs;
                    // An absent or empty attribute keeps the global interval, but a non-numeric
                    // value becomes 0, because TryParse zeroes devRecVal when it fails.
                    if (!string.IsNullOrEmpty(devRecStr)) int.TryParse(devRecStr, out devRecVal);
                    parsed.Add(new Connection { Id = idVal, Type = type, Path = connPath, ReleasePort = relBool, DeviceReconnectIntervalMs = devRecVal });
                }
            }

            if (!parsed.Any())
            {
                // fallback to legacy interface/COM or IP/port using per-item reconnect default
                if (cfg.DeviceInterface?.Equals("ETH", StringComparison.OrdinalIgnoreCase) == true)
                {
                    parsed.Add(new Connection { Id = 0, Type = "Network", Path = string.Format("{0}:{1}", cfg.DeviceIp, cfg.DevicePort), ReleasePort = false, DeviceReconnectIntervalMs = cfg.DeviceReconnectIntervalMs });
                }
                else
                {
                    parsed.Add(new Connection { Id = 0, Type = "Serial", Path = string.Format("{0}:{1}", cfg.SerialPortName, cfg.SerialBaudRate), ReleasePort = false, DeviceReconnectIntervalMs = cfg.DeviceReconnectIntervalMs });
                }
            }

            // AsReadOnly wraps the list, so callers cannot add or remove connections.
            cfg.Connections = parsed.AsReadOnly();
            return cfg;
        }
    }

    /// <summary>
    /// Describes one device link as parsed by Config.Load. Type defaults to "Network" and Path
    /// holds the address with the port or baud rate after a colon.
    /// </summary>
    internal class Connection
    {
        public int Id { get; set; }
        public string Type { get; set; } = "Network";
        // For Network: "host:port". For Serial: "COMx:baud" etc
        public string Path { get; set; } = string.Empty;
        public bool ReleasePort { get; set; }
        // Per-device reconnect interval in milliseconds
        public int DeviceReconnectIntervalMs { get; set; } = 5000;
    }
}

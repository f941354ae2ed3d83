/*
 * Runs the service lifecycle. On start it creates the logger and logs version details, then loads
 * config.xml from beside the executable. It builds a device client from the first configured
 * connection or from the legacy settings, and starts a device manager and a TCP server that uses
 * it. On stop it shuts down the server before the device manager. The logger exists before any
 * other step, so config failures are also recorded, and the loaded config then resets its level
 * and retention. Console mode reuses the same start and stop code through two public wrappers.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Reflection;

namespace ECRService
{
    public partial class EcrService : ServiceBase
    {
        private DeviceManager _deviceManager;
        private TcpServer _tcpServer;
        private Config _config;
        private Logger _logger;

        public EcrService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // start Logger and set service-directory logs
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The logger starts at DEBUG before the config is read, so startup and config-load
            // messages are written in full; SetLevel later lowers or raises it.
            _logger = new Logger(baseDir, "DEBUG");
            _logger.Info("OnStart called.");

            // Log the service executable version (AssemblyVersion / FileVersion / ProductVersion)
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var asmName = asm.GetName();
                string asmVer = asmName?.Version?.ToString() ?? "<unknown>";

                string location = "<unknown>";
                string fileVer = "<none>";
                string prodVer = "<none>";
                // This inner try keeps a failure to read file version info from hiding the
                // assembly version, which is still logged with placeholders.
                try
                {
                    location = asm.Location;
                    var fvi = FileVersionInfo.GetVersionInfo(location);
                    fileVer = string.IsNullOrEmpty(fvi.FileVersion) ? "<none>" : fvi.FileVersion;
                    prodVer = string.IsNullOrEmpty(fvi.ProductVersion) ? "<none>" : fvi.ProductVersion;
                }
                catch (Exception exVer)
                {
                    _logger.Debug($"Unable to read file version info: {exVer.Message}");
                }

                _logger.Info($"Service version: AssemblyVersion={asmVer}, FileVersion={fileVer}, ProductVersion={prodVer}, Location={location}");
            }
            catch (Exception exV)
            {
                _logger.Error("Failed to read service executable version", exV);
            }

            try
            {
                var configPath = Path.Combine(baseDir, "config.xml");
                _logger.Debug($"Loading config from '{configPath}'");
                _config = Config.Load(configPath);
                _logger.SetLevel(_config.LogLevel);
                // Setting retention also zips earlier days' log files and prunes old archives, so
                // this happens at each start.
                _logger.SetRetentionDays(_config.DaysToKeepLogs);
                _logger.Info($"Config loaded. FormatVersion={_config.FormatVersion ?? "<none>"}, ListeningPort={_config.ListeningPort}, ClientFraming={_config.ClientFraming}, LogLevel={_config.LogLevel}");

                // Choose DeviceClient from connections (first entry supported for now)
                var conn = _config.Connections?.FirstOrDefault();
                DeviceClient deviceClient = null;
                int deviceReconnectIntervalMs = _config.DeviceReconnectIntervalMs;

                if (conn != null)
                {
                    _logger.Debug($"Selected connection Id={conn.Id}, Type={conn.Type}, Path='{conn.Path}', ReleasePort={conn.ReleasePort}, DeviceReconnectIntervalMs={conn.DeviceReconnectIntervalMs}");
                    // A per-connection interval wins only when it is positive; zero or a negative
                    // value keeps the global DeviceReconnectIntervalMs.
                    deviceReconnectIntervalMs = conn.DeviceReconnectIntervalMs > 0 ? conn.DeviceReconnectIntervalMs : deviceReconnectIntervalMs;

                    // A missing Type is treated as a network connection, and matching ignores
                    // case, so "TCP" and "Network" pick the same branch.
                    var t = (conn.Type ?? "Network").ToLowerInvariant();
                    if (t == "network" || t == "tcp")
                    {
                        if (TryParseHostPort(conn.Path, out var host, out var port))
                        {
                            _logger.Info($"Using TCP device from connection Id={conn.Id} at {host}:{port}");
                            deviceClient = new TcpDeviceClient(host, port, _logger, inactivityMs: 150, pollIntervalMs: 10, ackTimeoutMs: 10000);
                        }
                        else
                        {
                            // deviceClient stays null here, which sends control to the legacy
                            // selection below.
                            _logger.Error($"Invalid network Path '{conn.Path}' for connection Id={conn.Id}. Falling back to legacy TCP settings.");
                        }
                    }
                    else if (t == "serial" || t == "com")
                    {
                        string portName = conn.Path;
                        int baud = 9600;
                        if (!string.IsNullOrEmpty(conn.Path))
                        {
                            // Path is split at the first colon only: "COM3:115200" gives port COM3
                            // at 115200, while "COM3" keeps the default 9600.
                            var parts = conn.Path.Split(new[] { ':' }, 2);
                            portName = parts[0];
                            if (parts.Length > 1 && int.TryParse(parts[1], out var parsedBaud)) baud = parsedBaud;
                        }
                        _logger.Info($"Using serial device from connection Id={conn.Id} on {portName}@{baud}");
                        deviceClient = new SerialDeviceClient(portName, baud, _logger);
                    }
                    else
                    {
                        _logger.Error($"Unknown connection Type '{conn.Type}' for connection Id={conn.Id}. Falling back to legacy config.");
                    }
                }

                // Reached when there is no connection entry, its path is invalid or its type is
                // unknown; DeviceInterface "COM" in any case picks serial, and any other value,
                // including none, picks TCP.
                if (deviceClient == null)
                {
                    if (string.Equals(_config.DeviceInterface, "COM", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Info($"Using serial device on {_config.SerialPortName}@{_config.SerialBaudRate}");
                        deviceClient = new SerialDeviceClient(_config.SerialPortName, _config.SerialBaudRate, _logger);
                    }
                    else
                    {
                        _logger.Info($"Using TCP device at {_config.DeviceIp}:{_config.DevicePort}");
                        deviceClient = new TcpDeviceClient(_config.DeviceIp, _config.DevicePort, _logger, inactivityMs: 150, pollIntervalMs: 10, ackTimeoutMs: 10000);
                    }
                }

                // Create DeviceManager with fallback to global Config when connection does not specify parameters.
                _deviceManager = new DeviceManager(deviceClient, _logger, deviceReconnectIntervalMs, 0, 1000, null);

                _logger.Debug("Starting device manager...");
                _deviceManager.Start();
                _logger.Info("Device manager started.");

                // Determine client framing mode
                bool useLengthPrefix = string.Equals(_config.ClientFraming, "length", StringComparison.OrdinalIgnoreCase);

                _tcpServer = new TcpServer(_config.ListeningPort, _deviceManager,
                                     _config.DeviceResponseTimeoutMs,
                                     _logger,
                                     useLengthPrefix,
                                     _config.RawClientReceiveTimeoutMs,
                                     _config.EarlyAckForwarding,
                                     5);

                _logger.Debug("Starting TCP server...");
                _tcpServer.Start();
                _logger.Info($"TCP server started on port {_config.ListeningPort}.");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to start service.", ex);
                // Rethrowing makes the start fail after the error is logged; in console mode the
                // exception leaves Main.
                throw;
            }
        }

        protected override void OnStop()
        {
            // Null-conditional logging lets OnStop run even if OnStart failed before the logger
            // existed.
            _logger?.Info("OnStop called.");
            // Each shutdown step has its own try, so a failure while stopping the server still
            // lets the device manager be stopped and disposed.
            try
            {
                if (_tcpServer != null)
                {
                    _logger?.Debug("Stopping TCP server...");
                    _tcpServer.Stop();
                    _logger?.Info("TCP server stopped.");
                }
            }
            catch (Exception ex) { _logger?.Error("Error stopping TCP server.", ex); }

            try
            {
                if (_deviceManager != null)
                {
                    _logger?.Debug("Stopping device manager...");
                    _deviceManager.Stop();
                    _deviceManager.Dispose();
                    _logger?.Info("Device manager stopped.");
                }
            }
            catch (Exception ex) { _logger?.Error("Error stopping device manager.", ex); }

            _logger?.Info("Service stopped.");
        }

        // Helpers to run locally as console via Program.cs
        public void StartAsConsole(string[] args)
        {
            OnStart(args);
        }

        public void StopAsConsole()
        {
            // Errors from OnStop are logged and not rethrown, so the console process can exit
            // normally after Ctrl+C.
            try
            {
                OnStop();
            }
            catch (Exception ex)
            {
                _logger?.Error("Error during StopAsConsole", ex);
            }
        }
        // Try to parse "IP:Port" in connection.Path.
        // Returns false if parsing fails (invalid format/port).
        private static bool TryParseHostPort(string path, out string host, out int port)
        {
            // The outputs are reset first, so callers see null and 0 whenever false is returned.
            host = null;
            port = 0;
            if (string.IsNullOrEmpty(path)) return false;
            // The last colon separates the port, so "host:9100" yields host "host" and port 9100.
            // A colon at the start or end, a non-numeric port, or a port of 0 or less fails.
            var idx = path.LastIndexOf(':');
            if (idx <= 0 || idx == path.Length - 1) return false;
            host = path.Substring(0, idx);
            return int.TryParse(path.Substring(idx + 1), out port) && port > 0;
        }
    }
}

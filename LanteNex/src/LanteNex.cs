/*
 * Runs as a Windows service that records removable-drive activity in a local SQLite database and
 * periodically posts the stored rows to a gateway over HTTPS. WMI watchers report disk insertion,
 * disk removal and volume arrival or removal. USB or removable disks go into a shared device list,
 * and each mounted drive letter gets a FileSystemWatcher whose file events are stored as rows
 * alongside Mount and Unmount rows. A single-shot timer drains the table in batches every 30
 * seconds and deletes rows only after the gateway accepts them, while a daily timer empties the
 * text log. The device list and the watcher map share one lock, and the text log file has its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SQLite;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO;
using System.Timers;

namespace LanteNex
{
    public class LanteNex : ServiceBase
    {
        // Kurulan servisin çalıştığı yer.
        static readonly string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObvelorMonitoring.db");
        /// <summary>
        /// SQLite version 3 connection to the database file beside the executable; every method
        /// opens its own short-lived connection with this string instead of sharing one.
        /// </summary>
        static readonly string connectionString = $"Data Source={dbPath};Version=3;";

        /// <summary>
        /// Placeholder stored for any WMI property that is missing; DriveLetter equal to this value
        /// also means no file watcher is started or stopped for that device.
        /// </summary>
        private const string _unknown = "Unknown";
        private static readonly string _serviceLogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLog.log");
        /// <summary>
        /// Static, so every writer of the service log file, including the daily truncation,
        /// serializes on the same object.
        /// </summary>
        private static readonly object _logFileLock = new object();
        /// <summary>
        /// Maximum number of rows read and posted per request; a full batch makes the send loop go
        /// round again.
        /// </summary>
        private const int _batchSize = 500;

        /// <summary>
        /// The three WMI watchers are created in ListenLogs, so they are null until OnStart runs
        /// and OnStop skips any that are null.
        /// </summary>
        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;
        private ManagementEventWatcher _volumeWatcher;

        // Her 30 saniyede bir log gönderir.
        private System.Timers.Timer _sendTimer;
        // Her gün ServiceLog sıfırlanır.
        private System.Timers.Timer _logCleanupTimer;
        /// <summary>
        /// Volatile because timer callbacks on pool threads read it; once set, the send loop ends
        /// and the timer is not restarted.
        /// </summary>
        private volatile bool _stopping;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Guards _detectedDevices and _fileSystemWatchers, which WMI and FileSystemWatcher
        /// callbacks reach from different threads.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by volume root such as "E:\"; at most one watcher exists per root because
        /// StartFileSystemWatcher stops any previous one first.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _fileSystemWatchers = new Dictionary<string, FileSystemWatcher>();
        /// <summary>
        /// Devices currently considered mounted, matched by PnpDeviceId on disk events and by
        /// DriveLetter on file events.
        /// </summary>
        private readonly List<DeviceInformation> _detectedDevices = new List<DeviceInformation>();
        private string _gatewayIP;
        private IPAddress _localAddr;

        /// <summary>
        /// Network settings and both timers start here in the constructor, before OnStart, so the
        /// first send tick can fire before InitializeDatabase has run.
        /// </summary>
        public LanteNex()
        {
            InitializeNetworkSettings();
            InitializeSendTimer();
            InitializeLogCleanupTimer();
        }

        /// <summary>
        /// The database is checked or rebuilt before the watchers start, so the first Mount rows go
        /// to a usable table.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            InitializeDatabase();
            ListenLogs();
        }

        protected override void OnStop()
        {
            // Set before the timers stop so that a send tick already in progress neither loops
            // again nor restarts the disposed timer.
            _stopping = true;
            _sendTimer.Stop(); _sendTimer.Dispose();
            _logCleanupTimer.Stop(); _logCleanupTimer.Dispose();

            // A watcher that failed in ListenLogs can still be null or unstarted; Stop errors are
            // swallowed so the rest of shutdown still runs.
            foreach (var w in new[] { _insertWatcher, _removeWatcher, _volumeWatcher })
            {
                if (w == null) continue;
                try { w.Stop(); } catch { }
                w.Dispose();
            }

            // Taken so that no volume or disk callback adds or removes a watcher while the map is
            // being disposed and cleared.
            lock (_sync)
            {
                foreach (var w in _fileSystemWatchers.Values) { w.EnableRaisingEvents = false; w.Dispose(); }
                _fileSystemWatchers.Clear();
            }
            EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Servis durduruldu.");
        }

        private void InitializeLogCleanupTimer()
        {
            // 86,400,000 ms; with AutoReset on, it fires every 24 hours from service construction,
            // not at a fixed time of day.
            _logCleanupTimer = new System.Timers.Timer(1000 * 60 * 60 * 24); // 24 saat
            _logCleanupTimer.Elapsed += (sender, e) => ClearServiceLog();
            _logCleanupTimer.AutoReset = true;
            _logCleanupTimer.Start();
        }

        private void ClearServiceLog()
        {
            try
            {
                // The reset line is written after truncation, so the file after a reset holds that
                // line only, apart from any writes that race in between.
                if (File.Exists(_serviceLogFilePath))
                {
                    lock (_logFileLock) File.WriteAllText(_serviceLogFilePath, string.Empty);
                    EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ServiceLog sıfırlandı.");
                }
            }
            catch { /* log dosyası kilitliyse sessizce geç */ }
        }

        /// <summary>
        /// Each tick awaits a full send, then restarts the timer from the finally block, so ticks
        /// never overlap and the 30 seconds count from the end of the previous send.
        /// </summary>
        private void InitializeSendTimer()
        {
            // Tek atımlık: sonraki Start() önceki tick'in sonunda yapılır (async void + reentrancy kapanır).
            _sendTimer = new System.Timers.Timer(30_000) { AutoReset = false };
            _sendTimer.Elapsed += async (sender, e) =>
            {
                try { await SendLogsToIpAsync(); }
                finally
                {
                    // A failed or empty send still restarts the timer; only shutdown stops the
                    // cycle.
                    if (!_stopping)
                    {
                        // OnStop bu dispose ile yarışırsa nesne zaten disposelanmıştır.
                        try { _sendTimer.Start(); } catch (ObjectDisposedException) { }
                    }
                }
            };
            _sendTimer.Start();
        }

        /// <summary>
        /// Eski sürümlerde veritabanı "Valrevex Technology" klasöründeydi; dbPath mevcut değilse taşı.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                // Moves a database found under CommonApplicationData to dbPath, but only when
                // dbPath does not exist yet, so existing data there is never overwritten.
                var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                              "Valrevex Technology", "ObvelorMonitoring.db");
                if (File.Exists(legacyPath) && !File.Exists(dbPath))
                {
                    File.Copy(legacyPath, dbPath);
                    File.Delete(legacyPath);
                    EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Eski veritabanı taşındı: {legacyPath} -> {dbPath}");
                }

                var legacyDir = Path.GetDirectoryName(legacyPath);
                if (Directory.Exists(legacyDir))
                {
                    // File.Delete does not throw for a missing file; the folder is removed only if
                    // nothing else is left in it.
                    File.Delete(Path.Combine(legacyDir, "ServiceLog.log"));
                    // All steps share one try, so an exception here, such as a file in use, skips
                    // the health check and table creation for this start.
                    if (!Directory.EnumerateFileSystemEntries(legacyDir).Any()) Directory.Delete(legacyDir);
                }

                // Only logs a missing native SQLite library; the Open call below is what fails if
                // it is really absent.
                string interopPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLite.Interop.dll");
                if (!File.Exists(interopPath))
                    EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - SQLite.Interop.dll bulunamadı: {interopPath}");

                bool healthy;
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    // The first connection is closed before any delete, because the file cannot be
                    // removed while a handle on it is open.
                    healthy = LogStore.IsHealthy(conn);
                }
                if (!healthy)
                {
                    // Pooled connections can keep the file open after Dispose, so the pools are
                    // cleared before File.Delete.
                    SQLiteConnection.ClearAllPools();
                    File.Delete(dbPath);
                    EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Bozuk veritabanı silindi ve yeniden oluşturuldu: {dbPath}");
                }

                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    // Opening a connection to a deleted path creates a new empty file, and
                    // EnsureTable gives it the schema.
                    LogStore.EnsureTable(conn);
                }
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Veritabanı kontrol/yeniden oluşturma hatası: {ex.Message}");
            }
        }


        /// <summary>OBVELOR ayar anahtarını HKLM\SOFTWARE'in 64 bit görünümünde salt okunur açar.</summary>
        private static RegistryKey OpenObvelor()
        {
            // The 64-bit registry view is read even when the process runs as 32-bit, so it sees
            // the same key as 64-bit tools; the result is null if the key is absent.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                return hklm.OpenSubKey(@"SOFTWARE\OBVELOR");
        }

        /// <summary>
        /// Called from the constructor and again before every send. It either auto-detects the
        /// gateway or takes it from the registry, updates the fields only when a value changed, and
        /// keeps the old values if anything throws.
        /// </summary>
        private void InitializeNetworkSettings()
        {
            string gateway = null;
            IPAddress localAddr = null;

            try
            {
                string reg ; string ip;
                using (var obvelor = OpenObvelor())
                {
                    // A missing key or value gives "0", which, like an empty string, selects
                    // auto-detection below.
                    reg = (obvelor?.GetValue("Gtwy", "0") as string ?? "0").Trim();
                    ip = obvelor?.GetValue("IP", "100.100.100.1") as string ?? "100.100.100.1";
                }

                if (reg == "0" || reg == "")
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up) continue;

                        var gw = ni.GetIPProperties().GatewayAddresses
                                   .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                                        && !a.Address.Equals(IPAddress.Any));
                        if (gw != null) { gateway = gw.Address.ToString(); break; }
                    }
                    // Connecting a UDP socket sends no packet; it only binds a local endpoint
                    // through routing, which gives the address facing the gateway. If no gateway
                    // is found, both values stay null and sending is skipped.
                    if (gateway != null)
                        using (var udp = new UdpClient()) { udp.Connect(gateway, 1); localAddr = ((IPEndPoint)udp.Client.LocalEndPoint).Address; }
                }
                else { gateway = reg; localAddr = IPAddress.Parse(ip); }
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Ağ ayarları alınırken hata: {ex.Message}");
                // Returning here leaves _gatewayIP and _localAddr as they were, so a transient
                // failure does not blank them.
                return;
            }

            // Logging only on change keeps the 30-second refresh from filling the service log with
            // the same line.
            if (gateway != _gatewayIP || !Equals(localAddr, _localAddr))
            {
                _gatewayIP = gateway;
                _localAddr = localAddr;
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Gateway IP: {_gatewayIP}, Local IP: {_localAddr}");
            }
        }
        private void ListenLogs()
        {
            EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - OBVELOR olay dinleyicileri başlatılıyor...");

            try
            {
                // WITHIN 1 makes WMI poll for disk instance changes every second, so insert and
                // remove events can lag by up to that long.
                _insertWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_DiskDrive'"));
                _removeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_DiskDrive'"));

                // Volume events give drive letters directly and cover volumes that the disk
                // insertion event had no letter for yet.
                _volumeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent"));

                // Each handler runs through Guard, so an exception in one event is logged and does
                // not stop the watcher thread.
                _insertWatcher.EventArrived += (sender, e) => Guard("Takma", () =>
                {
                    var disk = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
                    if (disk != null) OnDiskArrived(disk);
                });

                _removeWatcher.EventArrived += (sender, e) => Guard("Çıkarma", () =>
                {
                    var disk = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
                    if (disk != null) OnDiskRemoved(disk);
                });

                // Only names of the form "E:" pass; other formats are dropped without a log line.
                _volumeWatcher.EventArrived += (sender, e) => Guard("Birim", () =>
                {
                    var drive = e.NewEvent["DriveName"]?.ToString();
                    int type = Convert.ToInt32(e.NewEvent["EventType"]);   // 2 = arrival, 3 = removal
                    // Removal stops only the file watcher; the device entry and its Unmount row
                    // come from the disk removal watcher.
                    if (string.IsNullOrEmpty(drive) || !Regex.IsMatch(drive, @"^[A-Za-z]:$")) return;

                    if (type == 2) OnVolumeArrived(drive);
                    else if (type == 3) lock (_sync) StopFileSystemWatcher(drive);
                });

                // Start order matters little because each watcher handles its own events, but a
                // throw from any Start skips the ones after it.
                _insertWatcher.Start();
                _removeWatcher.Start();
                _volumeWatcher.Start();

                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - OBVELOR olay dinleyicileri başarıyla başlatıldı.");
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Olay dinleyicileri başlatılamadı: {ex.Message} {ex.StackTrace}");
            }
        }
        /// <summary>
        /// The label names the event kind in the log line when the action throws.
        /// </summary>
        private void Guard(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {what} olayı işlenemedi: {ex.Message}"); }
        }
        /// <summary>
        /// A disk counts if its interface type is "usb" or its media type is "removable media",
        /// compared case-insensitively; missing values become "Unknown" and match neither.
        /// </summary>
        private static bool IsUsbDisk(ManagementBaseObject disk)
        {
            string interfaceType = disk["InterfaceType"]?.ToString()?.Trim() ?? _unknown;
            string mediaType = disk["MediaType"]?.ToString()?.Trim() ?? _unknown;
            return interfaceType.Equals("usb", StringComparison.InvariantCultureIgnoreCase)
                || mediaType.Equals("removable media", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// PNPDeviceID defaults to an empty string instead of "Unknown", so devices without one
        /// still compare equal to each other by PnpDeviceId.
        /// </summary>
        private DeviceInformation ToDevice(ManagementBaseObject disk, string driveLetter)
        {
            return new DeviceInformation(
                disk["Caption"]?.ToString()?.Trim() ?? _unknown,
                disk["DeviceID"]?.ToString()?.Trim() ?? _unknown,
                disk["Model"]?.ToString()?.Trim() ?? _unknown,
                disk["PNPDeviceID"]?.ToString()?.Trim() ?? string.Empty,
                disk["Signature"]?.ToString()?.Trim() ?? _unknown,
                driveLetter,
                GetDeviceName(driveLetter) ?? _unknown);
        }
        /// <summary>
        /// Non-USB disks are ignored, and a disk whose PnpDeviceId is already listed is not mounted
        /// twice.
        /// </summary>
        private void OnDiskArrived(ManagementBaseObject disk)
        {
            if (!IsUsbDisk(disk)) return;
            string pnpDeviceId = disk["PNPDeviceID"]?.ToString()?.Trim() ?? string.Empty;

            lock (_sync)
            {
                if (_detectedDevices.Any(x => x.PnpDeviceId == pnpDeviceId)) return;
                // If WMI has no partition or logical disk for the new disk yet, the letter is
                // "Unknown"; Mount then records the row without starting a watcher, and the later
                // volume event fills in the letter.
                var device = ToDevice(disk, GetDriveLetter(disk) ?? _unknown);
                _detectedDevices.Add(device);
                Mount(device);
            }
        }
        /// <summary>
        /// Handles volumes whose letter appears after, or without, the disk event. A root that
        /// already has a watcher means the disk event handled it, so nothing more is done.
        /// </summary>
        private void OnVolumeArrived(string drive)
        {
            lock (_sync)
            {
                if (_fileSystemWatchers.ContainsKey(Root(drive))) return;

                DeviceInformation device;
                // With a disk found through WMI, only USB disks continue. Without one, a drive
                // whose DriveInfo type is Removable is still mounted, with only its letter and
                // label known.
                var disk = GetDiskForDrive(drive);
                if (disk != null)
                {
                    if (!IsUsbDisk(disk)) return;
                    device = ToDevice(disk, drive);
                    // Replaces an entry added by OnDiskArrived with an "Unknown" letter; for
                    // example a disk first listed without a letter and then reported as "F:" ends
                    // with one entry for "F:".
                    _detectedDevices.RemoveAll(x => x.PnpDeviceId == device.PnpDeviceId);  // aynı disk için önceki harf girdisini güncelle
                }
                else if (new DriveInfo(drive).DriveType == DriveType.Removable)
                {
                    // The empty PnpDeviceId means OnDiskRemoved can never match this entry; the
                    // entry is cleared only when another device mounts on the same letter.
                    device = new DeviceInformation(_unknown, _unknown, _unknown,
                        string.Empty, _unknown, drive, GetDeviceName(drive) ?? _unknown);
                }
                else return;

                _detectedDevices.Add(device);
                Mount(device);
            }
        }
        /// <summary>
        /// Callers hold _sync. Removes stale entries for the same letter, writes a Mount row, and
        /// starts a file watcher when the letter is known.
        /// </summary>
        private void Mount(DeviceInformation d)
        {
            // Drops older devices that used the same letter, so file events on that letter find
            // only the newest device.
            if (d.DriveLetter != _unknown)
                _detectedDevices.RemoveAll(x => !ReferenceEquals(x, d) && x.DriveLetter == d.DriveLetter);

            LogToDatabase(DateTime.Now, "Mount", d.DriveLetter, d.VolumeName, d.Model, d.DeviceId, d.DeviceCaption, d.Signature, d.PnpDeviceId, null, null);
            if (d.DriveLetter != _unknown) StartFileSystemWatcher(d.DriveLetter);
        }

        /// <summary>
        /// Runs for every removed disk, USB or not. A PnpDeviceId that is not listed still produces
        /// an Unmount row, with "Unknown" letter and volume.
        /// </summary>
        private void OnDiskRemoved(ManagementBaseObject disk)
        {
            string pnpDeviceId = disk["PNPDeviceID"]?.ToString()?.Trim() ?? string.Empty;

            lock (_sync)
            {
                // A device mounted through the removable-drive fallback has an empty PnpDeviceId,
                // so it matches here only when the removed disk also reports none.
                var device = _detectedDevices.FirstOrDefault(x => x.PnpDeviceId == pnpDeviceId);
                if (device != null)
                {
                    _detectedDevices.Remove(device);
                    StopFileSystemWatcher(device.DriveLetter);
                    LogToDatabase(DateTime.Now, "Unmount", device.DriveLetter, device.VolumeName, device.Model, device.DeviceId, device.DeviceCaption, device.Signature, pnpDeviceId, null, null);
                }
                else
                    LogToDatabase(DateTime.Now, "Unmount", _unknown, _unknown, null, null, null, null, pnpDeviceId, null, null);
            }
        }
        /// <summary>
        /// Opens a new connection per row and ensures the table first, so a row written before
        /// InitializeDatabase ran still has a table. Failures are only logged and the row is lost.
        /// </summary>
        private void LogToDatabase(DateTime timestamp, string eventType, string driveLetter, string volumeName, string model, string deviceId, string deviceCaption, string signature, string pnpDeviceId, string filePath, string fileOperation)
        {
            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    LogStore.EnsureTable(conn);
                    LogStore.Insert(conn, timestamp, eventType, driveLetter, volumeName, model, deviceId, deviceCaption, signature, pnpDeviceId, filePath, fileOperation);
                }
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - SQLite veritabanına yazma hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one line to the service log file; if that fails, it tries a fixed fallback file
        /// and then the console, and never throws.
        /// </summary>
        private void EventLogs(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_serviceLogFilePath));
                lock (_logFileLock) File.AppendAllText(_serviceLogFilePath, message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // The fallback write is not under _logFileLock, since it targets a different file.
                try { File.AppendAllText(@"C:\Logs\ObvelorService.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - EventLogs hatası: {ex.Message}{Environment.NewLine}"); }
                catch { Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - EventLogs hatası: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Reloads the network settings, then loops: read up to _batchSize rows, post them with
        /// system info, and delete them only after a success status. With 1200 rows stored, the
        /// posts carry 500, 500 and 200, and the loop stops after the short batch.
        /// </summary>
        private async Task SendLogsToIpAsync()
        {
            InitializeNetworkSettings();
            // Without a gateway and a local address the rows stay in the database until a later
            // tick.
            if (string.IsNullOrEmpty(_gatewayIP) || _localAddr == null) return;

            try
            {
                // The callback accepts a server certificate only when there are no policy errors.
                using (var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None
                })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
                {
                    // Checked on every pass so that a shutdown during a long drain ends after the
                    // current batch.
                    while (!_stopping)
                    {
                        List<Dictionary<string, object>> logs;
                        long maxId;
                        using (var conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            LogStore.EnsureTable(conn);
                            // maxId is the highest row id in this batch as reported by LogStore;
                            // deleting up to it keeps rows inserted after the read.
                            logs = LogStore.ReadBatch(conn, _batchSize, out maxId);
                        }
                        // An empty table ends the tick with no request and no log line.
                        if (logs.Count == 0) return;

                        // System info is gathered again for every batch, so user name and MAC
                        // address reflect the moment of sending.
                        var payload = new
                        {
                            SystemInfo = new Dictionary<string, string>
                            {
                                { "IpAddress", _localAddr.ToString() },
                                { "MacAddress", GetMacAddress() },
                                { "UserName", GetLoggedInUserName() },
                                { "MachineName", Environment.MachineName }
                            },
                            Logs = logs
                        };

                        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                        // A timeout or network error throws into the outer catch, so the batch
                        // stays in the database and is retried on a later tick.
                        var response = await client.PostAsync($"https://{_gatewayIP}:8403/log_monitoring", content);  

                        if (!response.IsSuccessStatusCode)
                        {
                            EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Loglar gönderilemedi: {response.StatusCode}");
                            return;  // loglar veritabanında kalmaya devam eder
                        }

                        using (var conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            // Rows are removed only after the gateway answered with success; if
                            // the delete itself fails, the same rows are sent again next time.
                            LogStore.DeleteUpTo(conn, maxId);
                        }
                        EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {logs.Count} log ve sistem bilgileri gateway'e başarıyla gönderildi.");

                        // A short batch means the table was drained; a full batch may mean more
                        // rows are waiting, so the loop reads again.
                        if (logs.Count < _batchSize) return;
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Log gönderme hatası: {ex.Message}");
            }
        }
        private string GetLoggedInUserName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string userName = mo["UserName"]?.ToString();
                        if (!string.IsNullOrEmpty(userName)) return userName;
                    }

                    // GetOwner returns 0 on success and fills args with the user name at index 0
                    // and the domain at index 1.
                    using (var explorer = new ManagementObjectSearcher("SELECT Handle FROM Win32_Process WHERE Name='explorer.exe'"))
                    {
                        foreach (ManagementObject proc in explorer.Get())
                        {
                            var args = new object[2];
                            if (Convert.ToInt32(proc.InvokeMethod("GetOwner", args)) == 0 && args[0] != null)
                                return args[1] != null ? $@"{args[1]}\{args[0]}" : args[0].ToString();
                        }
                        return _unknown;
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Oturum açmış kullanıcı alınırken hata: {ex.Message}");
                return _unknown;
            }
        }
        /// <summary>
        /// Returns the address of the first up, non-loopback interface that has one, in hyphenated
        /// form.
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != OperationalStatus.Up
                        || network.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    string mac = network.GetPhysicalAddress().ToString();
                    if (string.IsNullOrEmpty(mac)) continue;

                    // Splits the hex string into pairs, for example "00155D0A1B2C" becomes
                    // "00-15-5D-0A-1B-2C".
                    return string.Join("-", Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2)));
                }
                return _unknown;
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - MAC adresi alınırken hata: {ex.Message}");
                return _unknown;
            }
        }

        /// <summary>"E:" -> "E:\"; FSW volume kökünü izlemek zorundadır.</summary>
        private static string Root(string driveLetter) => driveLetter.Split(':')[0] + @":\";

        /// <summary>
        /// Callers hold _sync. Watches the whole volume, subdirectories included, and turns each
        /// file event into a FileOperation row for the device mounted on that letter.
        /// </summary>
        private void StartFileSystemWatcher(string driveLetter)
        {
            string root = Root(driveLetter);
            // Root is idempotent, so passing "E:\" here stops the same watcher that "E:" would.
            StopFileSystemWatcher(root);  // aynı volume için önce eski watcher'ı durdur ve bellekten çıkart

            // Per-watcher debounce state keyed by path, with the time and kind of the last
            // recorded event.
            var lastEventTimes = new Dictionary<string, (DateTime at, string eventType)>();
            var debounceInterval = TimeSpan.FromSeconds(1);

            try
            {
                var watcher = new FileSystemWatcher
                {
                    Path = root,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024
                };

                Action<string, string, string> log = (eventType, filePath, operation) =>
                {
                    // For renames the key is the new path, the text after " to ", so a later
                    // Changed on the renamed file is debounced against the rename.
                    string key = filePath.Split(new[] { " to " }, StringSplitOptions.None).Last();
                    // For example, Created on E:\a.txt at t, then Changed at t+0.3s is dropped and
                    // Changed at t+1.5s is recorded.
                    bool fresh = !lastEventTimes.TryGetValue(key, out var last) || DateTime.Now - last.at > debounceInterval;
                    // The one exception inside the window is a rename right after a create, which
                    // keeps a file that is saved under a temporary name and then renamed.
                    if (!fresh && !(eventType == "Renamed" && last.eventType == "Created")) return;

                    lock (_sync)
                    {
                        // root.Split('\\')[0] turns "E:\" back into "E:" to match DriveLetter; the
                        // row itself stores the root form "E:\".
                        var device = _detectedDevices.FirstOrDefault(d => d.DriveLetter == root.Split('\\')[0]);
                        if (device == null && fresh) EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Cihaz bulunamadı: {root}");

                        // A file event is recorded even when no device matches, with "Unknown"
                        // device fields; the "device not found" line is logged only for fresh
                        // events.
                        LogToDatabase(DateTime.Now, "FileOperation", root, device?.VolumeName ?? _unknown, device?.Model ?? _unknown,
                            device?.DeviceId ?? _unknown, device?.DeviceCaption ?? _unknown, device?.Signature ?? _unknown, device?.PnpDeviceId ?? _unknown, filePath, operation);
                    }
                    // Updated after the row is written, so a rename that passed through the
                    // exception also resets the window for that path.
                    lastEventTimes[key] = (DateTime.Now, eventType);
                };

                // Buffer overflows surface here; the watcher keeps running, but the lost events
                // are not recovered.
                watcher.Error += (sender, e) => EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - FileSystemWatcher hatası ({root}), bazı dosya olayları kaçmış olabilir: {e.GetException()?.Message}");
                watcher.Renamed += (sender, e) => log("Renamed", $"Renamed from {e.OldFullPath} to {e.FullPath}", "Renamed");
                watcher.Created += (sender, e) => log("Created", e.FullPath, "Created");
                watcher.Changed += (sender, e) => log("Changed", e.FullPath, "Changed");
                watcher.Deleted += (sender, e) => log("Deleted", e.FullPath, "Deleted");

                // Events start before the watcher enters the map; the map stores it so that Stop
                // and OnStop can dispose it.
                watcher.EnableRaisingEvents = true;
                // If any step above throws, the watcher is not stored and that volume stays
                // unwatched until another arrival.
                _fileSystemWatchers[root] = watcher;
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - FileSystemWatcher başlatıldı: {root}");
            }
            catch (Exception ex)
            {
                EventLogs($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - FileSystemWatcher başlatma hatası ({root}): {ex.Message}");
            }
        }

        /// <summary>
        /// Callers hold _sync. Null and "Unknown" letters are ignored because they never got a
        /// watcher.
        /// </summary>
        private void StopFileSystemWatcher(string driveLetter)
        {
            // Root("Unknown") would build a meaningless key, so this check is what keeps such
            // devices out of the lookup.
            if (driveLetter == null || driveLetter == _unknown) return;
            string root = Root(driveLetter);
            if (_fileSystemWatchers.TryGetValue(root, out var watcher))
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                _fileSystemWatchers.Remove(root);
            }
        }
        /// <summary>
        /// Walks disk to partition to logical disk and returns the first logical disk's DeviceID,
        /// such as "E:"; a disk with several volumes reports only the first, and null means no
        /// volume yet or a WMI failure.
        /// </summary>
        private string GetDriveLetter(ManagementBaseObject disk)
        {
            try
            {
                // The disk's DeviceID contains backslashes, which are placed into the WQL text
                // unchanged.
                using (var partitions = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{disk["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                    foreach (ManagementObject partition in partitions.Get())
                    using (var volumes = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                        foreach (ManagementObject volume in volumes.Get())
                            return volume["DeviceID"]?.ToString()?.Trim();
            }
            catch { return null; }
            return null;
        }
        /// <summary>
        /// Walks the association the other way, logical disk to partition to physical disk, and
        /// returns the first disk, or null for volumes not backed by a partition, such as some card
        /// readers or network drives.
        /// </summary>
        private static ManagementObject GetDiskForDrive(string drive)
        {
            try
            {
                using (var logical = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                    foreach (ManagementObject partition in logical.Get())
                    using (var diskDrives = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                        foreach (ManagementObject disk in diskDrives.Get())
                            return disk;
            }
            catch { return null; }
            return null;
        }
        /// <summary>
        /// Matches DriveInfo.Name, which is in root form such as "E:\", and returns the volume
        /// label; an unready drive throws and gives null.
        /// </summary>
        private string GetDeviceName(string driveLetter)
        {
            try { return DriveInfo.GetDrives().FirstOrDefault(d => d.Name == Root(driveLetter))?.VolumeLabel; }
            catch { return null; }
        }

        /// <summary>
        /// Lets the service run from a console or debugger; OnStart receives null args, which it
        /// does not read.
        /// </summary>
        public void StartForDebug() { OnStart(null); }
        public void StopForDebug() { OnStop(); }
        /// <summary>
        /// Disposes the designer container, when one was created, before the base ServiceBase
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}

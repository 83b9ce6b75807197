/*
 * Runs the LanteNex service in-process through StartForDebug and checks what reaches the SQLite
 * log beside the test binaries, the service's text log and a local HTTPS gateway. Each test gets a
 * new random temporary folder as its current directory, so the disks folder that System.Management
 * reads and the E:\ folder belong to that test alone. The constructor deletes the database and
 * service log, so every test starts empty. Rows reads the stored rows back through LogStore.
 * WaitFor polls, because mounts, file events and sends arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanteNex.Tests
{
    public class LanteNexTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Expected in the base directory, not in the per-test working directory.
        /// </summary>
        private static readonly string Db = Path.Combine(Bin, "ObvelorMonitoring.db");
        private static readonly string ServiceLog = Path.Combine(Bin, "ServiceLog.log");
        /// <summary>
        /// One disk file in Name=Value lines, with its volume on Drive=E:. FixedDiskIsNotRecorded
        /// swaps the USB interface and removable media values to get a disk that must not be
        /// recorded.
        /// </summary>
        private const string UsbDisk = "Caption=Kingston USB Device\nDeviceID=\\\\.\\PHYSICALDRIVE1\nModel=Kingston DataTraveler\nPNPDeviceID=USBSTOR\\DISK&VEN_KINGSTON\\01\nSignature=42\nInterfaceType=USB\nMediaType=Removable Media\nDrive=E:\n";

        /// <summary>
        /// Created once for each test instance. The constructor makes it the current directory, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private LanteNex _service;

        // The gateway and this machine are 127.0.0.1 before any LanteNex is made.
        public LanteNexTests()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var obvelor = hklm.CreateSubKey(@"SOFTWARE\OBVELOR"))
            {
                obvelor.SetValue("Gtwy", "127.0.0.1");
                obvelor.SetValue("IP", "127.0.0.1");
            }
            // Pooled connections can keep the old database open. Clearing the pools first lets
            // File.Delete remove the file.
            SQLiteConnection.ClearAllPools();
            // File.Delete ignores a missing file, so a first run needs no check.
            File.Delete(Db);
            File.Delete(ServiceLog);
            // System.Management reads its disks folder relative to the current directory, so each
            // test sees only the disks it writes.
            Environment.CurrentDirectory = _work;
        }

        public void Dispose()
        {
            // Stop comes first, so the service is no longer running when its directory is restored
            // and deleted.
            Stop();
            Environment.CurrentDirectory = _oldDirectory;
            Directory.Delete(_work, true);
        }

        private void Start()
        {
            _service = new LanteNex();
            _service.StartForDebug();
        }

        private void Stop()
        {
            // _service is null after a stop, so Dispose after StopIsLogged's own Stop does
            // nothing.
            _service?.StopForDebug();
            _service = null;
        }

        private static SQLiteConnection Open(string path)
        {
            var conn = new SQLiteConnection($"Data Source={path};Version=3;");
            conn.Open();
            return conn;
        }

        private static List<Dictionary<string, object>> Rows()
        {
            using (var conn = Open(Db))
                return LogStore.ReadBatch(conn, 1000, out _);
        }

        private static void Insert(string path, string eventType)
        {
            using (var conn = Open(path))
            {
                LogStore.EnsureTable(conn);
                // Only the event type varies. FilePath and FileOperation are stored as NULL.
                LogStore.Insert(conn, DateTime.Now, eventType, "E:", "Vol", "Model", "Disk", "Caption", "1", "PNP", null, null);
            }
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked once more after the loop, so a timeout fails the assertion.
            // For example, 10 seconds gives about 50 polls 200 ms apart.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until) Thread.Sleep(200);
            Assert.True(condition());
        }

        /// <summary>
        /// False until the service has created its log file.
        /// </summary>
        private static bool Logged(string text) => File.Exists(ServiceLog) && File.ReadAllText(ServiceLog).Contains(text);

        /// <summary>
        /// The disks folder must already exist, because WriteAllText does not create folders.
        /// </summary>
        private void PlugDisk(string name, string text) => File.WriteAllText(Path.Combine(_work, "disks", name), text);

        [Fact]
        public void StartCreatesTheLogTableBesideTheExe()
        {
            Start();

            // Rows throws if Logs is missing, so an empty list shows that Start created the table.
            Assert.Empty(Rows());
            Assert.True(Logged("Gateway IP: 127.0.0.1, Local IP: 127.0.0.1"));
        }

        [Fact]
        public void StartReplacesACorruptDatabase()
        {
            // Text, not an SQLite file. Start is expected to delete it, log that, and begin with
            // an empty database.
            File.WriteAllText(Db, new string('x', 5000));

            Start();

            Assert.Empty(Rows());
            Assert.True(Logged("Bozuk veritabanı silindi"));
        }

        [Fact]
        public void StartMovesTheLegacyDatabase()
        {
            string legacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valrevex Technology");
            Directory.CreateDirectory(legacyDir);
            Insert(Path.Combine(legacyDir, "ObvelorMonitoring.db"), "Mount");
            // Releases the pooled connection to the legacy file, so Start can move it and delete
            // its folder.
            SQLiteConnection.ClearAllPools();

            Start();

            // The row written to the legacy file must be in the new database, and the legacy
            // folder must be gone.
            Assert.Equal("Mount", Rows().Single()["EventType"]);
            Assert.False(Directory.Exists(legacyDir));
        }

        [Fact]
        public void StoreReadsBatchesInIdOrderAndDeletesUpToTheLastSent()
        {
            string path = Path.Combine(_work, "store.db");
            // A new file, so the rows get Ids 1, 2 and 3 in this order.
            foreach (string type in new[] { "Mount", "FileOperation", "Unmount" }) Insert(path, type);

            using (var conn = Open(path))
            {
                var batch = LogStore.ReadBatch(conn, 2, out long maxId);
                Assert.Equal(new[] { "Mount", "FileOperation" }, batch.Select(r => r["EventType"]));
                // With batch size 2, maxId is the second row's Id, which is 2.
                Assert.Equal(batch[1]["Id"], maxId);

                LogStore.DeleteUpTo(conn, maxId);
                // Deleting Ids up to 2 leaves only the Unmount row.
                Assert.Equal("Unmount", LogStore.ReadBatch(conn, 2, out maxId).Single()["EventType"]);
            }
        }

        [Fact]
        public void StopIsLogged()
        {
            Start();
            Stop();

            Assert.True(Logged("Servis durduruldu."));
        }

        [Fact]
        public void UsbDiskIsMountedItsFilesRecordedAndUnmounted()
        {
            Directory.CreateDirectory(Path.Combine(_work, "disks"));
            // File events are expected for files written under this folder once the disk on E: is
            // mounted.
            string root = Directory.CreateDirectory(Path.Combine(_work, @"E:\")).FullName;
            Start();

            PlugDisk("usb.txt", UsbDisk);
            // Also waits for the file watcher to start, so the file written next is seen.
            WaitFor(() => Rows().Count == 1 && Logged("FileSystemWatcher başlatıldı"), 10);
            var mount = Rows().Single();
            Assert.Equal(new object[] { "Mount", "E:", "Kingston DataTraveler", @"USBSTOR\DISK&VEN_KINGSTON\01" },
                new[] { mount["EventType"], mount["DriveLetter"], mount["Model"], mount["PnpDeviceId"] });

            string file = Path.Combine(root, "report.txt");
            File.WriteAllText(file, "data");
            WaitFor(() => Rows().Any(r => (string)r["FileOperation"] == "Created"), 10);
            Thread.Sleep(1500);
            File.Delete(file);
            WaitFor(() => Rows().Any(r => (string)r["FileOperation"] == "Deleted"), 10);
            // Every row after the mount must carry the mounted disk's model.
            Assert.All(Rows().Skip(1), r => Assert.Equal("Kingston DataTraveler", r["Model"]));

            File.Delete(Path.Combine(_work, "disks", "usb.txt"));
            // The disk file's removal is seen on a later once-a-second look as a removed disk. It
            // must give an Unmount row for E:.
            WaitFor(() => (string)Rows().Last()["EventType"] == "Unmount", 10);
            Assert.Equal("E:", Rows().Last()["DriveLetter"]);
        }

        [Fact]
        public void FixedDiskIsNotRecorded()
        {
            Directory.CreateDirectory(Path.Combine(_work, "disks"));
            Directory.CreateDirectory(Path.Combine(_work, @"E:\"));
            Start();

            // The same disk with SCSI and fixed media. Three seconds covers about three looks at
            // the disks folder.
            PlugDisk("sata.txt", UsbDisk.Replace("USB\n", "SCSI\n").Replace("Removable Media", "Fixed hard disk media"));
            Thread.Sleep(3000);

            Assert.Empty(Rows());
        }

        private static void Run(string file, string arguments) =>
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();

        [Fact]
        public void LogsReachOnlyATrustedGatewayEvery30SecondsAndStayUntilThen()
        {
            // Mono's user trust store lies under XDG_CONFIG_HOME: one of the test's own, empty at first.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The user trust store starts empty here, so the gateway's self-signed certificate is
            // untrusted until cert-sync adds it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _work);
            string received = Path.Combine(_work, "received.jsonl"), cert = Path.Combine(_work, "gateway.pem"), key = Path.Combine(_work, "gateway-key.pem");
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 1 -keyout \"{key}\" -out \"{cert}\"");
            var gateway = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Bin, "gateway.py")}\" \"{received}\" \"{cert}\" \"{key}\"") { UseShellExecute = false });
            try
            {
                Start();
                Insert(Db, "Mount");
                Insert(Db, "Unmount");

                // Until the certificate is trusted, sends fail and both rows must stay. 40 seconds
                // leaves room for one 30-second send cycle.
                WaitFor(() => Logged("Log gönderme hatası"), 40);
                Assert.Equal(2, Rows().Count);
                Assert.False(File.Exists(received));

                // Adds the certificate to the user store under this test's XDG_CONFIG_HOME, so a
                // later send is accepted.
                Run("cert-sync", $"--quiet --user \"{cert}\"");
                WaitFor(() => File.Exists(received), 40);
                // After an accepted send, the sent rows must be deleted.
                WaitFor(() => Rows().Count == 0, 5);
            }
            finally
            {
                // Runs even when a wait fails, so the gateway does not outlive the test and the
                // environment is restored.
                gateway.Kill();
                gateway.WaitForExit();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            }

            // Single: both rows must arrive in one request whose body holds SystemInfo and the
            // Logs array.
            var body = JObject.Parse(File.ReadAllLines(received).Single());
            Assert.Equal("127.0.0.1", (string)body["SystemInfo"]["IpAddress"]);
            Assert.Equal(Environment.MachineName, (string)body["SystemInfo"]["MachineName"]);
            Assert.False(string.IsNullOrEmpty((string)body["SystemInfo"]["MacAddress"]));
            Assert.Contains(Environment.UserName, (string)body["SystemInfo"]["UserName"]);
            Assert.Equal(new[] { "Mount", "Unmount" }, body["Logs"].Select(l => (string)l["EventType"]));
        }
    }
}

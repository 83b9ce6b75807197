/*
 * Calls ValdeTra's Program.Main in-process with server responses. Then it checks the registry
 * values left under the 64-bit view of HKLM and the lines written to ValdeTra.log. Before each
 * test, the constructor deletes the OBVELOR key, the removable-storage policy key and the USBSTOR,
 * USBSTOR1 and hwdatacard service keys. Set and Get open keys through the same Reg.Hklm as the
 * program. Get gives null when either the key or the value is missing.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Both parts share one registry (MONO_REGISTRY_PATH) and LanteNex one database beside the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdeTra.Tests
{
    public class ValdeTraTests
    {
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private const string Obvelor = @"SOFTWARE\OBVELOR";
        private const string Rsd = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\";
        /// <summary>
        /// The two removable-storage class keys on which the Deny_Read and Deny_Write values are
        /// checked.
        /// </summary>
        private static readonly string[] Classes = { "{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "{6AC27878-A6FA-4155-BA85-F98F491D4F33}" };

        public ValdeTraTests()
        {
            using (RegistryKey hklm = Reg.Hklm())
            {
                // throwOnMissingSubKey false lets an already clean registry pass.
                foreach (string key in new[] { Obvelor, Rsd, Services + "USBSTOR", Services + "USBSTOR1", Services + "hwdatacard" })
                    hklm.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
            }
        }

        private static void Set(string key, string name, object value)
        {
            using (RegistryKey hklm = Reg.Hklm())
            using (RegistryKey k = hklm.CreateSubKey(key))
                k.SetValue(name, value);
        }

        private static object Get(string key, string name)
        {
            using (RegistryKey hklm = Reg.Hklm())
            using (RegistryKey k = hklm.OpenSubKey(key))
                return k?.GetValue(name);
        }

        /// <summary>
        /// USBBLOCK expects Start 4, WriteProtect 0, both Deny values 1 and status Block. USBRON
        /// expects Start 3, WriteProtect 1 and only Deny_Write. USBFREE expects Start 3 and no Deny
        /// values.
        /// </summary>
        [Theory]
        [InlineData("USBBLOCK", 4, 0, 1, 1, "Block")]
        [InlineData("USBRON", 3, 1, null, 1, "Ronly")]
        [InlineData("USBFREE", 3, 0, null, null, "Free")]
        public void UsbPolicyRestoresRenamedServiceAndSetsStartWriteProtectAndDenyFlags(string response, int start, int writeProtect, int? denyRead, int? denyWrite, string stat)
        {
            // USBSTOR1 is set up as a renamed USBSTOR with an Enum subkey, next to a Deny_Read 1
            // that is already there.
            Set(Services + @"USBSTOR1", "Start", 4);
            Set(Services + @"USBSTOR1\Enum", "Count", 1);
            Set(Rsd + Classes[0], "Deny_Read", 1);

            Program.Main(new[] { response });

            Assert.Equal(start, Get(Services + "USBSTOR", "Start"));
            Assert.Equal(1, Get(Services + @"USBSTOR\Enum", "Count"));
            // The renamed key's values, Enum included, must be back under USBSTOR, and USBSTOR1
            // must be gone.
            Assert.Null(Get(Services + "USBSTOR1", "Start"));
            Assert.Equal(writeProtect, Get(@"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies", "WriteProtect"));
            foreach (string cls in Classes)
            {
                // For USBRON and USBFREE, the Deny_Read 1 set above must be removed.
                Assert.Equal(denyRead, Get(Rsd + cls, "Deny_Read"));
                Assert.Equal(denyWrite, Get(Rsd + cls, "Deny_Write"));
            }
            Assert.Equal(stat, Get(Obvelor, "USBStat"));
        }

        [Fact]
        public void RenamedServiceCopyIsDroppedWithoutOverwritingTheLiveKey()
        {
            Set(Services + "USBSTOR", "Start", 3);
            Set(Services + "USBSTOR", "ImagePath", "live");
            Set(Services + "USBSTOR1", "ImagePath", "renamed");

            // Both keys exist here: USBSTOR keeps its own ImagePath, USBSTOR1 is deleted, and
            // Start still becomes 4.
            Program.Main(new[] { "USBBLOCK" });

            Assert.Equal("live", Get(Services + "USBSTOR", "ImagePath"));
            Assert.Equal(4, Get(Services + "USBSTOR", "Start"));
            Assert.Null(Get(Services + "USBSTOR1", "ImagePath"));
        }

        [Fact]
        public void ModemPolicySetsDriverStartAndStatus()
        {
            Set(Services + "hwdatacard", "Start", 3);

            // The driver's Start goes from 3 to 4 on USB3GBLOCK, then back to 3 on USB3GFREE.
            Program.Main(new[] { "USB3GBLOCK" });

            Assert.Equal(4, Get(Services + "hwdatacard", "Start"));
            Assert.Equal("Block", Get(Obvelor, "USB3GStat"));

            Program.Main(new[] { "USB3GFREE" });

            Assert.Equal(3, Get(Services + "hwdatacard", "Start"));
            Assert.Equal("Free", Get(Obvelor, "USB3GStat"));
        }

        [Fact]
        public void OpticalPolicyRecordsStatus()
        {
            // Only the optical status value is checked.
            Program.Main(new[] { "USBOPTIKFREE" });

            Assert.Equal("Free", Get(Obvelor, "USBOptikStat"));
        }

        [Fact]
        public void UnknownResponseChangesNothing()
        {
            Set(Services + "USBSTOR", "Start", 4);
            Set(Services + "hwdatacard", "Start", 4);

            // A response that matches no policy leaves both Start values at 4. OBVELOR, which Main
            // creates, must hold no values.
            Program.Main(new[] { "USBSOMETHING" });

            Assert.Equal(4, Get(Services + "USBSTOR", "Start"));
            Assert.Equal(4, Get(Services + "hwdatacard", "Start"));
            using (RegistryKey hklm = Reg.Hklm())
            using (RegistryKey k = hklm.OpenSubKey(Obvelor))
                Assert.Empty(k.GetValueNames());
        }

        [Fact]
        public void StartAppliesEachResponseAndLogsOnlyChanges()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValdeTra.log");
            // Deleted first, because Log appends to the same file across runs.
            File.Delete(log);
            Set(Services + "USBSTOR", "Start", 4);

            Program.Main(new[] { "USBRON", "USB3GFREE" });
            // The second run finds both statuses already set, so only the first run's two changes
            // may be logged.
            Program.Main(new[] { "USBRON", "USB3GFREE" });

            Assert.Equal(3, Get(Services + "USBSTOR", "Start"));
            Assert.Equal("Ronly", Get(Obvelor, "USBStat"));
            Assert.Equal("Free", Get(Obvelor, "USB3GStat"));
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            // A status that did not exist before is logged as -, which gives "USBStat: - ->
            // Ronly".
            Assert.EndsWith(" - USBStat: - -> Ronly", lines[0]);
            Assert.EndsWith(" - USB3GStat: - -> Free", lines[1]);
        }
    }
}

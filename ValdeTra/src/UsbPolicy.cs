/*
 * Turns response strings into registry changes for removable storage, 3G data cards and an optical
 * status value. For USB, ParseUsb maps a token to a Mode. ApplyUsb then restores any renamed
 * USBSTOR key, sets service Start values, writes the global write-protect flag and per-class deny
 * flags, and records the state name in obvelor. Apply3G does the same restore-then-start step for
 * hwdatacard, while ApplyOptic only records a status. The overloads without an hklm argument open
 * one through Reg.Hklm and dispose it afterwards.
 */
using Microsoft.Win32;

namespace ValdeTra
{
    internal static class UsbPolicy
    {
        /// <summary>
        /// None means no change, and ApplyUsb returns at once for it.
        /// </summary>
        internal enum Mode { None, Block, Free, ReadOnly }

        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private const string Rsd      = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\";

        private static readonly string[] Classes =
        {
            "{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}",  // disk
            "{6AC27878-A6FA-4155-BA85-F98F491D4F33}",  // WPD portable devices
            "{F33FDC04-D1AC-4E8E-9A30-19BBD4B108AE}"   // WPD portable devices
        };

        /// <summary>
        /// Matching is exact and case-sensitive, so any other string, including null, yields None.
        /// </summary>
        internal static Mode ParseUsb(string response)
        {
            switch (response)
            {
                case "USBBLOCK": return Mode.Block;
                case "USBFREE":  return Mode.Free;
                case "USBRON":   return Mode.ReadOnly;
                default:         return Mode.None;
            }
        }

        internal static void ApplyUsb(Mode mode, RegistryKey obvelor)
        {
            using (RegistryKey hklm = Reg.Hklm())
                ApplyUsb(mode, hklm, obvelor);
        }

        internal static void ApplyUsb(Mode mode, RegistryKey hklm, RegistryKey obvelor)
        {
            if (mode == Mode.None) return;

            // The key is restored first because SetStart skips a missing service and would
            // otherwise miss one still stored under its renamed key.
            RestoreRenamed(hklm, "USBSTOR");

            // Start=4 disables, =3 demand start.
            SetStart(hklm, "USBSTOR", mode == Mode.Block ? 4 : 3);

            // UAS devices register under uaspstor, not USBSTOR.
            SetStart(hklm, "uaspstor", mode == Mode.Block ? 4 : 3);

            // CreateSubKey also opens an existing key. WriteProtect is 1 only for ReadOnly; Block
            // and Free both write 0.
            using (RegistryKey k = hklm.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies"))
                k.SetValue("WriteProtect", mode == Mode.ReadOnly ? 1 : 0, RegistryValueKind.DWord);

            // For Block, both Deny_Read and Deny_Write are set. For ReadOnly, only Deny_Write is
            // set and Deny_Read is removed. For Free, the class key is deleted.
            foreach (string g in Classes)
                SetDeny(hklm, g, read: mode == Mode.Block, write: mode != Mode.Free);

            // None never reaches this line, so the three remaining modes map to the three names.
            SetStat(obvelor, "USBStat", mode == Mode.Free ? "Free" : mode == Mode.Block ? "Block" : "Ronly");
        }

        internal static void Apply3G(string response, RegistryKey obvelor)
        {
            using (RegistryKey hklm = Reg.Hklm())
                Apply3G(response, hklm, obvelor);
        }

        internal static void Apply3G(string response, RegistryKey hklm, RegistryKey obvelor)
        {
            bool block = response == "USB3GBLOCK";
            // Any other response returns before the registry is touched.
            if (!block && response != "USB3GFREE") return;

            RestoreRenamed(hklm, "hwdatacard");
            SetStart(hklm, "hwdatacard", block ? 4 : 3);
            SetStat(obvelor, "USB3GStat", block ? "Block" : "Free");
        }

        internal static void ApplyOptic(string response, RegistryKey obvelor)
        {
            // Only the status value changes here; no device policy is written.
            if (response == "USBOPTIKBLOCK") SetStat(obvelor, "USBOptikStat", "Block");
            else if (response == "USBOPTIKFREE") SetStat(obvelor, "USBOptikStat", "Free");
        }

        // Restores a service key that was renamed to <SVC>1 and removes the renamed copy.
        internal static void RestoreRenamed(RegistryKey hklm, string svc)
        {
            using (RegistryKey src = hklm.OpenSubKey(Services + svc + "1"))
            {
                if (src == null) return;
                using (RegistryKey live = hklm.OpenSubKey(Services + svc))
                {
                    // If the live key already exists, the renamed copy is not merged into it; it
                    // is simply deleted below.
                    if (live == null) using (RegistryKey dst = hklm.CreateSubKey(Services + svc)) Copy(src, dst);
                }
            }
            // This line is reached only when the renamed key existed.
            hklm.DeleteSubKeyTree(Services + svc + "1");
        }

        // Recursive copy.
        private static void Copy(RegistryKey src, RegistryKey dst)
        {
            // DoNotExpandEnvironmentNames, together with the copied kind, writes expandable
            // strings back unexpanded, exactly as they were stored.
            foreach (string v in src.GetValueNames())
                dst.SetValue(v, src.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    src.GetValueKind(v));
            foreach (string s in src.GetSubKeyNames())
                using (RegistryKey from = src.OpenSubKey(s))
                using (RegistryKey to = dst.CreateSubKey(s))
                    Copy(from, to);
        }

        private static void SetStat(RegistryKey obvelor, string name, string value)
        {
            // A missing or non-string value reads as null, so it is overwritten and logged as "-".
            string old = obvelor.GetValue(name) as string;
            if (old == value) return;
            obvelor.SetValue(name, value);
            Log.Info(name + ": " + (old ?? "-") + " -> " + value);
        }

        // Absent service is left alone.
        private static void SetStart(RegistryKey hklm, string svc, int start)
        {
            // Equals compares the boxed value, so a stored DWord that already equals start is not
            // rewritten.
            using (RegistryKey s = hklm.OpenSubKey(Services + svc, true))
                if (s != null && !Equals(s.GetValue("Start"), start))
                    s.SetValue("Start", start, RegistryValueKind.DWord);
        }

        private static void SetDeny(RegistryKey hklm, string cls, bool read, bool write)
        {
            // With nothing to deny, the whole class key is removed instead of being left with zero
            // flags.
            if (!read && !write) { hklm.DeleteSubKey(Rsd + cls, throwOnMissingSubKey: false); return; }
            using (RegistryKey k = hklm.CreateSubKey(Rsd + cls))
            {
                SetFlag(k, "Deny_Read", read);
                SetFlag(k, "Deny_Write", write);
            }
        }

        private static void SetFlag(RegistryKey k, string name, bool on)
        {
            // Clearing deletes the value rather than writing 0.
            if (on) k.SetValue(name, 1, RegistryValueKind.DWord);
            else k.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}

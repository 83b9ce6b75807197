using Microsoft.Win32;

namespace ValdeTra
{
    internal static class Reg
    {
        // HKEY_LOCAL_MACHINE in the 64-bit view; the caller disposes it.
        internal static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
    }
}

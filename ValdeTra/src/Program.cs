using Microsoft.Win32;

namespace ValdeTra
{
    internal static class Program
    {
        // Each argument is a policy response as the server sends it, e.g. USBRON or USB3GFREE.
        internal static void Main(string[] args)
        {
            using (RegistryKey hklm = Reg.Hklm())
            using (RegistryKey obvelor = hklm.CreateSubKey(@"SOFTWARE\OBVELOR"))
            {
                foreach (string r in args)
                {
                    UsbPolicy.ApplyUsb(UsbPolicy.ParseUsb(r), obvelor);
                    UsbPolicy.Apply3G(r, obvelor);
                    UsbPolicy.ApplyOptic(r, obvelor);
                }
            }
        }
    }
}

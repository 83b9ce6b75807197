/*
 * Carries seven strings about one detected disk, set once by the constructor and read through
 * get-only properties, so an instance cannot change after it is made. The first constructor
 * parameter, caption, fills DeviceCaption.
 */
namespace LanteNex
{
    /// <summary>Algılanan USB diskin WMI'dan okunan bilgileri.</summary>
    public class DeviceInformation
    {
        public DeviceInformation(string caption, string deviceId, string model, string pnpDeviceId, string signature, string driveLetter, string volumeName)
        {
            DeviceCaption = caption;
            DeviceId = deviceId;
            Model = model;
            PnpDeviceId = pnpDeviceId;
            Signature = signature;
            DriveLetter = driveLetter;
            VolumeName = volumeName;
        }

        public string DeviceCaption { get; }
        public string DeviceId { get; }
        public string Model { get; }
        public string PnpDeviceId { get; }
        public string Signature { get; }
        public string DriveLetter { get; }
        public string VolumeName { get; }
    }
}

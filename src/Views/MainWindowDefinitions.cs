namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// A device type offered for a multi-device firmware update.
    /// </summary>
    public class MultiFirmwareUpdateOptions
    {
        public string DeviceIcon { get; set; }
        public string DeviceDescription { get; set; }
    }

    /// <summary>
    /// What names a device in the lists (the application setting's index).
    /// </summary>
    public static class DEVICE_NAME_DISPLAY
    {
        public const int SHOW_NAME = 0;
        public const int SHOW_HOSTNAME = 1;
        public const int SHOW_NAME_AND_HOSTNAME = 2;
        public const int SHOW_HOSTNAME_AND_NAME = 3;
    }

    /// <summary>
    /// The automatic discovery setting's index; 1 to 5 are the intervals.
    /// </summary>
    public enum DEVICE_DISCOVERY
    {
        DISABLED = 0
    }

    public static class MultiDeviceUpdateAgent
    {
        /// <summary>
        /// Device statuses a multi-device update starts from: idle, or the system error a failed
        /// update leaves. Every other status means the device is busy.
        /// </summary>
        public enum UPDATE_STATUS
        {
            READY = 0,
            UPDATEERR = 4
        }
    }
}

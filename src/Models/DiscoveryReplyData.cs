/*
 * Holds one device's reply to discovery as read from JSON: its type, network address and port,
 * names, model, MAC, firmware and status values. Each of its fourteen public values sits behind a
 * private auto-property. Each setter raises PropertyChanged with its own name, so a bound list of
 * discovered devices refreshes as fields are filled in or changed. The event fires on every
 * assignment, including one that repeats the current value.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace UniversalDeviceApplication.Models
{
    public class DiscoveryReplyData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        int _DeviceType { get; set; }
        /// <summary>
        /// Maps the JSON key containing a space, "Device Type", onto DeviceType; the other
        /// properties match their JSON keys by name.
        /// </summary>
        [JsonProperty(PropertyName = "Device Type")]
        public int DeviceType
        {
            get => _DeviceType;
            set { _DeviceType = value; OnPropertyChanged(nameof(DeviceType)); }
        }
        string _IPaddress { get; set; }
        public string IPaddress
        {
            get => _IPaddress;
            set { _IPaddress = value; OnPropertyChanged(nameof(IPaddress)); }
        }
        /// <summary>
        /// A plain int with no range check, so any number the reply carries, including zero or a
        /// negative, is kept as is.
        /// </summary>
        int _Port { get; set; }
        public int Port
        {
            get => _Port;
            set { _Port = value; OnPropertyChanged(nameof(Port)); }
        }
        string _Name { get; set; }
        public string Name
        {
            get => _Name;
            set { _Name = value; OnPropertyChanged(nameof(Name)); }
        }
        string _Hostname { get; set; }
        public string Hostname
        {
            get => _Hostname;
            set { _Hostname = value; OnPropertyChanged(nameof(Hostname)); }
        }
        string _DeviceNameLine1 { get; set; }
        public string DeviceNameLine1
        {
            get => _DeviceNameLine1;
            set { _DeviceNameLine1 = value; OnPropertyChanged(nameof(DeviceNameLine1)); }
        }
        string _DeviceNameLine2 { get; set; }
        public string DeviceNameLine2
        {
            get => _DeviceNameLine2;
            set { _DeviceNameLine2 = value; OnPropertyChanged(nameof(DeviceNameLine2)); }
        }
        string _Model { get; set; }
        public string Model
        {
            get => _Model;
            set { _Model = value; OnPropertyChanged(nameof(Model)); }
        }
        string _MAC { get; set; }
        /// <summary>
        /// Kept as the raw string from the reply; nothing here parses or normalises it.
        /// </summary>
        public string MAC
        {
            get => _MAC;
            set { _MAC = value; OnPropertyChanged(nameof(MAC)); }
        }
        string _FirmwareVersion { get; set; }
        public string FirmwareVersion
        {
            get => _FirmwareVersion;
            set { _FirmwareVersion = value; OnPropertyChanged(nameof(FirmwareVersion)); }
        }
        int _Status { get; set; }
        public int Status
        {
            get => _Status;
            set { _Status = value; OnPropertyChanged(nameof(Status)); }
        }
        bool _SP2Master { get; set; }
        public bool SP2Master
        {
            get => _SP2Master;
            set { _SP2Master = value; OnPropertyChanged(nameof(SP2Master)); }
        }
        int _UpdateTime { get; set; }
        public int UpdateTime
        {
            get => _UpdateTime;
            set { _UpdateTime = value; OnPropertyChanged(nameof(UpdateTime)); }
        }
        string _FeatureAccessVersion { get; set; }
        public string FeatureAccessVersion
        {
            get => _FeatureAccessVersion;
            set { _FeatureAccessVersion = value; OnPropertyChanged(nameof(FeatureAccessVersion)); }
        }
        /// <summary>
        /// Reads the event into a local before testing it, so an unsubscribe racing with this call
        /// cannot cause a null dereference; with no subscribers nothing happens.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UniversalDeviceApplication.Models
{
    class PacketData
    {
    }

    public class JsonIgnoreSerializationAttribute : Attribute { }

    /// <summary>
    /// Only public instance properties are serialized. Fields and the private backing properties
    /// below never reach the JSON, and neither does anything marked JsonIgnoreSerialization. This
    /// holds only where a serializer is given this resolver.
    /// </summary>
    internal class JsonPropertiesResolver : DefaultContractResolver
    {
        /// <summary>
        /// The same member list drives reading, so marked properties are also not filled from
        /// incoming JSON when this resolver is used.
        /// </summary>
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            return objectType.GetProperties()
                     .Where(pi => !Attribute.IsDefined(pi, typeof(JsonIgnoreSerializationAttribute)))
                     .ToList<MemberInfo>();
        }
    }
    //Acknowledge Packet
    public class AcknowledgePacket
    {
        /// <summary>
        /// Property names are used as JSON keys unchanged, so P_TYPE and PID must keep their exact
        /// spelling and case.
        /// </summary>
        public int P_TYPE { get; set; }
        public int PID { get; set; }
    }
    //Discovery Packet
    public class DiscoveryPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public DiscoveryData P_DATA { get; set; }
    }

    public class DiscoveryData
    {
        public string IPaddress { get; set; }
        /// <summary>
        /// The JSON key is lower case, unlike the other discovery fields.
        /// </summary>
        [JsonProperty("repeated")]
        public bool Repeated { get; set; }
    }
    //Discovery Reply Packet
    public class DiscoveryReplyPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public DiscoveryReplyData P_DATA { get; set; }

    }

    public class DiscoveryReplyData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Being private, these backing properties are skipped both by the custom resolver and by
        /// the default one.
        /// </summary>
        private int _DeviceType { get; set; }
        /// <summary>
        /// The wire name contains a space, so renaming the property leaves the JSON mapping intact,
        /// but changing this string breaks the match with the device's field.
        /// </summary>
        [JsonProperty(PropertyName = "Device Type")]
        public int DeviceType
        {
            get { return _DeviceType;}
            set    {      _DeviceType = value;    OnPropertyChanged("DeviceType");    }
        }

        private string _IPaddress { get; set; }
        public string IPaddress
        {
            get { return _IPaddress; }
            set { _IPaddress = value; OnPropertyChanged("IPaddress"); }
        }

        private int _Port { get; set; }
        public int Port
        {
            get { return _Port; }
            set { _Port = value; OnPropertyChanged("Port"); }
        }

        private string _Name { get; set; }
        public string Name
        {
            get { return _Name; }
            set { _Name = value; OnPropertyChanged("Name"); }
        }
        /// <summary>
        /// The name passed must match the property name exactly, or WPF bindings on that property
        /// will not update.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler first means a listener that unsubscribes between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
    //Configuration Packet
    public class ConfigPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public ConfigData P_DATA { get; set; }
    }

    public class ConfigData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Title { get; set; }
        public ObservableCollection<ConfigSettings> Settings {get;set;}
        /// <summary>
        /// Sections nest ConfigData inside ConfigData to any depth, so a tree of sections
        /// serializes recursively.
        /// </summary>
        public ObservableCollection<ConfigData> Sections { get; set; }

        /// <summary>
        /// Commands is kept out of the JSON, but Title, Settings, Sections, Region, Zone,
        /// IsSelected and ParentTitle are still written.
        /// </summary>
        [JsonIgnoreSerialization]
        public List<int> Commands { get; set; }

        public string Region { get; set; }
        public string Zone { get; set; }

        private bool _isSelected { get; set; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private string _parentTitle { get; set; }
        public string ParentTitle
        {
            get { return _parentTitle; }
            set { _parentTitle = value; OnPropertyChanged("ParentTitle"); }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class ConfigSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// New settings start editable and valid. Editable and IsValidData are never read from JSON
        /// under the resolver, so they keep these values until code sets them.
        /// </summary>
        private bool _editable = true;
        private bool _isValidData = true;

        public string         Ident      { get; set; }
        /// <summary>
        /// Label, Datatype, Validate, List, Min, Max, Inc and AllowCopy describe how to show and
        /// check a value. Under the resolver a setting is written as Ident and Value only.
        /// </summary>
        [JsonIgnoreSerialization]
        public string         Label      { get; set; }
        [JsonIgnoreSerialization]
        public int            Datatype { get; set; }

        private string        _value { get; set; }
        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged("Value"); }
        }

        [JsonIgnoreSerialization]
        public string         Validate   { get; set; }
        [JsonIgnoreSerialization]
        public ObservableCollection<ConfigSettingsList> List { get; set; }

        [JsonIgnoreSerialization]
        public int            Min      { get; set; }

        [JsonIgnoreSerialization]
        public int            Max      { get; set; }

        [JsonIgnoreSerialization]
        public int            Inc        { get; set; }

        [JsonIgnoreSerialization]
        public bool           AllowCopy  { get; set; }

        [JsonIgnoreSerialization]
        public bool Editable
        {
            get { return _editable; }
            set { _editable = value; OnPropertyChanged("Editable"); }
        }

        [JsonIgnoreSerialization]
        public bool IsValidData
        {
            get { return _isValidData; }
            set {_isValidData = value; OnPropertyChanged("IsValidData"); }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class ConfigSettingsList
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }
    //Status Packet
    public class StatusPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public StatusData P_DATA { get; set; }
    }

    public class StatusData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public bool NeedsReboot { get; set; }
        public string Title { get; set; }
        public ObservableCollection<StatusStatus> Status { get; set; }
        /// <summary>
        /// Status sections nest the same way as configuration sections.
        /// </summary>
        public ObservableCollection<StatusData> Sections { get; set; }

        private bool _isSelected { get; set; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private string _parentTitle { get; set; }
        public string ParentTitle
        {
            get { return _parentTitle; }
            set { _parentTitle = value; OnPropertyChanged("ParentTitle"); }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class StatusStatus
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }
    //Command Packet
    public class CommandPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public CommandData P_DATA { get; set; }

    }

    public class CommandData
    {
        public int CMD { get; set; }
        public CommandDataSettings CMD_DATA { get; set; }

    }

    public class CommandDataSettings
    {
        public bool Reboot { get; set; }
        public string UN { get; set; }
        public string PW { get; set; }
        public bool Enable { get; set; }
        public string IPaddress { get; set; }
        public int Port { get; set; }
        public int Size { get; set; }
        /// <summary>
        /// The long type leaves room for checksums beyond the int range.
        /// </summary>
        public long CSUM { get; set; }
        public int Time { get; set; }
        public string Region { get; set; }
        public string Zone { get; set; }
    }
    //AUTH Packet
    public class AuthPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public AuthData P_DATA { get; set; }
    }

    public class AuthData
    {
        public int Status { get; set; }
    }
    //Key Packet
    public class KeyPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public KeyData P_DATA { get; set; }
    }

    public class KeyData
    {
        public string Key { get; set; }
    }
    //Message Packet
    public class MessagePacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public MessageData P_DATA { get; set; }
    }

    public class MessageData
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public int Type { get; set; }
    }

    internal class TimeZones
    {
    }

    public class LocalTimeZone
    {
        public string ZoneName { get; set; }
        public string Notes{ get; set; }
    }

    public class Regions
    {
        public string Name { get; set; }
        public ObservableCollection<LocalTimeZone> Zone { get; set; }
    }

    public class CustomTimeZones
    {
        public ObservableCollection<Regions> Region { get; set; }
    }
}

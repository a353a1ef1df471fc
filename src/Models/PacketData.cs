/*
 * Defines the JSON shapes of the packets exchanged with devices. Every packet class pairs a
 * numeric P_TYPE and a PID with a P_DATA payload of its own type, except the acknowledge, which
 * has no payload. The two enums give the numbers that go into P_TYPE and into a command's CMD. A
 * contract resolver narrows serialization to public properties not marked with the marker
 * attribute. The time-zone classes nest regions that hold zones in observable collections.
 */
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

    /// <summary>
    /// The P_TYPE of a packet. An acknowledge is P_TYPE 1, as NetworkComm sends it.
    /// </summary>
    public enum PacketTypes : short
    {
        /// <summary>
        /// The packet classes store P_TYPE as int while this enum is backed by short, so a value
        /// needs an explicit cast each way, for example (int)PacketTypes.STATUS gives 5.
        /// </summary>
        CMD_NAK = 0,
        CMD_ACK = 1,
        DISCOVERY = 2,
        DISC_RPLY = 3,
        CONFIGURATION = 4,
        STATUS = 5,
        COMMAND = 6,
        AUTH = 8,
        KEY = 9,
        MESSAGE = 10
    }

    /// <summary>
    /// The CMD of a command packet. A firmware file goes with the update command.
    /// </summary>
    public enum CommandsCodes : ushort
    {
        CMD_REBOOT = 1,
        CMD_SET_USERPASS = 2,
        CMD_ENABLE_DISABLE = 3,
        CMD_LOGIN = 4,
        CMD_LOGOUT = 5,
        CMD_UPDATE = 6,
        /// <summary>
        /// This alias shares the value 6 with CMD_UPDATE, so casting 6 to this enum and calling
        /// ToString may print either name; compare values rather than names.
        /// </summary>
        FIRMWARE_UPDATE = CMD_UPDATE,
        CMD_SET_TIME = 7,
        CMD_SET_TIMEZONE = 8,
        SP2_MUTUAL_CONFIG = 9,
        CMD_CLEAR_USERPINS = 10,
        ENTRY_STATION_LEFT_IMAGE = 11,
        ENTRY_STATION_RIGHT_IMAGE = 12,
        CMD_SNAPSHOT_DOWNLOAD = 13,
        CMD_SPEAKERCALIBRATION = 14,
        CMD_SPEAKERCALIBRATION_A = 15,
        CMD_SPEAKERCALIBRATION_B = 16,
        CMD_FACTORYRESET = 17,
        CMD_CREATE_CSR = 18,
        CERTIFICATE_UPLOAD = 19,
        CMD_DUMP_LOGS = 20,
        UPLOAD_WAV_FILE = 21,
        CMD_FIRMWARE_UPDATE_REQUEST = 22,
        CMD_SP2_LOCATE = 23
    }

    /// <summary>
    /// Has no members and does nothing alone; it only takes effect when the resolver below checks
    /// for it with Attribute.IsDefined.
    /// </summary>
    public class JsonIgnoreSerializationAttribute : Attribute { }

    internal class JsonPropertiesResolver : DefaultContractResolver
    {
        /// <summary>
        /// Builds the member list from GetProperties(), which returns public properties only, so
        /// fields and non-public properties are never serialized, and any property carrying the
        /// marker attribute is dropped.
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
        /// Holds a PacketTypes value as a plain int, for example 1 for an acknowledge.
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
        /// Maps this property to the lowercase JSON key "repeated"; the other properties keep their
        /// C# names, since the default resolver does not rename them.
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

    //Configuration Packet
    public class ConfigPacket
    {
        public int P_TYPE { get; set; }
        public int PID { get; set; }
        public ConfigData P_DATA { get; set; }
    }

    /// <summary>
    /// A Value and Label pair for one configuration setting; the class's name suggests a list, but
    /// it holds a single entry.
    /// </summary>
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
        /// <summary>
        /// Holds a CommandsCodes value as an int; for example, 6 names the update command.
        /// </summary>
        public int CMD { get; set; }
        /// <summary>
        /// One flat settings object serves every command: each command fills only the fields it
        /// uses. With default serializer settings, the unused ones are still written out as false,
        /// 0 or null.
        /// </summary>
        public CommandDataSettings CMD_DATA { get; set; }

    }

    public class CommandDataSettings
    {
        /// <summary>
        /// The device side reads these names as JSON keys, so renaming a property here changes the
        /// packet format.
        /// </summary>
        public bool Reboot { get; set; }
        public string UN { get; set; }
        public string PW { get; set; }
        public bool Enable { get; set; }
        public string IPaddress { get; set; }
        public int Port { get; set; }
        public int Size { get; set; }
        public long CSUM { get; set; }
        public int Time { get; set; }
        public string Region { get; set; }
        public string Zone { get; set; }
        public string Filename { get; set; }
        public bool CheckFileExists { get; set; }
        public string CompanyName { get; set; }
        public string CompanyDivision { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string Locality { get; set; }
        public string DomainName1 { get; set; }
        public string DomainName2 { get; set; }
        public string DomainName3 { get; set; }
        public string DomainName4 { get; set; }
        public string CertIPaddress { get; set; }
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
        /// <summary>
        /// ObservableCollection raises change notifications when items are added or removed, so a
        /// bound view tracks edits to a region's zone list.
        /// </summary>
        public ObservableCollection<LocalTimeZone> Zone { get; set; }
    }

    public class CustomTimeZones
    {
        /// <summary>
        /// The top of the time-zone tree: regions, each holding its zones.
        /// </summary>
        public ObservableCollection<Regions> Region { get; set; }
    }
}

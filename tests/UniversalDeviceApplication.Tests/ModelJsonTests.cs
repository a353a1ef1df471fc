/*
 * Checks how the model classes map to JSON through Newtonsoft.Json. It covers a discovery reply's
 * spaced "Device Type" key, both read and written, and the lower-case "repeated" key. It also
 * covers JsonPropertiesResolver leaving out marked members on both write and read, and a null
 * setting value read back as an empty string. Each test builds its objects or JSON text inline and
 * inspects the result through JObject or the typed properties.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalDeviceApplication.Models;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    public class ModelJsonTests
    {
        [Fact]
        public void DiscoveryReplyReadsAndWritesTheSpacedDeviceTypeKey()
        {
            // The nested P_DATA object carries "Device Type" with a space. Reading 1 into
            // DeviceType shows the property is bound to that spaced key.
            var packet = JsonConvert.DeserializeObject<DiscoveryReplyPacket>(
                "{\"P_TYPE\":3,\"PID\":7,\"P_DATA\":{\"Device Type\":1,\"IPaddress\":\"127.0.0.2\",\"Port\":5000,\"Name\":\"Lobby\"}}");

            Assert.Equal(1, packet.P_DATA.DeviceType);
            Assert.Equal("Lobby", packet.P_DATA.Name);
            JObject written = JObject.Parse(JsonConvert.SerializeObject(packet.P_DATA));
            Assert.Equal(1, (int)written["Device Type"]);
            // Writing must use only the spaced key, so the unspaced property name must be absent
            // from the output.
            Assert.Null(written["DeviceType"]);
        }

        [Fact]
        public void DiscoveryDataUsesTheLowerCaseRepeatedKey()
        {
            string json = JsonConvert.SerializeObject(new DiscoveryData { IPaddress = "127.0.0.1", Repeated = true });

            Assert.Contains("\"repeated\":true", json);
        }

        [Fact]
        public void ResolverLeavesOutMarkedMembersAndKeepsTheRest()
        {
            var config = new ConfigData
            {
                Title = "Network",
                Commands = new List<int> { 1, 2 },
                Settings = new ObservableCollection<ConfigSettings> { new ConfigSettings { Ident = "ip", Value = "10" } }
            };
            var settings = new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore };

            JObject written = JObject.Parse(JsonConvert.SerializeObject(config, settings));

            // Commands is set to a non-null list, so its absence cannot come from
            // NullValueHandling.Ignore. It shows the resolver dropped the member.
            Assert.Null(written["Commands"]);
            Assert.Equal("Network", (string)written["Title"]);
            Assert.Equal("ip", (string)written["Settings"][0]["Ident"]);
            Assert.Null(written["_isSelected"]);

            // Reading with the same settings ignores the Commands array that is present in the
            // text, so the property stays null.
            ConfigData readBack = JsonConvert.DeserializeObject<ConfigData>("{\"Title\":\"A\",\"Commands\":[3]}", settings);
            Assert.Null(readBack.Commands);
        }

        [Fact]
        public void NullSettingValueIsReadBackAsEmpty()
        {
            ConfigSettings setting = JsonConvert.DeserializeObject<ConfigSettings>("{\"Ident\":\"name\",\"Value\":null}");

            Assert.Equal("", setting.Value);
        }
    }
}

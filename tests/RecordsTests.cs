/*
 * Checks the JSON shape and derived values of the record types. Counter settings are read from
 * JSON, omitted fields take their defaults, FsLogix usage is a whole percent, and serialized host
 * information carries the entry assembly version and an AdvancedEp object.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Websockets;
using Xunit;

namespace Tests
{
    public class RecordsTests
    {
        [Fact]
        public void MetricConfigurationReadsItsCountersFromJson()
        {
            // The second counter leaves out Counter and PropertyName, so the test depends only on
            // its explicit Enabled value.
            var configuration = JsonConvert.DeserializeObject<MetricConfiguration>(
                "{\"PerformanceCounters\":[{\"Category\":\"Processor\",\"Counter\":\"% Processor Time\",\"PropertyName\":\"ProcessorUsage\",\"InstanceMatch\":2}," +
                "{\"Category\":\"Memory\",\"Enabled\":false}]}");

            var processor = configuration.PerformanceCounters[0];
            // Enabled is absent from the first counter's JSON, so the expected true is its
            // default.
            Assert.Equal(("Processor", "% Processor Time", "ProcessorUsage", 2, true),
                (processor.Category, processor.Counter, processor.PropertyName, processor.InstanceMatch, processor.Enabled));
            Assert.False(configuration.PerformanceCounters[1].Enabled);
        }

        [Fact]
        public void FsLogixUsageIsTheWholePercentUsed()
        {
            // 200 of 300 used is 66.67 percent, so the expected 66 shows that the fraction is
            // dropped rather than rounded.
            Assert.Equal(66, new FsLogixDataClass { Capacity = 300, FreeSpace = 100 }.Usage);
            // A zero capacity is expected to give 1 instead of a division error.
            Assert.Equal(1, new FsLogixDataClass { Capacity = 0 }.Usage);
        }

        [Fact]
        public void SessionHostInformationJsonCarriesTheProgramVersion()
        {
            var json = JObject.Parse(JsonConvert.SerializeObject(new SessionHostInformation { Name = "host", AdvancedEp = new Agent.AdvancedEpData() }));

            // The version is compared with the entry assembly of whatever process runs the test.
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version.ToString(), (string)json["HydraAgentVersion"]);
            Assert.Equal(JTokenType.Object, json["AdvancedEp"].Type);
        }
    }
}

/*
 * Describes the performance counters to sample, each linking a category and counter to the
 * property name it fills, with its JSON keys mapped by name.
 */
using Newtonsoft.Json;

namespace Websockets
{
    public class MetricConfiguration
    {
        public PerformanceCounter[] PerformanceCounters { get; set; }

        public class PerformanceCounter
        {
            [JsonProperty("Category")]
            public string Category { get; set; }

            [JsonProperty("Counter")]
            public string Counter { get; set; }

            [JsonProperty("PropertyName")]
            public string PropertyName { get; set; }

            [JsonProperty("InstanceMatch")]
            public int InstanceMatch { get; set; }

            /// <summary>
            /// Stays true when Newtonsoft leaves it unset.
            /// </summary>
            public bool Enabled { get; set; } = true;
        }
    }
}

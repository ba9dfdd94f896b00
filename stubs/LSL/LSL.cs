// Stand-in for the Lab Streaming Layer C# binding, which no package registry reachable here
// serves. It holds only what the emulator calls: a stream description and an outlet that
// appends every pushed sample as one line of ';'-separated values to "<stream name>.csv" in the
// working folder, instead of sending it over the network.
using System.Globalization;
using System.IO;
using System.Linq;

namespace LSL
{
    public class liblsl
    {
        public class StreamInfo
        {
            internal readonly string name;

            public StreamInfo(string name, string type, int channel_count)
            {
                this.name = name;
            }
        }

        public class StreamOutlet
        {
            private readonly StreamInfo info;

            public StreamOutlet(StreamInfo info)
            {
                this.info = info;
            }

            public void push_sample(float[] data)
            {
                string line = string.Join(";", data.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                File.AppendAllText(info.name + ".csv", line + "\n");
            }
        }
    }
}

/*
 * Checks the emulator's startup and shutdown and its push command. Cmd 15 is answered with Data 4,
 * even when its body arrives in two writes. The emulator writes default settings and script files
 * into an empty working folder and exits with code 0 on Cmd 66. Each Cmd 89 adds one eight-channel
 * sample to the CSV the LSL outlet writes.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsoleApp1.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartServesTheClientWritesDefaultFilesAndStopsOnCmd66()
        {
            using (var emulator = new EmulatorProcess())
            {
                emulator.Send(15);
                Assert.Equal("{\"Data\":4,\"Cmd\":15}", emulator.Receive());
                // The body arrives in two writes 500 ms apart, so this reply shows that the
                // program waits for the rest of the packet.
                emulator.Send("{\"Cmd\":15}", 500);
                Assert.Equal("{\"Data\":4,\"Cmd\":15}", emulator.Receive());
                Assert.Contains("Waiting connection...", emulator.Output);
                Assert.Contains("Windows = 8", emulator.Output);

                var nsSettings = JObject.Parse(File.ReadAllText(Path.Combine(emulator.WorkDir, "ns_settings.json")));
                // The default settings hold eight properties, all zero; the default script has 51
                // lines, six of them "stop".
                Assert.Equal(8, nsSettings.Count);
                Assert.All(nsSettings.Properties(), p => Assert.Equal(0.0, (double)p.Value));
                string[] script = File.ReadAllLines(Path.Combine(emulator.WorkDir, "cmds.txt"));
                Assert.Equal(51, script.Length);
                Assert.Equal("kick:1,1,0,0.1,0.2,0.3", script[0]);
                Assert.Equal(6, script.Count(line => line == "stop"));

                emulator.Send(66);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                // The process must end by itself within 10 s with exit code 0.
                Assert.True(emulator.Process.WaitForExit(10000));
                Assert.Equal(0, emulator.Process.ExitCode);
            }
        }

        [Fact]
        public void EachPushWritesOneEightChannelSampleOfThePushCount()
        {
            using (var emulator = new EmulatorProcess())
            {
                emulator.Send(89);
                emulator.Send(89);
                // A push has no reply; Cmd 15 after it answers once both pushes are handled.
                emulator.Send(15);
                emulator.Receive();

                // Each push fills all eight channels with the count of pushes so far, 1 and then
                // 2; the file takes its name from the outlet's stream name.
                Assert.Equal(new[] { "1;1;1;1;1;1;1;1", "2;2;2;2;2;2;2;2" },
                    File.ReadAllLines(Path.Combine(emulator.WorkDir, "NeuroServerEmulator.csv")));
            }
        }
    }
}

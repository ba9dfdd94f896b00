/*
 * Checks how the emulator plays its cmds.txt script. Cmd 7 is answered with a window count; then
 * the script lines are played in order, kicks as Cmd 8 window packets and problems as Cmd 255
 * packets, until a "stop" line, where a bare Cmd 4 closes the group. Each test either writes its
 * own script through the startup callback or reads the default script the emulator wrote into its
 * working folder.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsoleApp1.Tests
{
    public class ScriptTests
    {
        private static EmulatorProcess StartWithScript(params string[] lines) =>
            new EmulatorProcess(dir => File.WriteAllLines(Path.Combine(dir, "cmds.txt"), lines));

        /// <summary>
        /// Id must always be 1, and any field not given is expected to be 0; DeepEquals needs the
        /// exact numbers, so 0.5 in the script must come back as 0.5.
        /// </summary>
        private static void AssertWindow(JObject packet, int acc, int pwr, int aph = 0, double realAccuracy = 0, double muC3 = 0, double muC4 = 0)
        {
            Assert.Equal(8, (int)packet["Cmd"]);
            var expected = new JObject
            {
                ["Id"] = 1, ["Acc"] = acc, ["Pwr"] = pwr, ["Aph"] = aph,
                ["RealAccuracy"] = realAccuracy, ["MuC3"] = muC3, ["MuC4"] = muC4,
            };
            Assert.True(JToken.DeepEquals(expected, packet["Data"]), packet.ToString());
        }

        /// <summary>Sends Cmd 7 and checks the window count that answers it.</summary>
        internal static void AskWindows(EmulatorProcess emulator)
        {
            emulator.Send(7);
            Assert.Equal("{\"Data\":8,\"Cmd\":5}", emulator.Receive());
        }

        [Fact]
        public void WindowsPlayTheFirstGroupOfTheDefaultScript()
        {
            using (var emulator = new EmulatorProcess())
            {
                AskWindows(emulator);
                string[] script = File.ReadAllLines(Path.Combine(emulator.WorkDir, "cmds.txt"));
                foreach (string line in script.TakeWhile(l => l != "stop"))
                {
                    // For "kick:1,1,0,0.1,0.2,0.3", v is {1, 1, 0, 0.1, 0.2, 0.3}, taken in order
                    // as Acc, Pwr, Aph, RealAccuracy, MuC3 and MuC4.
                    double[] v = line.Substring("kick:".Length).Split(',').Select(double.Parse).ToArray();
                    AssertWindow(emulator.ReceiveJson(), (int)v[0], (int)v[1], (int)v[2], v[3], v[4], v[5]);
                }
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
            }
        }

        [Fact]
        public void BrokenLinesReplayTheLastGoodCommandOnceAndTheScriptGoesOn()
        {
            // wait:200 sends nothing, and the script has no stop, so it plays on to its last line.
            using (var emulator = StartWithScript("bogus", "wait:200", "problems:7", "bogus", "kick:1,2,0,0.5,0.6,0.7", "kick:x", "good"))
            {
                AskWindows(emulator);
                // The first bogus, with no good line before it, is skipped.
                Assert.Equal("{\"Data\":7,\"Cmd\":255}", emulator.Receive());
                // bogus: problems:7 again.
                Assert.Equal("{\"Data\":7,\"Cmd\":255}", emulator.Receive());
                AssertWindow(emulator.ReceiveJson(), 1, 2, 0, 0.5, 0.6, 0.7);
                // kick:x: the kick before it again.
                AssertWindow(emulator.ReceiveJson(), 1, 2, 0, 0.5, 0.6, 0.7);
                // After the script lines, eight windows with Acc 4, Pwr 5 and all else zero
                // arrive, then nothing more for 2.5 s.
                for (int i = 0; i < 8; i++)
                    AssertWindow(emulator.ReceiveJson(), 4, 5);
                Assert.False(emulator.HasPacketWithin(2500));
            }
        }

        [Fact]
        public void PauseMovesToTheNextGroupAndStartGameRewinds()
        {
            using (var emulator = StartWithScript(
                "kick:1,1,0,0,0,0", "kick:9,9,0,0,0,0", "stop",
                "kick:2,2,0,0,0,0", "stop",
                "kick:3,3,0,0,0,0", "stop"))
            {
                // Paused in the middle of the first group.
                AskWindows(emulator);
                // Cmd 99 in mid-group is acknowledged and the rest of the group (9,9) is never
                // sent; the next Cmd 7 starts the second group.
                AssertWindow(emulator.ReceiveJson(), 1, 1);
                emulator.Send(99);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());

                // Paused after the second group played to its stop.
                AskWindows(emulator);
                AssertWindow(emulator.ReceiveJson(), 2, 2);
                // A group that reached its stop sends its own Cmd 4; the Cmd 99 after it still
                // gets an acknowledgement and does not skip the third group.
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                emulator.Send(99);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());

                AskWindows(emulator);
                AssertWindow(emulator.ReceiveJson(), 3, 3);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());

                // Cmd 1 rewinds to the first group, which now plays both of its windows.
                emulator.Send(1);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                AskWindows(emulator);
                AssertWindow(emulator.ReceiveJson(), 1, 1);
                AssertWindow(emulator.ReceiveJson(), 9, 9);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
            }
        }
    }
}

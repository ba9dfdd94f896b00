/*
 * Presses function keys on the X display through xdotool while the emulator plays windows, and
 * checks the Cmd 255 fault packets each key produces, their order and their timing. Each scenario
 * first asks for windows so that a key always lands while the script is playing. A silence of 2.5
 * s after a fault shows that the windows stopped and that a 300 ms hold counted as one press.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleApp1.Tests
{
    /// <summary>Function keys, pressed on the X display; run under xvfb-run.</summary>
    public class KeyTests
    {
        /// <summary>Starts the default script and waits for its first window.</summary>
        private static void StartWindows(EmulatorProcess emulator)
        {
            ScriptTests.AskWindows(emulator);
            // The first Cmd 8 window after the count reply proves the script is playing before any
            // key goes down.
            Assert.Equal(8, (int)emulator.ReceiveJson()["Cmd"]);
        }

        [Fact]
        public void FaultKeysStopTheWindowsAndReportOnceAPress()
        {
            using (var emulator = new EmulatorProcess())
            {
                StartWindows(emulator);
                EmulatorProcess.PressKey("F5");
                Assert.Equal("{\"Data\":3,\"Cmd\":255}", emulator.Receive());
                Assert.False(emulator.HasPacketWithin(2500));

                EmulatorProcess.PressKey("F6");
                // PressKey returns only after the key is released, so the clock measures from the
                // release until the second packet of the pair arrives.
                var clock = Stopwatch.StartNew();
                Assert.Equal("{\"Data\":3,\"Cmd\":255}", emulator.Receive());
                Assert.Equal("{\"Data\":4,\"Cmd\":255}", emulator.Receive());
                Assert.InRange(clock.ElapsedMilliseconds, 3500, 5500);

                // AskWindows expects its count reply as the very next packet, so no window from
                // before F6 can still be queued here.
                StartWindows(emulator);
                EmulatorProcess.PressKey("F7");
                Assert.Equal("{\"Data\":5,\"Cmd\":255}", emulator.Receive());
                Assert.False(emulator.HasPacketWithin(2500));
            }
        }

        [Fact]
        public void OutageKeySuspendsTheWindowsAndTheyGoOnAfterRestore()
        {
            using (var emulator = new EmulatorProcess())
            {
                StartWindows(emulator);
                EmulatorProcess.PressKey("F8");
                var clock = Stopwatch.StartNew();
                Assert.Equal("{\"Data\":3,\"Cmd\":255}", emulator.Receive());
                Assert.Equal("{\"Data\":0,\"Cmd\":255}", emulator.Receive());
                Assert.InRange(clock.ElapsedMilliseconds, 3500, 5500);

                // The first window came before the press; the rest of the group follows in order.
                string[] script = File.ReadAllLines(Path.Combine(emulator.WorkDir, "cmds.txt"));
                // Skip(1) drops the window already taken by StartWindows, and TakeWhile ends at
                // the first "stop", the end of the group.
                foreach (string line in script.Skip(1).TakeWhile(l => l != "stop"))
                {
                    var window = emulator.ReceiveJson()["Data"];
                    // Substring takes the three characters after "kick:", e.g. "1,1" from
                    // "kick:1,1,0,0.1,0.2,0.3", which matches "Acc,Pwr" only while both values are
                    // single digits.
                    Assert.Equal(line.Substring("kick:".Length, 3), $"{window["Acc"]},{window["Pwr"]}");
                }
                // The Cmd 4 follows the group's last window, where the script reaches its stop.
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                Assert.Contains("Connection restored!", emulator.Output);
            }
        }
    }
}

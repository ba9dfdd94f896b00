/*
 * Sends one command at a time to a freshly started emulator and checks each reply: bare
 * acknowledgements, the thresholds read from ns_settings.json, the fixed DL parameters, a baseline
 * recording built from a generated data.csv, the timing of the eye baselines and two metadata
 * packets. Commands that need input files get them written before the process starts, through the
 * EmulatorProcess callback or beside the executable.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsoleApp1.Tests
{
    public class RequestTests
    {
        [Fact]
        public void PlainRequestsAreAcknowledged()
        {
            using (var emulator = new EmulatorProcess())
            {
                // Each command must be answered with a bare Cmd 4 before the next is sent, so a
                // reply cannot be credited to the wrong command.
                foreach (int cmd in new[] { 1, 17, 18, 20, 9, 13, 14, 12, 6 })
                {
                    emulator.Send(cmd);
                    Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                }
            }
        }

        [Fact]
        public void ThresholdsComeFromNsSettings()
        {
            var values = new JObject
            {
                ["error_code"] = 7, ["mean_muc3"] = 1.5, ["stddev_muC3"] = 2.5, ["mean_muc4"] = 3.5,
                ["stddev_muC4"] = 4.5, ["mean_accuracy"] = 5.5, ["stddev_accuracy"] = 6.5, ["min_accuracy"] = 7.5,
            };
            // The callback writes the file before the program starts, so it reads these values
            // instead of the all-zero defaults it writes into an empty folder.
            using (var emulator = new EmulatorProcess(dir => File.WriteAllText(Path.Combine(dir, "ns_settings.json"), values.ToString())))
            {
                emulator.Send(16);
                var reply = emulator.ReceiveJson();

                Assert.Equal(16, (int)reply["Cmd"]);
                // The snake_case keys of the file come back under PascalCase names, while
                // error_code keeps its own name.
                var expected = new JObject
                {
                    ["error_code"] = 7, ["MeanMuc3"] = 1.5, ["StddevMuC3"] = 2.5, ["MeanMuc4"] = 3.5,
                    ["StddevMuC4"] = 4.5, ["MeanAccuracy"] = 5.5, ["StddevAccuracy"] = 6.5, ["MinAccuracy"] = 7.5,
                };
                // DeepEquals compares the whole object, so an extra or missing property fails too;
                // the message shows what actually arrived.
                Assert.True(JToken.DeepEquals(expected, reply["Data"]), reply["Data"].ToString());
            }
        }

        [Fact]
        public void DlParametersAreSent()
        {
            using (var emulator = new EmulatorProcess())
            {
                emulator.Send(21);
                var reply = emulator.ReceiveJson();

                Assert.Equal(21, (int)reply["Cmd"]);
                var data = reply["Data"];
                // All five lists must be exactly 1 to 5, in that order.
                foreach (var list in new[] { "C3Thresholds", "C4Thresholds", "AccuracyThresholds", "PowerCoefficients", "AccuracyCoefficients" })
                    Assert.Equal(new double[] { 1, 2, 3, 4, 5 }, data[list].ToObject<double[]>());
                Assert.Equal(4.0, (double)data["ThresholdAlpha"]);
                Assert.Equal(5.0, (double)data["PZMovMeanOpen"]);
                Assert.Equal(5.0, (double)data["PZMovMeanClosed"]);
                Assert.Equal(6.0, (double)data["PZStdDevOpen"]);
                Assert.Equal(6.0, (double)data["PZStdDevClosed"]);
            }
        }

        [Fact]
        public void BaselineRawDataSendsTheRecordingSampleBySample()
        {
            // Channel c of row i holds i * 10 + c, so every value tells its row and channel.
            string dataCsv = Path.Combine(EmulatorProcess.AppDir, "data.csv");
            // The file goes beside the executable rather than into the working folder, and the
            // finally block deletes it so no later test in the shared AppDir finds it.
            File.WriteAllLines(dataCsv, Enumerable.Range(0, 17000)
                .Select(i => string.Join(";", Enumerable.Range(0, 5).Select(c => i * 10 + c))));
            try
            {
                using (var emulator = new EmulatorProcess())
                {
                    emulator.Send(19);
                    // The longer timeout covers a reply that carries 30514 rows of five floats.
                    var reply = emulator.ReceiveJson(30000);

                    Assert.Equal(19, (int)reply["Cmd"]);
                    // The open and the closed baseline must be identical.
                    Assert.True(JToken.DeepEquals(reply["Data"]["BaselineOpen"], reply["Data"]["BaselineClose"]));
                    var raw = reply["Data"]["BaselineOpen"];
                    float[] data = raw["data"].ToObject<float[]>();
                    Assert.Equal(5, (int)raw["cols"]);
                    // 30514 rows is more than the 17000 in the file, so the recording has to wrap
                    // around to its start.
                    Assert.Equal(30514, (int)raw["rows"]);
                    Assert.Equal(30514 * 5, data.Length);
                    for (int sample = 0; sample < 30514; sample++)
                    {
                        // Sample 17000 maps back to row 0 and sample 30513 to row 13513; one wrap
                        // is enough because 30514 is less than 34000.
                        int row = sample < 17000 ? sample : sample - 17000;
                        for (int c = 0; c < 5; c++)
                            Assert.Equal(row * 10 + c, data[sample * 5 + c]);
                    }
                }
            }
            finally
            {
                File.Delete(dataCsv);
            }
        }

        [Fact]
        public void OpenEyeBaselineIsAcknowledgedAfterThreeSeconds()
        {
            using (var emulator = new EmulatorProcess())
            {
                // A pause before it does not silence the baseline.
                emulator.Send(99);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                // The clock starts after the pause is acknowledged, so the range covers only the
                // time from sending Cmd 10 until its reply.
                var clock = Stopwatch.StartNew();
                emulator.Send(10);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                Assert.InRange(clock.ElapsedMilliseconds, 2800, 4500);
            }
        }

        [Fact]
        public void ClosedEyeBaselineIsAcknowledgedThenSendsItsMetadata()
        {
            using (var emulator = new EmulatorProcess())
            {
                // A pause before it does not silence the baseline.
                emulator.Send(99);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                var clock = Stopwatch.StartNew();
                emulator.Send(11);
                Assert.Equal("{\"Cmd\":4}", emulator.Receive());
                Assert.InRange(clock.ElapsedMilliseconds, 2800, 4500);

                var metadata = emulator.ReceiveJson();
                // The metadata must come about three seconds after the acknowledgement, 5.8 to 7.5
                // s after the same start.
                Assert.InRange(clock.ElapsedMilliseconds, 5800, 7500);
                Assert.Equal(2, (int)metadata["Cmd"]);
                Assert.Equal("1", (string)metadata["Data"]["Meta"]["key"]);
                Assert.Equal(250.0, (double)metadata["Data"]["Meta"]["sampleRate"]);
            }
        }

        [Fact]
        public void StopGameSendsTheGameMetadata()
        {
            using (var emulator = new EmulatorProcess())
            {
                emulator.Send(2);
                var reply = emulator.ReceiveJson();

                Assert.Equal(2, (int)reply["Cmd"]);
                // These fixed strings are compared exactly as the emulator sends them.
                Assert.Equal("i am key", (string)reply["Data"]["Meta"]["key"]);
                Assert.Equal("one", (string)reply["Data"]["Filesinfo"]["Metafile"]);
                Assert.Equal("two", (string)reply["Data"]["Filesinfo"]["Rawfile"]);
            }
        }
    }
}

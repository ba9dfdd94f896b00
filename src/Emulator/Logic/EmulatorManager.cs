/*
 * Emulates a device server that answers JSON command packets over the connection held by
 * DataSender and publishes samples to an 8-channel LSL outlet. The constructor loads or creates
 * ns_settings.json, builds the run settings and the command script reader, and starts the Update
 * thread only if Start_Sender succeeds. Update polls four keys that inject connection-problem
 * packets, then reads length-prefixed packets and dispatches on Cmd, replying through SendNew.
 * Some commands start worker threads: OpenEye and CloseEye simulate the two baseline phases, and
 * SendCommand replays a script of window results. The workers publish isOpen, isClose and isSend
 * so that key handlers and the stop and pause commands can abort or suspend them, and game_paused,
 * set by Update, tells the baseline workers to skip their replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Emulator.Model;
using Emulator.Utils;
using LSL;
using Newtonsoft.Json;
using NeuroServer.Connector;
using NeuroServer.Model;

namespace Emulator.Logic
{
    /// <summary>
    /// Owns the connection, the LSL outlet and every worker thread; all its state is shared between
    /// the Update thread and the workers it starts.
    /// </summary>
    class EmulatorManager
    {
        #region Members

        /// <summary>
        /// Stream description named NeuroServerEmulator, of type EEG, with 8 channels; the outlet
        /// below is built from it.
        /// </summary>
        private liblsl.StreamInfo info;
        /// <summary>
        /// Publishes one 8-value sample for each command 89 packet.
        /// </summary>
        private liblsl.StreamOutlet outlet;
        /// <summary>
        /// Both the source of incoming packets, through _stream, and the target of every reply
        /// through SendNew; Update reads nothing until its isReady is true.
        /// </summary>
        private DataSender dataSender;
        /// <summary>
        /// Window count, delay between shots and the two baseline durations; commands 10 and 11
        /// overwrite the baseline durations with 3000 ms.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Script reader over cmds.csv, read line by line by SendCommand; commands 1 and 2 reset it
        /// and command 99 pauses it.
        /// </summary>
        private Utils.Commands commands;
        /// <summary>
        /// Values loaded from ns_settings.json, sent back only in the command 16 reply.
        /// </summary>
        private NSSettings nsSettings;
        /// <summary>
        /// Runs Update for the life of the connection.
        /// </summary>
        Thread update;
        Thread update1;
        /// <summary>
        /// Set by command 99 and cleared by commands 10 and 11; OpenEye and CloseEye read it to
        /// decide whether to send their replies.
        /// </summary>
        private bool game_paused = false;
        #endregion

        #region Constructor

        /// <summary>
        /// The four arguments go straight into Settings. Update starts only when Start_Sender
        /// returns true; otherwise the constructor returns with the outlet open and no thread
        /// reading packets. If the DataSender constructor throws, dataSender stays null, so the
        /// later Start_Sender call throws as well and the second catch logs the same port message.
        /// </summary>
        public EmulatorManager(int windows_num, int time_between_shot, int active, int sleep)
        {
            Console.Clear();
            try
            {
                dataSender = new DataSender();
                Utils.Log.WriteLine("HI! I am NeuroServerEmulator!", Model.Status.Good, MessageType.Info);
                Utils.Log.WriteLine("Waiting connection...", Model.Status.Good, MessageType.Info);
            }
            catch
            {
                Utils.Log.WriteLine("The port is used by another program!", Model.Status.Bad, MessageType.Info);
            }

            // A missing file is replaced by one with every value zero, so the read below always
            // finds a file. The path is relative to the working directory, while cmds.csv and
            // data.csv are looked up next to the executable.
            if (!File.Exists("ns_settings.json"))
            {
                nsSettings = new NSSettings()
                {
                    error_code = 0,
                    mean_accuracy = 0,
                    mean_muc3 = 0,
                    mean_muc4 = 0,
                    min_accuracy = 0,
                    stddev_accuracy = 0,
                    stddev_muC3 = 0,
                    stddev_muC4 = 0
                };

                string jsonNs = JsonConvert.SerializeObject(nsSettings, Formatting.Indented);
                File.WriteAllText("ns_settings.json", jsonNs);
            }

            // The file is read back even when it was just written, so edits to it take effect on
            // the next start.
            string jsonText = File.ReadAllText("ns_settings.json");
            nsSettings = JsonConvert.DeserializeObject<NSSettings>(jsonText);

            settings = new Settings()
            {
                Windows = windows_num,
                TimeBetweenShots = time_between_shot,
                BaselineActiveStateTime = active,
                BaselineSleepStateTime = sleep
            };
            // The script path is built from the executable's folder, so the script is found
            // regardless of the working directory.
            commands = new Utils.Commands(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/cmds.csv");
            // The channel count of 8 matches the length of the array pushed on command 89.
            info = new liblsl.StreamInfo("NeuroServerEmulator", "EEG", 8);
            outlet = new liblsl.StreamOutlet(info);

            try
            {
                // On true the settings are logged and the packet loop starts; on false the
                // emulator stays idle with no thread reading packets.
                if (dataSender.Start_Sender())
                {
                    Utils.Log.WriteLine("Connection established", Model.Status.Good, MessageType.Info);
                    Utils.Log.WriteLine("Settings:", Model.Status.Good, MessageType.Info);
                    Utils.Log.WriteLine($"           Windows = {settings.Windows}\n" +
                                        $"           Time between shots = {settings.TimeBetweenShots} ms\n" +
                                        $"           Active state = {settings.BaselineActiveStateTime} ms\n" +
                                        $"           Sleep state = {settings.BaselineSleepStateTime} ms", Model.Status.Neitral, MessageType.None);
                    Utils.Log.WriteLine("Working...", Model.Status.Good, MessageType.Info);

                    update = new Thread(Update);

                    update.Start();
                }
                else
                {
                    Utils.Log.WriteLine("Connection was not established!", Model.Status.Bad, MessageType.Info);
                }
            }
            catch
            {
                Utils.Log.WriteLine("The port is used by another program!", Model.Status.Bad, MessageType.Info);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// These three flags are raised by SendCommand, OpenEye and CloseEye when they start and
        /// cleared only when they finish normally. An aborted worker never reaches the line that
        /// clears its flag, so a flag can stay true after its thread has ended; every Abort,
        /// Suspend and Resume guarded by a flag sits in its own empty catch.
        /// </summary>
        bool isSend = false;
        bool isOpen = false;
        bool isClose = false;
        // 116 F5, 117 F6, 118 F7, 119 F8
        int lslCounter = 0;
        /// <summary>
        /// Zero means no key is held; otherwise it holds the code of the key whose action last ran.
        /// </summary>
        int pressedKey = 0;
        int count = 0;
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int keys);

        /// <summary>
        /// Edge-triggered key handler: the action runs once per press, not on every poll while the
        /// key is held. A single pressedKey, holding the key that set it, is shared by all four
        /// keys, so holding one key makes the others wait until it is released.
        /// </summary>
        private void ProcessKey(int key, Action action)
        {
            lock("da")
            {
                // Trace with key 116: first poll while it is down and pressedKey is 0 sets
                // pressedKey to 116 and runs the action; later polls while it is held match
                // neither branch; the first poll after release clears pressedKey. The action runs
                // inside the lock on the calling thread, so its sleeps hold up the whole loop.
                if (Keyboard.IsKeyDown(key) && pressedKey == 0)
                {
                    pressedKey = key;
                    action.Invoke();
                } else if (!Keyboard.IsKeyDown(key) && pressedKey == key)
                {
                    pressedKey = 0;
                }
            }
        }

        /// <summary>
        /// Loops forever with no delay of its own: each pass first polls the four keys, then reads
        /// and answers at most one packet. Exceptions thrown while reading, parsing or building a
        /// reply are not caught here and end the thread.
        /// </summary>
        void Update()
        {
            while (true)
            {
                // Key 116 aborts whichever workers have their flag set, then reports problem code
                // 3. Because Update itself is the caller, no packet is read during the 100 ms
                // sleep.
                ProcessKey(116, () =>
                {
                    try
                    {
                        if (isSend)
                        {
                            send.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                        {
                            open.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                        {
                            close.Abort();
                        }
                    }
                    catch { }

                    SendProblem(3);

                    Thread.Sleep(100);
                });
                // Key 117 aborts the workers, reports code 3, waits 4 s, then reports code 4;
                // packet reading stops for those 4.1 s.
                ProcessKey(117, () =>
                {
                    try
                    {
                        if (isSend)
                        {
                            send.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                        {
                            open.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                        {
                            close.Abort();
                        }
                    }
                    catch { }

                    SendProblem(3);

                    Thread.Sleep(4000);

                    SendProblem(4);

                    Thread.Sleep(100);
                });
                // Key 118 aborts the workers and reports problem code 5.
                ProcessKey(118, () =>
                {
                    try
                    {
                        if (isSend)
                        {
                            send.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                        {
                            open.Abort();
                        }
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                        {
                            close.Abort();
                        }
                    }
                    catch { }

                    SendProblem(5);

                    Thread.Sleep(100);
                });
                // Key 119 suspends the workers instead of aborting them, reports code 3, waits 4
                // s, reports code 0, then resumes each worker whose flag is set, so a running
                // script or baseline continues from where it stopped. The flags are read again
                // before Resume, so a worker whose flag changed in between is left as it is.
                ProcessKey(119, () =>
                {
                    try
                    {
                        if (isSend)
                            send.Suspend();
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                            open.Suspend();
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                        {
                            close.Suspend();
                        }
                    }
                    catch { }

                    SendProblem(3);

                    Thread.Sleep(4000);

                    SendProblem(0);

                    Console.WriteLine("Connection restored!");

                    Thread.Sleep(100);

                    try
                    {
                        if (isSend)
                            send.Resume();
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                            open.Resume();
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                            close.Resume();
                    }
                    catch { }
                });

                // Until the sender reports ready, the loop keeps polling keys and skips reading.
                if (!dataSender.isReady)
                    continue;

                //Receive packet
                if (!dataSender._stream.DataAvailable)
                    continue;

                // Each packet is a 4-byte unsigned length followed by that many bytes of UTF-8
                // JSON.
                var reader = new BinaryReader(dataSender._stream);
                // BinaryReader reads the length little-endian: header bytes 10 00 00 00 give 16,
                // so 16 body bytes follow.
                var packetLength = reader.ReadUInt32();
                var body = new MemoryStream();
                var chunk = new byte[4096];
                // Example: a 5000-byte body is read as 4096 bytes, leaving 904, then 904, ending
                // the loop at 0.
                long remaining = packetLength;
                // Reads in chunks of at most 4096 bytes until the announced length is consumed,
                // waiting for the rest of a packet that arrives in pieces.
                do
                {
                    int read = dataSender._stream.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
                    // A read of zero bytes ends the loop early, leaving body with fewer bytes than
                    // the header announced.
                    if (read <= 0)
                        break;
                    body.Write(chunk, 0, read);
                    remaining -= read;
                } while (remaining > 0);
                // GetBuffer returns the whole internal array, which can be larger than the data,
                // so the decode is limited to body.Length bytes.
                string requestJson = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
                Utils.Log.WriteLine(requestJson, Model.Status.Neitral, MessageType.Command);
                // A malformed body throws here; nothing in this loop catches it, so the
                // exception ends the update thread.
                var request = JsonConvert.DeserializeObject<BasePacket>(requestJson);
                // Cmd picks the branch below; a code with no branch is logged and gets no reply.
                var code = request.Cmd;
                Utils.Log.WriteLine($"[{code}]", Model.Status.Neitral, MessageType.Command);
                // Command 1 rewinds the script reader so the next SendCommand starts from its
                // beginning, then sends the Cmd 4 reply most requests get.
                if (code == 1)
                {
                    Utils.Log.WriteLine($"Start Game packet was got!", Model.Status.Neitral, MessageType.Info);
                    commands.Reset();

                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 17)
                {
                    // Commands 17 and 18 only get the Cmd 4 reply.
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 18)
                {
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 15)
                {
                    // Command 15 is answered with its own code and a fixed Data of 4.
                    DataPacket<int> mess = new DataPacket<int>()
                    {
                        Data = 4,
                        Cmd = 15
                    };
                    SendNew(mess);
                }
                else if (code == 19)
                {
                    // Command 19 loads five channels from data.csv, one list per channel name, in
                    // the column order Fz, C3, Cz, C4, Pz.
                    Dictionary<string, List<float>> data = new Dictionary<string, List<float>>();

                    data.Add("Fz", new List<float>());
                    data.Add("C3", new List<float>());
                    data.Add("Cz", new List<float>());
                    data.Add("C4", new List<float>());
                    data.Add("Pz", new List<float>());
                    using (StreamReader sr = new StreamReader($"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}/data.csv"))
                    {
                        while (!sr.EndOfStream)
                        {
                            string line = sr.ReadLine();
                            // Columns are separated by semicolons and parsed with the invariant
                            // culture, so decimals must use a dot.
                            string[] columns = line.Split(';');
                            try
                            {
                                // Each cell is parsed on its own: for a line such as 1.5;2;x;4 the
                                // Cz cell fails and Pz is missing, so those two lists get no value
                                // while the other three do, and the lists can end up of different
                                // lengths.
                                data["Fz"].Add(float.Parse(columns[0], CultureInfo.InvariantCulture.NumberFormat));
                            }
                            catch { }
                            try
                            {
                                data["C3"].Add(float.Parse(columns[1], CultureInfo.InvariantCulture.NumberFormat));
                            }
                            catch { }
                            try
                            {
                                data["Cz"].Add(float.Parse(columns[2], CultureInfo.InvariantCulture.NumberFormat));
                            }
                            catch { }
                            try
                            {
                                data["C4"].Add(float.Parse(columns[3], CultureInfo.InvariantCulture.NumberFormat));
                            }
                            catch { }
                            try
                            {
                                data["Pz"].Add(float.Parse(columns[4], CultureInfo.InvariantCulture.NumberFormat));
                            }
                            catch { }
                        }
                    }

                    NeuroServer.Model.RawData rawData = new NeuroServer.Model.RawData();
                    // Data is row-major with five values per row in the order Fz, C3, Cz, C4, Pz.
                    rawData.Cols = 5;
                    // Rows is the number of samples sent: the 17000 + 13514 rows assembled below.
                    rawData.Rows = 17000 + 13514;
                    List<float> toDataList = new List<float>();
                    // Each list needs at least 17000 values; with fewer, the indexer throws and
                    // nothing in Update catches it.
                    for (int i = 0; i < 17000; i++)
                    {
                        float[] array = new float[] { data["Fz"][i], data["C3"][i], data["Cz"][i], data["C4"][i], data["Pz"][i] };
                        toDataList.AddRange(array);
                    }
                    // The second loop starts again at index 0, so the array holds rows 0 to 16999
                    // followed by rows 0 to 13513: 30514 rows, or 152570 floats.
                    for (int i = 0; i < 13514; i++)
                    {
                        float[] array = new float[] { data["Fz"][i], data["C3"][i], data["Cz"][i], data["C4"][i], data["Pz"][i] };
                        toDataList.AddRange(array);
                    }

                    rawData.Data = toDataList.ToArray();

                    // One RawData object fills both fields, so the closed and open baselines carry
                    // identical samples.
                    BaselineRawModel raw = new BaselineRawModel() { BaselineClose = rawData, BaselineOpen = rawData };

                    DataPacket<BaselineRawModel> mess = new DataPacket<BaselineRawModel>()
                    {
                        Cmd = 19,
                        Data = raw
                    };
                    SendNew(mess);
                }
                else if (code == 20)
                {
                    // Command 20 only gets the Cmd 4 reply.
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 16)
                {
                    // Command 16 copies the ns_settings.json values field by field into the reply,
                    // for example mean_muc3 into MeanMuc3.
                    DataPacket<ThrPacket> mess = new DataPacket<ThrPacket>()
                    {
                        Data = new ThrPacket()
                        {
                            error_code = nsSettings.error_code,
                            MeanAccuracy = nsSettings.mean_accuracy,
                            MeanMuc3 = nsSettings.mean_muc3,
                            MeanMuc4 = nsSettings.mean_muc4,
                            MinAccuracy = nsSettings.min_accuracy,
                            StddevAccuracy = nsSettings.stddev_accuracy,
                            StddevMuC3 = nsSettings.stddev_muC3,
                            StddevMuC4 = nsSettings.stddev_muC4,
                        },
                        Cmd = 16
                    };
                    SendNew(mess);
                }
                else if (code == 21)
                {
                    // Command 21 is answered with fixed thresholds and coefficients, each list
                    // holding 1 to 5.
                    DataPacket<DLPacket> mess = new DataPacket<DLPacket>()
                    {
                        Cmd = 21,
                        Data = new DLPacket()
                        {
                            C3Thresholds = new List<double>() { 1, 2, 3, 4, 5 },
                            C4Thresholds = new List<double>() { 1, 2, 3, 4, 5 },
                            AccuracyThresholds = new List<double>() { 1, 2, 3, 4, 5 },
                            PowerCoefficients = new List<double>() { 1, 2, 3, 4, 5 },
                            AccuracyCoefficients = new List<double>() { 1, 2, 3, 4, 5 },
                            ThresholdAlpha = 4.0,
                            PZMovMeanClosed = 5.0,
                            PZMovMeanOpen = 5.0,
                            PZStdDevClosed = 6.0,
                            PZStdDevOpen = 6.0

                        }
                    };
                    SendNew(mess);
                }
                else if (code == 99)
                {
                    // Command 99 always ends in the Cmd 4 reply below, because any exception from
                    // the log, the aborts or StopCmd is swallowed by the outer catch.
                    try
                    {
                        // Set before the aborts so that a baseline thread still finishing sees the
                        // pause and skips its replies. A new baseline request clears it.
                        game_paused = true;
                        Utils.Log.WriteLine($"Game pause packet was got!", Model.Status.Neitral, MessageType.Info);
                        try
                        {
                            if (isSend)
                                send.Abort();
                        }
                        catch { }

                        try
                        {
                            if (isOpen)
                                open.Abort();
                        }
                        catch { }

                        try
                        {
                            if (isClose)
                                close.Abort();
                        }
                        catch { }

                        // Pauses the script reader as well as stopping the threads that read it.
                        StopCmd();
                    }
                    catch { }
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 2)
                {
                    // Command 2 aborts the workers and rewinds the script, but leaves game_paused
                    // unchanged.
                    Utils.Log.WriteLine($"Stop game packet was got!", Model.Status.Neitral, MessageType.Info);
                    try
                    {
                        if (isSend)
                            send.Abort();
                    }
                    catch { }

                    try
                    {
                        if (isOpen)
                            open.Abort();
                    }
                    catch { }

                    try
                    {
                        if (isClose)
                            close.Abort();
                    }
                    catch { }

                    commands.Reset();
                    // The reply reuses Cmd 2 and carries fixed game metadata and file names.
                    DataPacket<EggFilesPacket<GameEegMetadata>> answ = new DataPacket<EggFilesPacket<GameEegMetadata>>();
                    answ.Cmd = 2;
                    answ.Data = new EggFilesPacket<GameEegMetadata>();
                    GameEegMetadata meta = new GameEegMetadata()
                    {
                        Key = "i am key",

                        BaselineMetadataKey = "1",

                        Accuracy = new double[] { 1, 2, 3 },
                        Alpha = new double[] { 1, 2, 3 },
                        AlphaMatrix = new List<double[]>() { new double[] { 1, 2, 3 } },
                        Marks = new List<int[]>() { new int[] { 1, 2, 3 } },
                        Maw = 1111111,
                        MuC3 = new double[] { 1, 2, 3 },
                        MuC4 = new double[] { 1, 2, 3 },
                        Results = new List<int[]>() { new int[] { 1, 2, 3 } },
                        SampleRate = 250,
                        ThresholdAcc = 1,
                        ThresholdAccRatio = 2,
                        ThresholdAlpha = 3,
                        ThresholdC3 = 4,
                        ThresholdC4 = 5,
                        ThresholdPowerRatio = 6,
                        WindowShiftSec = 7,
                        WindowWidthSec = 8,
                    };
                    answ.Data.Meta = meta;
                    answ.Data.Filesinfo = new EegFilesInfo()
                    {
                        Metafile = "one",
                        Rawfile = "two"
                    };
                    SendNew(answ);
                }
                else if (code == 9)
                {
                    // Commands 9, 13, 14, 12 and 6 are only logged and answered with Cmd 4.
                    Utils.Log.WriteLine($"Name packet was got!", Model.Status.Neitral, MessageType.Info);
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };

                    SendNew(mess);
                }
                else if (code == 13)
                {
                    Utils.Log.WriteLine($"Set stream EEG name was got", Model.Status.Neitral, MessageType.Info);
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };

                    SendNew(mess);
                }
                else if (code == 14)
                {
                    Utils.Log.WriteLine($"Set stream IMP name packet was got", Model.Status.Neitral, MessageType.Info);
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };

                    SendNew(mess);
                }
                else if (code == 12)
                {
                    Utils.Log.WriteLine($"Thrs packet was got!", Model.Status.Neitral, MessageType.Info);

                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };

                    SendNew(mess);
                }
                else if (code == 89)
                {
                    Utils.Log.WriteLine($"\"Push\" chunk packet was got!", Model.Status.Neitral, MessageType.Info);

                    // The counter fills every channel, so the first push sends eight 1s, the
                    // second eight 2s, and so on; it is never reset.
                    lslCounter++;
                    float[] pushArray = new float[8];
                    for (int i = 0; i < pushArray.Length; i++)
                        pushArray[i] = lslCounter;

                    // The outlet is created in the constructor as an 8-channel EEG stream.
                    outlet.push_sample(pushArray);
                }
                else if (code == 6)
                {
                    Utils.Log.WriteLine($"Stat packet was got!", Model.Status.Neitral, MessageType.Info);

                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);
                }
                else if (code == 10)
                {
                    // Command 10 replaces the constructor's active time with 3000 ms, so OpenEye
                    // waits 3 s before replying; the number in the log line is a literal, not this
                    // setting.
                    settings.BaselineActiveStateTime = 3000;
                    game_paused = false;
                    Utils.Log.WriteLine($"Opened eye packet was got! Open eye time: {120000}", Model.Status.Neitral, MessageType.Info);

                    // The field now points to the new thread; an earlier OpenEye still running
                    // keeps running but can no longer be aborted through the field.
                    open = new Thread(OpenEye);
                    open.Start();
                }
                else if (code == 11)
                {
                    // Command 11 sets the sleep time to 3000 ms; CloseEye then waits 3 s, sends
                    // Cmd 4, waits 3 s more and sends its metadata, about 6 s in all.
                    settings.BaselineSleepStateTime = 3000;
                    game_paused = false;
                    Utils.Log.WriteLine($"Closed eye packet was got! Close eye time: {120000}", Model.Status.Neitral, MessageType.Info);

                    close = new Thread(CloseEye);
                    close.Start();
                }
                else if (code == 7)
                {
                    // A script thread still running is stopped first, so only one reads the
                    // script and the function keys reach the one that runs.
                    try
                    {
                        if (isSend)
                            send.Abort();
                    }
                    catch { }

                    // The reply is Cmd 5 with a fixed Data of 8, whatever settings.Windows holds.
                    DataPacket<int> windowCountReply = new DataPacket<int>()
                    {
                        Cmd = 5,
                        Data = 8
                    };

                    SendNew(windowCountReply);
                    Utils.Log.WriteLine("Ask windows packet was got!", Model.Status.Neitral, MessageType.Info);
                    // Update sleeps 1 s after the reply and before the script starts, so no packet
                    // is read in that time.
                    Thread.Sleep(1000);

                    send = new Thread(SendCommand);

                    send.Start();
                }
                else if (code == 66)
                {
                    // Command 66 replies, then ends the whole process, which stops every worker
                    // with it.
                    Utils.Log.WriteLine("Stop server packet was got!", Model.Status.Neitral, MessageType.Info);
                    BasePacket mess = new BasePacket()
                    {
                        Cmd = 4
                    };
                    SendNew(mess);

                    dataSender._client = null;
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Each holds the latest thread of its kind and stays null until the first request starts
        /// one; callers check the matching flag first, and every call on these fields is inside a
        /// catch.
        /// </summary>
        Thread send;
        Thread open;
        Thread close;

        /// <summary>
        /// Sends a Cmd 255 packet carrying the code, the same shape a problems line in the script
        /// sends. It is called from the key handlers on the Update thread.
        /// </summary>
        public void SendProblem(int problem_code)
        {
            Utils.Log.WriteLine($"Send connection problem with code [{problem_code}]", Model.Status.Neitral, MessageType.Info);

            DataPacket<int> err = new DataPacket<int>()
            {
                Cmd = 255,
                Data = problem_code
            };

            SendNew(err);
        }

        /// <summary>
        /// Raises its flag, waits the sleep-state time, then, unless paused, sends Cmd 4, waits 3 s
        /// and sends Cmd 2 with fixed baseline metadata.
        /// </summary>
        private void CloseEye()
        {
            DataPacket<EggFilesPacket<BaselineEegMetadata>> answ = new DataPacket<EggFilesPacket<BaselineEegMetadata>>();
            isClose = true;
            Thread.Sleep(settings.BaselineSleepStateTime);
            BaselineEegMetadata meta = new BaselineEegMetadata()
            {
                Key = "1",
                AccuracyOpened = new double[] { 1, 2, 3 },
                AlphaClosed = new double[] { 1, 2, 3 },
                AlphaOpened = new double[] { 1, 2, 3 },
                BlDurationClosed = 1,
                BlDurationOpened = 2,
                MuC3Opened = new double[] { 1, 2, 3 },
                MuC4Opened = new double[] { 1, 2, 3 },
                SampleRate = 250,

            };
            answ.Data = new EggFilesPacket<BaselineEegMetadata>();
            answ.Cmd = 2;
            answ.Data.Meta = meta;
            answ.Data.Filesinfo = new EegFilesInfo()
            {
                Metafile = "one",
                Rawfile = "two"
            };
            // game_paused is checked only once, before the first reply; a pause arriving during
            // the 3 s wait stops the second reply only because command 99 also aborts this thread.
            if (!game_paused)
            {
                var mes = new BasePacket()
                {
                    Cmd = 4
                };
                SendNew(mes);
                Thread.Sleep(3000);

                SendNew(answ);
            }

            Utils.Log.WriteLine($"Stop sleep state", Model.Status.Neitral, MessageType.Info);
            // Reached only on normal completion; an abort leaves the flag set.
            isClose = false;
        }

        /// <summary>
        /// Raises its flag, waits the active-state time and, unless paused, sends one Cmd 4 reply.
        /// </summary>
        private void OpenEye()
        {
            isOpen = true;
            Thread.Sleep(settings.BaselineActiveStateTime);

            if (!game_paused) { 
                var mes = new BasePacket()
                {
                    Cmd = 4
                };
                SendNew(mes);
            }

            Utils.Log.WriteLine($"Stop active state", Model.Status.Neitral, MessageType.Info);
            isOpen = false;
        }

        /// <summary>
        /// Plays cmds.txt line by line. Each line is a name, optionally followed by ":" and
        /// arguments. The thread ends on stop, good, bad or sleep, and can also end through a
        /// thread abort.
        /// </summary>
        private void SendCommand()
        {
            // Raised first so the key handlers and commands 2, 7 and 99 can find and stop this
            // thread while it runs.
            isSend = true;
            Utils.Log.WriteLine($"Start sending kick...", Model.Status.Neitral, MessageType.Info);

            // Numbers the windows sent by kick lines in the log; it starts from 0 for each new
            // thread.
            int counter = 0;
            bool wasError = false;
            // -500 marks "none yet" for both errCounter and lineForGoBack. errCounter keeps the
            // largest reader counter seen at a failing line, and lineForGoBack keeps the counter
            // of the last line that succeeded.
            int errCounter = -500;
            int lineForGoBack = -500;
            while (true)
            {
                string line = commands.ReadLine();
                // The name is the text before the first colon: kick:3,4,1,0.75,0.2,0.3 gives kick,
                // and stop with no colon gives stop.
                int colonIndex = line.IndexOf(":");
                string commandName;
                if (colonIndex > -1)
                    commandName = line.Substring(0, colonIndex);
                else
                    commandName = line;
                // After a bad line, the script returns to the furthest failing line before reading
                // on. The default case and the catch block then jump back to the last good line,
                // so a broken line makes the script replay from the last good command. Before any
                // good line there is nothing to replay, and the script goes on after the broken one.
                if (wasError)
                {
                    // Trace: a good kick sets lineForGoBack to 0; a bad line read when the counter
                    // is 2 sets errCounter to 2 and moves the counter to 0. The next pass reads a
                    // line, sets the counter to 2 here, and then runs the line it just read.
                    commands.CounterToLine(errCounter);
                }
                
                    try
                    {
                        switch (commandName)
                        {
                            case "kick":
                                // Kick sleeps before sending, so consecutive windows are at least
                                // TimeBetweenShots apart.
                                Thread.Sleep(settings.TimeBetweenShots);

                                // The arguments start one character after the name, so the colon
                                // must come right after kick. Three integers are followed by three
                                // invariant-culture doubles: 3,4,1,0.75,0.2,0.3 gives accuracy 3,
                                // power 4, alpha 1, currAccuracy 0.75, currMuc3 0.2, currMuc4 0.3.
                                // A missing or bad field throws and is handled like an unknown
                                // line.
                                string[] kickSplit = line.Substring("kick".Length + 1).Split(',');

                                int accuracy = Int32.Parse(kickSplit[0]);
                                int power = Int32.Parse(kickSplit[1]);
                                int alpha = Int32.Parse(kickSplit[2]);
                                double currAccuracy = Double.Parse(kickSplit[3], CultureInfo.InvariantCulture);
                                double currMuc3 = Double.Parse(kickSplit[4], CultureInfo.InvariantCulture);
                                double currMuc4 = Double.Parse(kickSplit[5], CultureInfo.InvariantCulture);
                                // Once its values parsed, remembers the line just read (counter
                                // minus one) as the return point, but only when not recovering
                                // from an error, so the return point stays at the last line that
                                // succeeded.
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                counter++;
                                Utils.Log.WriteLine($"Send window [{counter}]: acc={accuracy}, pwr={power}, alpha={alpha}, curr_acc={currAccuracy}, curr_MuC3={currMuc3}, curr_MuC4={currMuc4}", Model.Status.Neitral, MessageType.Info);

                                // Every window packet uses Cmd 8 and Id 1.
                                DataPacket<WindowPacket> mess = new DataPacket<WindowPacket>
                                {
                                    Cmd = 8,
                                    Data = new WindowPacket()
                                    {
                                        Id = 1,
                                        Acc = accuracy,
                                        Pwr = power,
                                        Aph = alpha,
                                        RealAccuracy = currAccuracy,
                                        MuC3 = currMuc3,
                                        MuC4 = currMuc4
                                    },
                                };

                                SendNew(mess);
                                break;
                            case "problems":
                                Thread.Sleep(settings.TimeBetweenShots);

                                // The code after the colon is sent as a Cmd 255 packet, just as
                                // SendProblem sends it.
                                int problemCode = Int32.Parse(line.Substring(line.IndexOf(":") + 1));
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;

                                Utils.Log.WriteLine($"Send connection problem with code [{problemCode}]", Model.Status.Neitral, MessageType.Info);
                                DataPacket<int> err = new DataPacket<int>
                                {
                                    Cmd = 255,
                                    Data = problemCode
                                };

                                SendNew(err);
                                break;
                            case "wait":
                                // Pauses the script for the given number of milliseconds without
                                // sending anything.
                                int milliseconds = Int32.Parse(line.Substring(line.IndexOf(":") + 1));
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                Utils.Log.WriteLine($"Send connection problem, wait [{milliseconds}]", Model.Status.Neitral, MessageType.Info);
                                Thread.Sleep(milliseconds);
                                break;
                            // Sends Cmd 4, clears isSend and ends the thread.
                            case "stop":
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                Utils.Log.WriteLine($"End sending kick!", Model.Status.Neitral, MessageType.Info);
                                BasePacket mes = new BasePacket()
                                {
                                    Cmd = 4
                                };
                                SendNew(mes);
                                isSend = false;
                                return;
                            // Sends settings.Windows windows with Acc 4 and Pwr 5, each followed
                            // by the delay, then ends the thread; with Windows at 0 nothing is
                            // sent.
                            case "good":
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                for (int i = 0; i < settings.Windows; i++)
                                {
                                    DataPacket<WindowPacket> mes_ = new DataPacket<WindowPacket>
                                    {
                                        Cmd = 8,
                                        Data = new WindowPacket()
                                        {
                                            Id = 1,
                                            Acc = 4,
                                            Pwr = 5,
                                            Aph = 0
                                        },
                                    };

                                    SendNew(mes_);
                                    Thread.Sleep(settings.TimeBetweenShots);
                                }
                                    
                                Utils.Log.WriteLine($"Send good [4, 5]", Model.Status.Neitral, MessageType.Info);
                                isSend = false;
                                return;
                            // Same as good, but with Acc 2 and Pwr 2.
                            case "bad":
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                for (int i = 0; i < settings.Windows; i++)
                                {
                                    DataPacket<WindowPacket> mes_ = new DataPacket<WindowPacket>
                                    {
                                        Cmd = 8,
                                        Data = new WindowPacket()
                                        {
                                            Id = 1,
                                            Acc = 2,
                                            Pwr = 2,
                                            Aph = 0
                                        },
                                    };

                                    SendNew(mes_);

                                    Thread.Sleep(settings.TimeBetweenShots);
                                }
                                    
                                Utils.Log.WriteLine($"Send bad [2, 2]", Model.Status.Neitral, MessageType.Info);
                                isSend = false;
                                return;
                            // Sends four fixed windows whatever settings.Windows holds. Their Acc,
                            // Pwr and Aph values are 1,2,0, then 2,2,1 twice, then 2,2,2. The
                            // delay comes between them but not after the last, and the thread then
                            // ends.
                            case "sleep":
                                if (!wasError)
                                    lineForGoBack = commands.GetCounter() - 1;
                                wasError = false;
                                DataPacket<WindowPacket> mess1 = new DataPacket<WindowPacket>
                                {
                                    Cmd = 8,
                                    Data = new WindowPacket()
                                    {
                                        Id = 1,
                                        Acc = 1,
                                        Pwr = 2,
                                        Aph = 0
                                    },
                                };

                                SendNew(mess1);
                                Thread.Sleep(settings.TimeBetweenShots);
                                mess1 = new DataPacket<WindowPacket>
                                {
                                    Cmd = 8,
                                    Data = new WindowPacket()
                                    {
                                        Id = 1,
                                        Acc = 2,
                                        Pwr = 2,
                                        Aph = 1
                                    },
                                };

                                SendNew(mess1);
                                Thread.Sleep(settings.TimeBetweenShots);
                                mess1 = new DataPacket<WindowPacket>
                                {
                                    Cmd = 8,
                                    Data = new WindowPacket()
                                    {
                                        Id = 1,
                                        Acc = 2,
                                        Pwr = 2,
                                        Aph = 1
                                    },
                                };

                                SendNew(mess1);
                                Thread.Sleep(settings.TimeBetweenShots);
                                mess1 = new DataPacket<WindowPacket>
                                {
                                    Cmd = 8,
                                    Data = new WindowPacket()
                                    {
                                        Id = 1,
                                        Acc = 2,
                                        Pwr = 2,
                                        Aph = 2
                                    },
                                };

                                SendNew(mess1);
                                Utils.Log.WriteLine($"Send sleep", Model.Status.Neitral, MessageType.Info);
                                isSend = false;
                                return;
                            // Any other name, an empty line included, is handled as a broken line.
                            default:
                                Utils.Log.WriteLine($"Error command: [{line}]", Model.Status.Bad, MessageType.Error);
                                // With no good line yet, lineForGoBack is -500 and wasError stays
                                // false, so there is no jump and reading continues after the
                                // broken line.
                                wasError = lineForGoBack != -500;
                                // Keeps the largest counter seen: with errCounter at 5, a failure
                                // at counter 3 leaves it at 5, while one at counter 7 raises it to
                                // 7.
                                if (errCounter == -500 || commands.GetCounter() >= errCounter)
                                    errCounter = commands.GetCounter();
                                if (wasError)
                                    commands.CounterToLine(lineForGoBack);
                                break;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // A stop, pause or fault key aborted the thread; the line is not broken,
                        // so the counter stays where it is.
                        throw;
                    }
                    catch
                    {
                        // Parse and index failures from any case land here and get the same
                        // handling as an unknown name.
                        Utils.Log.WriteLine($"Error command: [{line}]", Model.Status.Bad, MessageType.Error);
                        wasError = lineForGoBack != -500;
                        if (errCounter == -500 || commands.GetCounter() >= errCounter)
                            errCounter = commands.GetCounter();
                        if (wasError)
                            commands.CounterToLine(lineForGoBack);
                    }
                
            }
        }

        /// <summary>
        /// Used only by command 99; it pauses the script reader.
        /// </summary>
        private void StopCmd()
        {
            commands.Pause();
        }

        /// <summary>
        /// Serializes the packet to JSON and hands it to DataSender, which does the actual send.
        /// </summary>
        private void SendNew<PacketType>(PacketType packet) where PacketType : BasePacket
        {
            dataSender.SendNew(JsonConvert.SerializeObject(packet));
        }
        #endregion
    }
}

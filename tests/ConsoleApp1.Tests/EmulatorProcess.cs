using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// Every test talks to the one fixed port 2121, so no two may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleApp1.Tests
{
    /// <summary>
    /// Starts ConsoleApp1.exe as its users do (through mono off Windows) in a fresh working folder,
    /// connects to it on 127.0.0.1:2121 and exchanges length-prefixed UTF-8 JSON packets.
    /// </summary>
    sealed class EmulatorProcess : IDisposable
    {
        public static readonly string AppDir = typeof(EmulatorProcess).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppDir").Value;

        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "emulator-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;
        private readonly TcpClient client = new TcpClient();
        private readonly NetworkStream stream;

        /// <param name="prepare">Writes files into the working folder before the program starts.</param>
        public EmulatorProcess(Action<string> prepare = null)
        {
            Directory.CreateDirectory(WorkDir);
            prepare?.Invoke(WorkDir);
            string exe = Path.Combine(AppDir, "ConsoleApp1.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            process = new Process
            {
                StartInfo = new ProcessStartInfo(windows ? exe : "mono", windows ? "" : $"\"{exe}\"")
                {
                    WorkingDirectory = WorkDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            for (var deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    client.Connect("127.0.0.1", 2121);
                    break;
                }
                catch (SocketException) when (DateTime.Now < deadline && !process.HasExited) { }
            }
            stream = client.GetStream();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public Process Process => process;

        public void Send(int cmd) => Send("{\"Cmd\":" + cmd + "}");

        /// <param name="pauseMilliseconds">When above 0, the second half of the body follows in a
        /// later write after this pause, as a slow network delivers it; else all goes in one write.</param>
        public void Send(string json, int pauseMilliseconds = 0)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] packet = BitConverter.GetBytes((uint)body.Length).Concat(body).ToArray();
            int first = pauseMilliseconds > 0 ? 4 + body.Length / 2 : packet.Length;
            stream.Write(packet, 0, first);
            Thread.Sleep(pauseMilliseconds);
            stream.Write(packet, first, packet.Length - first);
        }

        /// <summary>True when a packet (or the end of the connection) arrives within the time.</summary>
        public bool HasPacketWithin(int milliseconds) => client.Client.Poll(milliseconds * 1000, SelectMode.SelectRead);

        /// <summary>The JSON of the next packet; throws when none arrives within the time.</summary>
        public string Receive(int milliseconds = 5000)
        {
            if (!HasPacketWithin(milliseconds))
                throw new TimeoutException($"no packet within {milliseconds} ms; the program printed:\n{Output}");
            int length = BitConverter.ToInt32(ReadExactly(4), 0);
            return Encoding.UTF8.GetString(ReadExactly(length));
        }

        public JObject ReceiveJson(int milliseconds = 5000) => JObject.Parse(Receive(milliseconds));

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("the program closed the connection");
                read += n;
            }
            return buffer;
        }

        /// <summary>Presses a key on the X display with xdotool: down, a short hold, up.</summary>
        public static void PressKey(string key)
        {
            Xdotool("keydown " + key);
            Thread.Sleep(300);
            Xdotool("keyup " + key);
        }

        private static void Xdotool(string arguments)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
                xdotool.WaitForExit();
        }

        public void Dispose()
        {
            client.Close();
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            Directory.Delete(WorkDir, true);
        }
    }
}

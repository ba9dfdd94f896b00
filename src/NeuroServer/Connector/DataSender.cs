/*
 * Serves one outgoing connection on loopback port 2121. Start_Sender waits for a client, SendNew
 * writes length-prefixed UTF-8 frames to it, and Stop closes it. All three share the isReady flag,
 * so SendNew and Stop do nothing until Start_Sender has succeeded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NeuroServer.Connector
{
    class DataSender
    {
        public bool isReady;
        public TcpClient _client;
        public NetworkStream _stream;

        public bool Start_Sender()
        {
            if (isReady)
            {
                return true;
            }

            TcpListener Sock_Server = new TcpListener(IPAddress.Loopback, 2121);
            Sock_Server.Start();
            // Blocks until a client connects. The listener is stopped right after, so further
            // clients are refused until Start_Sender runs again.
            _client = Sock_Server.AcceptTcpClient();
            Sock_Server.Stop();
            try
            {
                _stream = _client.GetStream();
                isReady = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Stop()
        {
            if (!isReady)
            {
                return;
            }

            _stream.Close();
            _client.Close();
            isReady = false;
  }

        public void SendNew(string packet)
        {
            if (!isReady)
            {
                return;
            }

            // The writer is never disposed, because disposing it would also close the shared
            // stream.
            var w = new BinaryWriter(_stream);
            var raw = Encoding.UTF8.GetBytes(packet);

            uint len = (UInt32)raw.Length;
            w.Write(len);
            w.Write(raw);
        }
    }
}

// Stand-in for the curtain motor, a Tuya protocol 3.3 device that cannot be had here. Written from
// the protocol: frames of prefix 0x55AA, sequence, command, length (all after the 16-byte header),
// payload, CRC-32 of all before it, suffix 0xAA55; payloads AES-128-ECB with the local key.
// It answers DP_QUERY (10) with its status and applies CONTROL (7) without an answer.
using System;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TuyaMotorStandIn
{
    public sealed class TuyaMotor : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string address, deviceId;
        private readonly Aes aes = Aes.Create();
        private readonly bool limits;

        public TuyaMotor(string address, string deviceId, string localKey, int closed, bool limits)
        {
            listener = new TcpListener(IPAddress.Parse(address), 6668);
            this.address = address; this.deviceId = deviceId; this.limits = limits; Closed = closed;
            aes.Key = Encoding.UTF8.GetBytes(localKey);
        }

        public int Closed { get; private set; }
        public int Queries { get; private set; }
        public int Controls { get; private set; }

        public TuyaMotor Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose() { listener.Stop(); }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // the listener was stopped
                // One connection at a time, so requests are handled in the order they connected.
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    client.ReceiveTimeout = 5000;
                    try { while (Handle(stream)) { } }
                    catch (Exception) { } // a frame it cannot read, check or decrypt closes the connection
                }
            }
        }

        // Handles one request frame; false when the peer closed or the frame does not check.
        private bool Handle(NetworkStream stream)
        {
            byte[] header = new byte[16];
            if (stream.ReadAtLeast(header, 16, false) < 16) return false;
            uint sequence = Get(header, 4), command = Get(header, 8), length = Get(header, 12);
            if (Get(header, 0) != 0x55AA || length < 8 || length > 65536) return false;
            byte[] frame = new byte[16 + length];
            header.CopyTo(frame, 0);
            stream.ReadExactly(frame, 16, (int)length);
            if (Get(frame, frame.Length - 4) != 0xAA55 || Get(frame, frame.Length - 8) != Crc32.HashToUInt32(frame.AsSpan(0, frame.Length - 8))) return false;
            // A CONTROL payload starts with the 15-byte version header "3.3" and twelve zeros.
            int start = 16, end = frame.Length - 8;
            if (command == 7)
            {
                if (end - start < 15 || Encoding.ASCII.GetString(frame, 16, 3) != "3.3") return false;
                start += 15;
            }
            byte[] plain = aes.DecryptEcb(frame.AsSpan(start, end - start), PaddingMode.PKCS7);
            JsonElement request = JsonDocument.Parse(plain).RootElement;
            if (request.GetProperty("devId").GetString() != deviceId) return false;
            if (command == 10)
            {
                Queries++;
                string status = "{\"dps\":{\"2\":" + Closed + ",\"102\":" + (limits ? "true" : "false") + "}}";
                Console.WriteLine(address + ": DP_QUERY, answered " + status);
                byte[] answer = Frame(sequence, command, aes.EncryptEcb(Encoding.UTF8.GetBytes(status), PaddingMode.PKCS7));
                stream.Write(answer, 0, answer.Length);
                return true;
            }
            if (command != 7) return false;
            Controls++;
            JsonElement dps = request.GetProperty("dps");
            if (dps.TryGetProperty("1", out JsonElement move))
            {
                if (move.GetString() == "open") Closed = 0;
                else if (move.GetString() == "close") Closed = 100;
            }
            if (dps.TryGetProperty("2", out JsonElement percentage)) Closed = percentage.GetInt32();
            Console.WriteLine(address + ": CONTROL " + dps.GetRawText() + ", now " + Closed + "% closed");
            return true;
        }

        // A response: header, return code 0, the cipher text, CRC and suffix.
        private static byte[] Frame(uint sequence, uint command, byte[] cipher)
        {
            byte[] frame = new byte[16 + 4 + cipher.Length + 8];
            Put(frame, 0, 0x55AA); Put(frame, 4, sequence); Put(frame, 8, command); Put(frame, 12, (uint)(frame.Length - 16));
            cipher.CopyTo(frame, 20);
            Put(frame, frame.Length - 8, Crc32.HashToUInt32(frame.AsSpan(0, frame.Length - 8)));
            Put(frame, frame.Length - 4, 0xAA55);
            return frame;
        }

        private static uint Get(byte[] b, int p) { return (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]); }
        private static void Put(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
    }
}

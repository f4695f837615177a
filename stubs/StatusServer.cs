/*
 * Listens on loopback and serves one status exchange per connection on a pool thread: a handshake
 * whose next state must be 1, an empty status request answered with fixed version text and the
 * online and max counts from the command line, then the ping echoed back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Stand-in for the game's server, for the launcher's status panel only (the game server is not
// rebuilt): it answers the status handshake, the status request and the ping that TryQueryServer
// sends. Usage: mono StatusServer.exe [port=25565] [online=0] [max=20]. It runs until stopped.
internal static class StatusServer
{
    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 25565;
        int online = args.Length > 1 ? int.Parse(args[1]) : 0;
        int max = args.Length > 2 ? int.Parse(args[2]) : 20;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("status server on 127.0.0.1:" + port + " · " + online + " / " + max);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate { Serve(client, online, max); });
        }
    }

    private static void Serve(TcpClient client, int online, int max)
    {
        try
        {
            using (client)
            {
                NetworkStream ns = client.GetStream();
                // Handshake: id 0, protocol version, host string, 2-byte port, next state.
                MemoryStream hs = new MemoryStream(ReadPacket(ns));
                if (hs.ReadByte() != 0x00) return;
                ReadVarInt(hs);
                int hostLength = ReadVarInt(hs);
                hs.Position += hostLength + 2;
                if (ReadVarInt(hs) != 1) return;
                byte[] request = ReadPacket(ns);
                if (request.Length != 1 || request[0] != 0x00) return;
                // The version name, protocol number and description here are fixed, whatever
                // protocol version the client sent in its handshake.
                byte[] json = Encoding.UTF8.GetBytes("{\"version\":{\"name\":\"status stand-in\",\"protocol\":767},"
                    + "\"players\":{\"max\":" + max + ",\"online\":" + online + "},\"description\":{\"text\":\"stand-in\"}}");
                MemoryStream body = new MemoryStream();
                body.WriteByte(0x00);
                WriteVarInt(body, json.Length);
                body.Write(json, 0, json.Length);
                WritePacket(ns, body.ToArray());
                // Ping: id 1 and an 8-byte payload, sent back as it came.
                byte[] ping = ReadPacket(ns);
                if (ping.Length == 9 && ping[0] == 0x01) WritePacket(ns, ping);
            }
        }
        catch (Exception ex) { Console.WriteLine("status server: " + ex.Message); }
    }

    private static byte[] ReadPacket(Stream s)
    {
        int length = ReadVarInt(s);
        byte[] buf = new byte[length];
        int got = 0;
        while (got < length)
        {
            int n = s.Read(buf, got, length - got);
            if (n <= 0) throw new EndOfStreamException("connection closed");
            got += n;
        }
        return buf;
    }

    private static void WritePacket(Stream s, byte[] body)
    {
        MemoryStream packet = new MemoryStream();
        WriteVarInt(packet, body.Length);
        packet.Write(body, 0, body.Length);
        s.Write(packet.ToArray(), 0, (int)packet.Length);
    }

    private static int ReadVarInt(Stream s)
    {
        int result = 0, shift = 0, b;
        do
        {
            b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("connection closed");
            result |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return result;
    }

    private static void WriteVarInt(Stream s, int value)
    {
        uint v = (uint)value;
        while (v >= 0x80)
        {
            s.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        s.WriteByte((byte)v);
    }
}

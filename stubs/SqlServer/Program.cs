// Stand-in for Microsoft SQL Server and its Browser service; it is not a database. It serves the
// instances named in its arguments (default TRICEPS), all on one free TCP port on 127.0.0.1,
// answers the Browser's SSRP lookups on UDP 127.0.0.1:1434, takes any sign-in (the Kerberos
// token unchecked), writes each statement it gets as one line to standard output and answers
// that it is done. No SQL is interpreted.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Program
{
    static string[] instances;
    static int port;

    static void Main(string[] args)
    {
        instances = args.Length > 0 ? args : new[] { "TRICEPS" };
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Browser) { IsBackground = true }.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// SSRP: 0x04 and a name asks for that instance, 0x02 or 0x03 for all of them.
    /// </summary>
    static void Browser()
    {
        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        while (true)
        {
            IPEndPoint from = null;
            byte[] request = udp.Receive(ref from);
            string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
            string records = "";
            foreach (string instance in instances)
                if (request[0] == 2 || request[0] == 3 || request[0] == 4 && instance.Equals(name, StringComparison.OrdinalIgnoreCase))
                    records += String.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;10.50.1600.1;tcp;{2};;", Environment.MachineName, instance, port);
            if (records.Length == 0) continue;
            byte[] reply = new byte[] { 5, (byte)records.Length, (byte)(records.Length >> 8) }.Concat(Encoding.ASCII.GetBytes(records)).ToArray();
            udp.Send(reply, reply.Length, from);
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            byte type;
            byte[] message;
            while ((message = Read(stream, out type)) != null)
            {
                if (type == 0x12)
                    // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
                    Send(stream, new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 10, 50, 6, 64, 0, 0, 2, 0, 0 });
                else if (type == 0x10)
                    Send(stream, Bytes(w =>
                    {
                        Token(w, 0xAD, Bytes(b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarchar(b, "SQL Server stand-in"); b.Write(new byte[] { 10, 50, 6, 64 }); }));
                        Token(w, 0xE3, Bytes(b => { b.Write((byte)1); BVarchar(b, "master"); BVarchar(b, "master"); }));
                        // The collation, without which a command with parameters fails in the client.
                        Token(w, 0xE3, new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                        Done(w, 0xFD);
                    }));
                else if (type == 0x01)
                {
                    int headers = BitConverter.ToInt32(message, 0);
                    Print(Encoding.Unicode.GetString(message, headers, message.Length - headers));
                    Send(stream, Bytes(w => Done(w, 0xFD)));
                }
                else if (type == 0x03)
                {
                    Print(Rpc(message));
                    Send(stream, Bytes(w => { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE); }));
                }
            }
        }
    }

    /// <summary>
    /// sp_executesql: the statement, the declarations, then each named parameter, all nvarchar.
    /// </summary>
    static string Rpc(byte[] message)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(message));
        // ALL_HEADERS, then 0xFFFF, the procedure's id and its option flags.
        r.ReadBytes(r.ReadInt32() - 4 + 6);
        string line = null;
        while (r.BaseStream.Position < message.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            // Status, type, maximum length and collation.
            r.ReadBytes(9);
            string value = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
            if (name.Length > 0) line += String.Format(" {0}={1}", name, value);
            else if (line == null) line = value;
        }
        return line;
    }

    static void Print(string statement)
    {
        Console.WriteLine(Regex.Replace(statement.Trim(), @"\s*\n\s*", " "));
    }

    /// <summary>
    /// One whole message: packets up to the one whose status marks it last.
    /// </summary>
    static byte[] Read(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            byte[] payload;
            if (!Fill(stream, header) || !Fill(stream, payload = new byte[(header[2] << 8 | header[3]) - 8]))
            {
                type = 0;
                return null;
            }
            message.Write(payload, 0, payload.Length);
        }
        while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    static void Send(Stream stream, byte[] payload)
    {
        int length = payload.Length + 8;
        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
        stream.Write(payload, 0, payload.Length);
    }

    static byte[] Bytes(Action<BinaryWriter> write)
    {
        MemoryStream stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    static void Token(BinaryWriter w, byte token, byte[] body)
    {
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static void BVarchar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, byte token)
    {
        w.Write(token);
        w.Write((ushort)0);
        w.Write((ushort)0);
        w.Write(0L);
    }
}

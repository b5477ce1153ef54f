// Stand-in for SQL Server, not the real server. It listens on 127.0.0.1 at SQL Server's port 1433 and
// speaks the part of SQL Server's wire protocol (TDS 7.4) that System.Data.SqlClient uses to call a
// stored procedure. Each call becomes one line of the data file named by the first argument: the
// procedure's name, then each parameter as name=value, separated by tabs (a tab, line break or
// backslash in a value is written \t, \n, \r or \\). As for a procedure whose parameters have no
// default, a parameter sent as default fails the call with error 201 and nothing is stored.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static string rowsFile;
        static readonly object rowsLock = new object();

        static void Main(string[] args)
        {
            rowsFile = args[0];
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] message;
                    byte type;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        if (type == 0x12)
                            // PRELOGIN: VERSION 15.0, ENCRYPTION not supported.
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10)
                            Login(w);
                        else
                            Call(message, w);
                        byte[] payload = reply.ToArray();
                        int length = payload.Length + 8;
                        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; null when the client has closed the connection.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        static void Login(BinaryWriter w)
        {
            // ENVCHANGE: SQL collation.
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            // LOGINACK: interface, TDS 7.4, program name, program version.
            string program = "SqlServer";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * program.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteText(w, program, false);
            w.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(w, 0xFD, 0);
        }

        /// <summary>
        /// Reads an RPC request: ALL_HEADERS, procedure name, option flags, then each parameter as
        /// name, status, NVARCHAR type info and value. Stores the call or answers error 201.
        /// </summary>
        static void Call(byte[] message, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            string procedure = ReadText(r, r.ReadUInt16());
            r.ReadUInt16();
            var row = new StringBuilder(procedure);
            string missing = null;
            while (r.BaseStream.Position < message.Length)
            {
                string name = ReadText(r, r.ReadByte());
                byte status = r.ReadByte();
                r.ReadBytes(8);
                int length = r.ReadUInt16();
                string value = length == 0xFFFF ? "" : Encoding.Unicode.GetString(r.ReadBytes(length));
                if ((status & 2) != 0 && missing == null)
                    missing = name;
                row.Append('\t').Append(name).Append('=').Append(value.Replace("\\", "\\\\")
                    .Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"));
            }
            if (missing == null)
            {
                lock (rowsLock)
                    File.AppendAllText(rowsFile, row + "\n");
                WriteDone(w, 0xFE, 0);
                return;
            }
            string text = "Procedure or function '" + procedure + "' expects parameter '" + missing
                + "', which was not supplied.";
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * (text.Length + procedure.Length)));
            w.Write(201);
            w.Write(new byte[] { 4, 16 });
            WriteText(w, text, true);
            WriteText(w, "", false);
            WriteText(w, procedure, false);
            w.Write(0);
            WriteDone(w, 0xFE, 2);
        }

        static string ReadText(BinaryReader r, int chars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(2 * chars));
        }

        static void WriteText(BinaryWriter w, string text, bool wide)
        {
            if (wide)
                w.Write((ushort)text.Length);
            else
                w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// DONE or DONEPROC: status, current command and an 8-byte row count.
        /// </summary>
        static void WriteDone(BinaryWriter w, byte token, ushort status)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }
    }
}

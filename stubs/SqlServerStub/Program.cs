// Stand-in for Microsoft SQL Server, which can't be had on these machines. It speaks just enough
// TDS for System.Data.SqlClient to log in and call stored procedures: procedure NAME is the file
// NAME.sql in the folder given, whose SQLite SQL runs on one in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public static class Program
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        static void Main(string[] args)
        {
            Serve(new TcpListener(IPAddress.Loopback, int.Parse(args[0])), args[1]);
        }

        /// Nhận kết nối trên listener và phục vụ mỗi kết nối trên một luồng riêng
        public static void Serve(TcpListener listener, string folder)
        {
            Db.Open();
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Handle(client, folder));
            }
        }

        static void Handle(TcpClient client, string folder)
        {
            using (client)
            {
                Stream s = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] m = Receive(s, out byte type);
                        var o = new MemoryStream();
                        var w = new BinaryWriter(o);
                        if (type == 0x12)
                            // PRELOGIN: VERSION 15.0.2000, ENCRYPTION = 2 (not supported)
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                        else if (type == 0x10)
                            Login(w);
                        else if (type == 0x03)
                            Rpc(m, w, folder);
                        else
                        {
                            Error(w, 0xFD, 50000, "Only PRELOGIN, LOGIN7 and RPC requests are supported.");
                        }
                        Send(s, o.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        static byte[] Receive(Stream s, out byte type)
        {
            var m = new MemoryStream();
            var h = new byte[8];
            do
            {
                s.ReadExactly(h);
                type = h[0];
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                s.ReadExactly(b);
                m.Write(b);
            } while ((h[1] & 1) == 0);
            return m.ToArray();
        }

        static void Send(Stream s, byte[] data)
        {
            for (int o = 0, id = 1; ; o += 4088, id++)
            {
                int n = Math.Min(4088, data.Length - o);
                bool last = o + n == data.Length;
                s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                s.Write(data, o, n);
                if (last)
                    return;
            }
        }

        /// <summary>
        /// Answers each LOGIN7 with a successful login without reading the login record, so any
        /// user name and password are accepted, unlike SQL Server, which rejects a failed login.
        /// </summary>
        static void Login(BinaryWriter w)
        {
            const string name = "SqlServerStub";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarChar(w, name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            // ENVCHANGE 7: the default collation, which the client puts on every string parameter
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            Done(w, 0xFD, 0, 0);
        }

        static void Rpc(byte[] m, BinaryWriter w, string folder)
        {
            var r = new BinaryReader(new MemoryStream(m));
            r.BaseStream.Position = r.ReadInt32();
            string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadUInt16()));
            // The RPC option flags are skipped, so options such as recompile have no effect here,
            // unlike SQL Server.
            r.ReadUInt16();
            string file = Path.Combine(folder, name + ".sql");
            if (!File.Exists(file))
            {
                Error(w, 0xFE, 2812, $"Could not find stored procedure '{name}'.");
                return;
            }
            try
            {
                // One lock on one in-memory SQLite database makes procedures from all connections
                // run one at a time, and the data lives only as long as the process.
                lock (Db)
                {
                    using var cmd = Db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(file);
                    while (r.BaseStream.Position < m.Length)
                        cmd.Parameters.AddWithValue(Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte())), Value(r));
                    using var rd = cmd.ExecuteReader();
                    if (rd.FieldCount == 0)
                    {
                        Done(w, 0xFE, 0x10, rd.RecordsAffected);
                        return;
                    }
                    var rows = new List<object[]>();
                    while (rd.Read())
                    {
                        var row = new object[rd.FieldCount];
                        rd.GetValues(row);
                        rows.Add(row);
                    }
                    Table(w, rd, rows);
                }
            }
            catch (Exception e)
            {
                Error(w, 0xFE, 50000, e.Message);
            }
        }

        // Trạng thái, TYPE_INFO rồi giá trị của một tham số RPC
        static object Value(BinaryReader r)
        {
            // The parameter status byte is skipped, so output parameters never receive values
            // back, unlike SQL Server.
            r.ReadByte();
            byte type = r.ReadByte();
            if (type == 0x26 || type == 0x68 || type == 0x6D)
            {
                r.ReadByte();
                switch (r.ReadByte())
                {
                    case 0: return DBNull.Value;
                    case 1: return r.ReadByte();
                    case 2: return r.ReadInt16();
                    case 4: return type == 0x6D ? r.ReadSingle() : r.ReadInt32();
                    default: return type == 0x6D ? r.ReadDouble() : r.ReadInt64();
                }
            }
            if (type == 0xE7 && r.ReadUInt16() != 0xFFFF)
            {
                r.ReadBytes(5);
                int n = r.ReadUInt16();
                return n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            // Types such as bit or datetime are rejected here, though SQL Server accepts them.
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
        }

        // COLMETADATA, a ROW per row, DONEPROC; each column is bigint, float or nvarchar by its values
        static void Table(BinaryWriter w, SqliteDataReader rd, List<object[]> rows)
        {
            // Column types come from the returned values, not from any declared type: an all-null
            // or empty column is sent as nvarchar, and a column that mixes integers and reals is
            // sent as float.
            w.Write((byte)0x81);
            w.Write((ushort)rd.FieldCount);
            var types = new byte[rd.FieldCount];
            for (int i = 0; i < types.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => !(v is DBNull)).ToList();
                types[i] = values.Count > 0 && values.All(v => v is long) ? (byte)0x26
                    : values.Count > 0 && values.All(v => v is long || v is double) ? (byte)0x6D : (byte)0xE7;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                    w.Write((byte)8);
                BVarChar(w, rd.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == 0xE7)
                    {
                        var b = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)(b == null ? 0xFFFF : b.Length));
                        w.Write(b ?? new byte[0]);
                    }
                    else if (row[i] is DBNull)
                        w.Write((byte)0);
                    else
                    {
                        w.Write((byte)8);
                        if (types[i] == 0x26)
                            w.Write((long)row[i]);
                        else
                            w.Write(Convert.ToDouble(row[i]));
                    }
                }
            }
            Done(w, 0xFE, 0x10, rows.Count);
        }

        // ERROR then DONE or DONEPROC (token) with status 0x02
        static void Error(BinaryWriter w, byte token, int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(number);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });
            w.Write(1);
            Done(w, token, 0x02, 0);
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}

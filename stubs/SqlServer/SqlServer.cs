// A stand-in for SQL Server: answers Microsoft.Data.SqlClient on 127.0.0.1 (pre-login, login, batches,
// sp_executesql with int, nvarchar, uniqueidentifier and datetime values) from an in-memory SQLite database.
using Microsoft.Data.Sqlite;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public sealed class SqlServer : IDisposable
    {
        private const byte GuidType = 0x24, IntType = 0x26, NVarCharType = 0xE7;

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        public SqlServer()
        {
            db.Open();
            listener.Start();
            ConnectionString = $"Server=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};Encrypt=False;User ID=sa;Password=sa";
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public string ConnectionString { get; }

        public void Dispose()
        {
            listener.Stop();
            db.Dispose();
        }

        private void Serve(TcpClient client)
        {
            using NetworkStream stream = client.GetStream();
            byte[] header = new byte[8];
            while (stream.ReadAtLeast(header, 8, false) == 8)
            {
                // A message may span packets, the last one marked by bit 0x01 of its status.
                MemoryStream request = new MemoryStream();
                do
                {
                    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    request.Write(body);
                }
                while ((header[1] & 1) == 0 && stream.ReadAtLeast(header, 8) == 8);

                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply);
                // Unlike SQL Server, the stub checks no user name or password and answers every
                // login alike.
                if (header[0] == 0x12)
                {
                    // VERSION, and ENCRYPTION 2: not supported
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                }
                else if (header[0] == 0x10)
                {
                    // the collation, LOGINACK for TDS 7.4 with no program name, DONE
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0 });
                    Done(w, 0);
                }
                else
                {
                    request.Position = 0;
                    Execute(w, new BinaryReader(request, Encoding.Unicode), header[0] == 3);
                }

                byte[] payload = reply.ToArray();
                for (int at = 0; at == 0 || at < payload.Length; at += 4088)
                {
                    int size = Math.Min(4088, payload.Length - at);
                    stream.Write(new byte[] { 4, (byte)(at + size == payload.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
                    stream.Write(payload, at, size);
                }
            }
        }

        // A batch, or sp_executesql: the statement, its declarations, then the parameters
        private void Execute(BinaryWriter w, BinaryReader r, bool rpc)
        {
            long end = r.BaseStream.Length;
            // past ALL_HEADERS, and in a call past 0xFFFF, the procedure's id and the option flags
            r.BaseStream.Position = r.ReadInt32() + (rpc ? 6 : 0);
            // Statements run on SQLite, so only SQL it accepts works, and a failing statement
            // throws out of Serve without the ERROR token SQL Server would send back.
            SqliteCommand cmd = db.CreateCommand();
            if (!rpc)
            {
                cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)end));
            }
            for (int i = 0; r.BaseStream.Position < end; i++)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                object value = ReadValue(r);
                if (i == 0)
                {
                    cmd.CommandText = (string)value;
                }
                else if (i > 1)
                {
                    // The second parameter, sp_executesql's declarations, is skipped, so each
                    // value's type comes only from its own TYPE_INFO.
                    cmd.Parameters.AddWithValue(name, value);
                }
            }

            lock (db)
            {
                using SqliteDataReader reader = cmd.ExecuteReader();
                byte[] types = new byte[reader.FieldCount];
                if (types.Length > 0)
                {
                    w.Write((byte)0x81);
                    w.Write((short)types.Length);
                }
                for (int i = 0; i < types.Length; i++)
                {
                    string type = reader.GetDataTypeName(i).ToLowerInvariant();
                    // Any column type but uniqueidentifier and int goes back as nvarchar text, so
                    // a datetime column, for one, reaches the client as a string, where SQL Server
                    // would send its own type.
                    types[i] = type == "uniqueidentifier" ? GuidType : type == "int" ? IntType : NVarCharType;
                    // user type, nullable, the type with its length, the name
                    w.Write(0);
                    w.Write((short)1);
                    w.Write(types[i]);
                    w.Write(types[i] == NVarCharType ? new byte[] { 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 } : new byte[] { (byte)(types[i] == GuidType ? 16 : 4) });
                    w.Write((byte)reader.GetName(i).Length);
                    w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                }
                int rows = 0;
                while (reader.Read())
                {
                    rows++;
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                    {
                        byte[] data = reader.IsDBNull(i) ? null
                            : types[i] == GuidType ? Guid.Parse(reader.GetString(i)).ToByteArray()
                            : types[i] == IntType ? BitConverter.GetBytes(reader.GetInt32(i))
                            : Encoding.Unicode.GetBytes(reader.GetString(i));
                        int length = data?.Length ?? (types[i] == NVarCharType ? 0xFFFF : 0);
                        w.Write(types[i] == NVarCharType ? BitConverter.GetBytes((ushort)length) : new[] { (byte)length });
                        w.Write(data ?? Array.Empty<byte>());
                    }
                }
                Done(w, types.Length > 0 ? rows : Math.Max(0, reader.RecordsAffected));
            }
        }

        // A parameter's TYPE_INFO and value, a uniqueidentifier as its text so that stored IDs compare
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == NVarCharType)
            {
                r.ReadBytes(7);
                int length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            r.ReadByte();
            byte[] data = r.ReadBytes(r.ReadByte());
            return data.Length == 0 ? DBNull.Value : type switch
            {
                GuidType => new Guid(data).ToString(),
                IntType => BitConverter.ToInt32(data),
                // DATETIMN: days since 1900, then 1/300 seconds since midnight
                _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data)).AddTicks(BitConverter.ToUInt32(data, 4) * 100000L / 3)
            };
        }

        private static void Done(BinaryWriter w, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((short)0x10);
            w.Write((short)0);
            w.Write(rows);
        }
    }
}

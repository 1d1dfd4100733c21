// Stand-in for SQL Server: a TDS listener on 127.0.0.1 that speaks as much TDS as Mono's
// SqlClient uses and runs each batch on an SQLite database (Mono.Data.Sqlite). The database
// named at login is the SQLite file of that name in the folder given.
// Start: mono SqlServer.exe <port> <databaseFolder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class Program
    {
        static String _databaseFolder;

        static void Main(String[] args)
        {
            _databaseFolder = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        static void serve(TcpClient client)
        {
            SqliteConnection database = null;
            using (client)
            {
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                byte type;
                byte[] message;
                while ((message = readMessage(reader, out type)) != null)
                {
                    BinaryWriter answer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION 15.0.2000, ENCRYPTION 2 (not supported), so all stays plain text
                        answer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        database = login(message, answer);
                    }
                    else if (type == 0x01)
                    {
                        runBatch(database, message, answer);
                    }
                    else
                    {
                        // Any other packet type, such as an RPC request or an attention, gets no
                        // reply at all, where SQL Server answers both.
                        continue;
                    }
                    sendMessage(stream, ((MemoryStream)answer.BaseStream).ToArray());
                }
            }
            if (database != null)
            {
                database.Dispose();
            }
        }

        static byte[] readMessage(BinaryReader reader, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            type = 0;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                {
                    return null;
                }
                type = header[0];
                byte[] payload = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        // Answers go out as packets of type 0x04 of at most 4096 bytes, the last one flagged end of message.
        static void sendMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(4088, message.Length - offset);
                Boolean last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
        }

        static SqliteConnection login(byte[] login7, BinaryWriter answer)
        {
            // The login's user name and password are read nowhere, so any credentials are
            // accepted, where SQL Server rejects wrong ones.
            String databaseName = Encoding.Unicode.GetString(login7, BitConverter.ToUInt16(login7, 68), BitConverter.ToUInt16(login7, 70) * 2);
            try
            {
                SqliteConnection database = new SqliteConnection("Data Source=" + Path.Combine(_databaseFolder, databaseName) + ";FailIfMissing=True");
                database.Open();
                String serverName = "SQLite";
                // Only a LOGINACK and a DONE answer the login, without the ENVCHANGE tokens that
                // SQL Server sends for the database, collation and packet size.
                answer.Write((byte)0xAD);
                answer.Write((ushort)(1 + 4 + 1 + serverName.Length * 2 + 4));
                answer.Write((byte)1);
                answer.Write(new byte[] { 0x74, 0, 0, 0x04 });
                answer.Write((byte)serverName.Length);
                answer.Write(serverName.ToCharArray());
                answer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                writeDone(answer, 0x00, 0);
                return database;
            }
            catch (Exception ex)
            {
                writeError(answer, ex.Message);
                return null;
            }
        }

        static void runBatch(SqliteConnection database, byte[] batch, BinaryWriter answer)
        {
            int headersLength = BitConverter.ToInt32(batch, 0);
            String sql = Encoding.Unicode.GetString(batch, headersLength, batch.Length - headersLength);
            // SQLite knows no table hints, so each WITH (NOLOCK) is cut from the text before it
            // runs; other T-SQL that SQLite lacks still fails.
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, database))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    List<Object[]> rows = new List<Object[]>();
                    // Only the first result set is read and sent, where SQL Server returns every
                    // result set of a batch.
                    while (reader.Read())
                    {
                        Object[] row = new Object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    if (reader.FieldCount > 0)
                    {
                        writeRows(answer, reader, rows);
                    }
                    writeDone(answer, 0x10, reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected);
                }
            }
            catch (Exception ex)
            {
                answer.BaseStream.SetLength(0);
                writeError(answer, ex.Message);
            }
        }

        // COLMETADATA, then a ROW a row. A column's type is that of its first value that is not null:
        // a blob is varbinary(max), an integer bigint, a real float, anything else nvarchar(max).
        static void writeRows(BinaryWriter answer, SqliteDataReader reader, List<Object[]> rows)
        {
            byte[] types = new byte[reader.FieldCount];
            answer.Write((byte)0x81);
            answer.Write((ushort)types.Length);
            for (int column = 0; column < types.Length; column++)
            {
                Object first = rows.Find(row => !(row[column] is DBNull))?[column];
                types[column] = first is byte[] ? (byte)0xA5 : first is long || first is int ? (byte)0x26 : first is double ? (byte)0x6D : (byte)0xE7;
                answer.Write(0u);
                answer.Write((ushort)0x0001);
                answer.Write(types[column]);
                if (types[column] == 0x26 || types[column] == 0x6D)
                {
                    answer.Write((byte)8);
                }
                else
                {
                    answer.Write((ushort)0xFFFF);
                }
                if (types[column] == 0xE7)
                {
                    answer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                String name = reader.GetName(column);
                answer.Write((byte)name.Length);
                answer.Write(name.ToCharArray());
            }
            foreach (Object[] row in rows)
            {
                answer.Write((byte)0xD1);
                for (int column = 0; column < types.Length; column++)
                {
                    writeValue(answer, types[column], row[column]);
                }
            }
        }

        static void writeValue(BinaryWriter answer, byte type, Object value)
        {
            Boolean plp = type == 0xA5 || type == 0xE7;
            if (value is DBNull)
            {
                if (plp)
                {
                    answer.Write(ulong.MaxValue);
                }
                else
                {
                    answer.Write((byte)0);
                }
                return;
            }
            if (!plp)
            {
                answer.Write((byte)8);
                if (type == 0x26)
                {
                    answer.Write(Convert.ToInt64(value));
                }
                else
                {
                    answer.Write(Convert.ToDouble(value));
                }
                return;
            }
            // PLP: the total length, one chunk, then a zero length that ends it
            byte[] bytes = type == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
            answer.Write((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                answer.Write(bytes.Length);
                answer.Write(bytes);
            }
            answer.Write(0);
        }

        static void writeError(BinaryWriter answer, String message)
        {
            answer.Write((byte)0xAA);
            answer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            // Every error goes out as number 50000, class 16, state 1 with SQLite's message, not
            // with SQL Server's own number and text.
            answer.Write(50000);
            answer.Write((byte)1);
            answer.Write((byte)16);
            answer.Write((ushort)message.Length);
            answer.Write(message.ToCharArray());
            answer.Write((byte)0);
            answer.Write((byte)0);
            answer.Write(1);
            writeDone(answer, 0x02, 0);
        }

        static void writeDone(BinaryWriter answer, ushort status, long rowCount)
        {
            answer.Write((byte)0xFD);
            answer.Write(status);
            answer.Write((ushort)0);
            answer.Write(rowCount);
        }
    }
}

// SQL Server stand-in: not SQL Server. The part of TDS, SQL Server's wire protocol, with MARS,
// that System.Data.SqlClient uses to log in and run the library's statements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Builds the tokens of a TDS reply.
    /// </summary>
    public class TokenWriter
    {
        private static readonly byte[] _Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _Buffer = new MemoryStream();
        private readonly BinaryWriter _Out;

        /// <summary>
        /// Creates an empty reply.
        /// </summary>
        public TokenWriter()
        {
            _Out = new BinaryWriter(_Buffer, Encoding.Unicode);
        }

        /// <summary>
        /// The reply's bytes.
        /// </summary>
        public byte[] ToArray()
        {
            return _Buffer.ToArray();
        }

        private void BVarChar(string text)
        {
            _Out.Write((byte)text.Length);
            _Out.Write(Encoding.Unicode.GetBytes(text));
        }

        private void Token(byte token, byte[] body)
        {
            _Out.Write(token);
            _Out.Write((ushort)body.Length);
            _Out.Write(body);
        }

        private static byte[] Body(Action<TokenWriter> write)
        {
            TokenWriter body = new TokenWriter();
            write(body);
            return body.ToArray();
        }

        /// <summary>
        /// ENVCHANGE tokens for the database, the collation and the packet size, LOGINACK and DONE.
        /// </summary>
        public void LoginAck(string database, int packetSize)
        {
            Token(0xE3, Body(w => { w._Out.Write((byte)1); w.BVarChar(database); w.BVarChar(""); }));
            Token(0xE3, Body(w => { w._Out.Write((byte)7); w._Out.Write((byte)5); w._Out.Write(_Collation); w._Out.Write((byte)0); }));
            Token(0xE3, Body(w => { w._Out.Write((byte)4); w.BVarChar(packetSize.ToString()); w.BVarChar("4096"); }));
            Token(0xAD, Body(w =>
            {
                w._Out.Write((byte)1);
                w._Out.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("Stand-in");
                w._Out.Write(new byte[] { 16, 0, 0, 0 });
            }));
            Done(0, 0);
        }

        /// <summary>
        /// An ERROR token of class 16.
        /// </summary>
        public void Error(int number, string message)
        {
            Token(0xAA, Body(w =>
            {
                w._Out.Write(number);
                w._Out.Write((byte)1);
                w._Out.Write((byte)16);
                w._Out.Write((ushort)message.Length);
                w._Out.Write(Encoding.Unicode.GetBytes(message));
                w.BVarChar("");
                w.BVarChar("");
                w._Out.Write(0);
            }));
        }

        /// <summary>
        /// A DONE token; status 0x01 marks more to follow, 0x02 an error, 0x10 a valid count.
        /// </summary>
        public void Done(ushort status, long count)
        {
            _Out.Write((byte)0xFD);
            _Out.Write(status);
            _Out.Write((ushort)0);
            _Out.Write(count);
        }

        /// <summary>
        /// COLMETADATA, a ROW for each row and DONE for the reader's current result set.
        /// </summary>
        public void ResultSet(NpgsqlDataReader reader)
        {
            int columns = reader.FieldCount;
            _Out.Write((byte)0x81);
            _Out.Write((ushort)columns);
            for (int i = 0; i < columns; i++)
            {
                _Out.Write(0);
                _Out.Write((ushort)1);
                Type type = reader.GetFieldType(i);
                if (type == typeof(string))
                {
                    _Out.Write((byte)0xE7);
                    _Out.Write((ushort)8000);
                    _Out.Write(_Collation);
                }
                else
                {
                    _Out.Write(type == typeof(bool) ? (byte)0x68 : type == typeof(Guid) ? (byte)0x24 : (byte)0x26);
                    _Out.Write((byte)Value(Activator.CreateInstance(type)).Length);
                }
                BVarChar(reader.GetName(i));
            }

            long rows = 0;
            while (reader.Read())
            {
                _Out.Write((byte)0xD1);
                for (int i = 0; i < columns; i++)
                {
                    object value = reader.GetValue(i);
                    if (reader.GetFieldType(i) == typeof(string))
                    {
                        byte[] bytes = value is DBNull ? null : Encoding.Unicode.GetBytes(value.ToString());
                        _Out.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                        _Out.Write(bytes ?? new byte[0]);
                    }
                    else
                    {
                        byte[] bytes = value is DBNull ? new byte[0] : Value(value);
                        _Out.Write((byte)bytes.Length);
                        _Out.Write(bytes);
                    }
                }
                rows++;
            }
            Done(0x11, rows);
        }

        private static byte[] Value(object value)
        {
            switch (value)
            {
                case bool b: return new[] { b ? (byte)1 : (byte)0 };
                case Guid g: return g.ToByteArray();
                case short s: return BitConverter.GetBytes(s);
                case long l: return BitConverter.GetBytes(l);
                default: return BitConverter.GetBytes(Convert.ToInt32(value));
            }
        }
    }
}

namespace SqlServerStandIn
{
    /// <summary>
    /// Accepts TDS connections on 127.0.0.1 and serves each on a thread of its own.
    /// </summary>
    public static class TdsServer
    {
        /// <summary>
        /// Starts listening.
        /// </summary>
        /// <param name="port">The port; 0 for a free one.</param>
        /// <returns>The port listened on.</returns>
        public static int Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TdsConnection connection = new TdsConnection(listener.AcceptTcpClient());
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }

    /// <summary>
    /// One client connection: pre-login, login, then requests on MARS sessions, which the library
    /// always asks for. Requests are served one at a time on one PostgreSQL connection.
    /// </summary>
    internal class TdsConnection
    {
        /// <summary>
        /// A MARS session (or, with Id -1, the connection itself before MARS starts).
        /// </summary>
        private class Session
        {
            public int Id = -1;
            public int Received;    // DATA packets received
            public int Sent;        // DATA packets sent
            public MemoryStream Message = new MemoryStream();
        }

        private readonly TcpClient _Client;
        private readonly Stream _Stream;
        private NpgsqlConnection _Db;
        private int _PacketSize = 4096;

        public TdsConnection(TcpClient client)
        {
            _Client = client;
            _Client.NoDelay = true;
            _Stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                Session connection = new Session();
                byte[] prelogin = ReadMessage(connection);
                bool mars = false;
                for (int pos = 0; prelogin[pos] != 0xFF; pos += 5)
                {
                    if (prelogin[pos] == 4)
                    {
                        mars = prelogin[prelogin[pos + 1] << 8 | prelogin[pos + 2]] == 1;
                    }
                }
                // VERSION, ENCRYPTION not supported, INSTOPT, MARS as the client asked.
                Send(connection, new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                    16, 0, 0, 0, 0, 0, 2, 0, mars ? (byte)1 : (byte)0 });

                byte[] login = ReadMessage(connection);
                _PacketSize = BitConverter.ToInt32(login, 8);
                string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
                TokenWriter reply = new TokenWriter();
                try
                {
                    _Db = Database.Open(database);
                    reply.LoginAck(database, _PacketSize);
                }
                catch (NpgsqlException ex)
                {
                    reply.Error(18456, "Cannot open database \"" + database + "\" requested by the login. " + ex.Message);
                    reply.Done(0x02, 0);
                }
                Send(connection, reply.ToArray());

                Dictionary<int, Session> sessions = new Dictionary<int, Session>();
                while (_Db != null)
                {
                    byte[] header = Read(16);
                    int id = BitConverter.ToUInt16(header, 2);
                    byte[] packet = Read(BitConverter.ToInt32(header, 4) - 16);
                    if (header[1] == 0x01)
                    {
                        sessions[id] = new Session { Id = id };
                    }
                    else if (header[1] == 0x08)
                    {
                        Session session = sessions[id];
                        session.Received++;
                        byte[] message = Collect(session, packet);
                        if (message != null)
                        {
                            Serve(session, packet[0], message);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                _Db?.Dispose();
                _Client.Dispose();
            }
        }

        private byte[] Read(int count)
        {
            byte[] retval = new byte[count];
            _Stream.ReadExactly(retval);
            return retval;
        }

        /// <summary>
        /// Adds a TDS packet to the session's message, and returns the whole message when it was
        /// its last packet, else null.
        /// </summary>
        private static byte[] Collect(Session session, byte[] packet)
        {
            session.Message.Write(packet, 8, packet.Length - 8);
            if ((packet[1] & 0x01) == 0)
            {
                return null;
            }
            byte[] retval = session.Message.ToArray();
            session.Message = new MemoryStream();
            return retval;
        }

        /// <summary>
        /// Reads a whole TDS message before MARS starts, and returns its payload.
        /// </summary>
        private byte[] ReadMessage(Session connection)
        {
            while (true)
            {
                byte[] header = Read(8);
                byte[] packet = new byte[header[2] << 8 | header[3]];
                header.CopyTo(packet, 0);
                _Stream.ReadExactly(packet, 8, packet.Length - 8);
                byte[] retval = Collect(connection, packet);
                if (retval != null)
                {
                    return retval;
                }
            }
        }

        /// <summary>
        /// Runs a request (SQL batch, RPC or attention) and sends the reply.
        /// </summary>
        private void Serve(Session session, byte type, byte[] message)
        {
            TokenWriter reply = new TokenWriter();
            int pos = message.Length > 0 ? BitConverter.ToInt32(message, 0) : 0; // ALL_HEADERS
            if (type == 0x01)
            {
                Database.Execute(_Db, Encoding.Unicode.GetString(message, pos, message.Length - pos), new Dictionary<string, object>(), reply);
            }
            else if (type == 0x03)
            {
                // sp_executesql: the statement, the declarations, then the named parameters.
                int nameLength = BitConverter.ToUInt16(message, pos);
                pos += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
                List<object> values = new List<object>();
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 1 + message[pos] * 2 + 1;
                    byte paramType = message[pos++];
                    object value;
                    if (paramType == 0xE7)
                    {
                        int length = BitConverter.ToUInt16(message, pos + 7);
                        pos += 9;
                        value = length == 0xFFFF ? null : Encoding.Unicode.GetString(message, pos, length);
                        pos += length == 0xFFFF ? 0 : length;
                    }
                    else
                    {
                        // INTN, BITN and GUIDN: the maximum length, the length, the value.
                        int length = message[pos + 1];
                        byte[] bytes = message.AsSpan(pos + 2, length).ToArray();
                        pos += 2 + length;
                        value = length == 0 ? null
                            : paramType == 0x68 ? bytes[0] != 0
                            : paramType == 0x24 ? new Guid(bytes)
                            : length == 8 ? BitConverter.ToInt64(bytes) : (object)BitConverter.ToInt32(bytes);
                    }
                    values.Add(value);
                    if (name.Length > 0)
                    {
                        parameters[name.Substring(1)] = value;
                    }
                }
                Database.Execute(_Db, (string)values[0], parameters, reply);
            }
            else
            {
                reply.Done(0x20, 0);
            }
            Send(session, reply.ToArray());
        }

        /// <summary>
        /// Sends a reply as TDS packets within the packet size, on the session's MARS session.
        /// </summary>
        private void Send(Session session, byte[] payload)
        {
            int chunk = _PacketSize - 8;
            for (int offset = 0, id = 1; offset < payload.Length; offset += chunk, id++)
            {
                int length = Math.Min(chunk, payload.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = offset + length == payload.Length ? (byte)1 : (byte)0;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = (byte)id;
                Array.Copy(payload, offset, packet, 8, length);
                if (session.Id < 0)
                {
                    _Stream.Write(packet);
                }
                else
                {
                    WriteSmux(session, packet);
                }
            }
        }

        /// <summary>
        /// Writes a MARS DATA packet, giving the client a window of the DATA received so far
        /// plus 4.
        /// </summary>
        private void WriteSmux(Session session, byte[] packet)
        {
            byte[] smux = new byte[16 + packet.Length];
            smux[0] = 0x53;
            smux[1] = 0x08;
            BitConverter.TryWriteBytes(smux.AsSpan(2), (ushort)session.Id);
            BitConverter.TryWriteBytes(smux.AsSpan(4), smux.Length);
            BitConverter.TryWriteBytes(smux.AsSpan(8), ++session.Sent);
            BitConverter.TryWriteBytes(smux.AsSpan(12), session.Received + 4);
            packet.CopyTo(smux, 16);
            _Stream.Write(smux);
        }
    }
}

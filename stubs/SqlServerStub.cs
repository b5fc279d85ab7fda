// Stand-in for SQL Server, which can't be had on these machines; used by the tests only. It listens
// on loopback and speaks just enough TDS 7.4 for System.Data.SqlClient to log in and run a batch
// "SELECT <literal> AS <name>, ..." (literal: an integer, NULL, or a string), answered with one row
// built from the query text. Any other batch gets an error.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nordetra.Stubs
{
    public class SqlServerStub : IDisposable
    {
        private const string literal = @"-?\d+|NULL|N?'(?:[^']|'')*'";
        private static Regex selectRegex = new Regex(String.Format(@"^\s*SELECT\s+(?<Value>{0})\s+AS\s+(?<Name>\w+)(\s*,\s*(?<Value>{0})\s+AS\s+(?<Name>\w+))*\s*;?\s*$", literal), RegexOptions.IgnoreCase);

        private TcpListener listener;

        public SqlServerStub()
        {
            this.listener = new TcpListener(IPAddress.Loopback, 0);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public string ConnectionString
        {
            get { return String.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=x;Encrypt=false", this.Port); }
        }

        public void Dispose()
        {
            this.listener.Stop();
        }

        private void accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => this.serve(client)) { IsBackground = true }.Start();
            }
        }

        private void serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = readMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case 0x12:
                                send(stream, new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                                break;
                            case 0x10:
                                send(stream, loginAck());
                                break;
                            case 0x01:
                                var headersLength = BitConverter.ToInt32(message, 0);
                                send(stream, answer(Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength)));
                                break;
                            default:
                                return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A connection that fails is dropped; the server goes on.
            }
        }

        private static byte[] readMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!readFully(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!readFully(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool readFully(Stream stream, byte[] buffer, int count)
        {
            for (var read = 0; read < count; )
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void send(Stream stream, byte[] payload)
        {
            const int maxBody = 4096 - 8;
            var offset = 0;
            byte packetId = 1;
            do
            {
                var count = Math.Min(maxBody, payload.Length - offset);
                var last = offset + count == payload.Length;
                var length = count + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, count);
                offset += count;
            }
            while (offset < payload.Length);
        }

        private static byte[] loginAck()
        {
            var writer = new BinaryWriter(new MemoryStream());
            var program = Encoding.Unicode.GetBytes("SqlServerStub");
            writer.Write((byte)0xAD);
            writer.Write((short)(1 + 4 + 1 + program.Length + 4));
            writer.Write((byte)0x01);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(program.Length / 2));
            writer.Write(program);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            writeDone(writer, 0, 0, 0);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        private static byte[] answer(string query)
        {
            var writer = new BinaryWriter(new MemoryStream());
            var match = selectRegex.Match(query);
            if (!match.Success)
            {
                writeError(writer, 102, String.Format("Incorrect syntax: the stand-in only answers SELECT <literal> AS <name>, ...: {0}", query));
                writeDone(writer, 0x0002, 0, 0);
                return ((MemoryStream)writer.BaseStream).ToArray();
            }

            var names = match.Groups["Name"].Captures.Cast<Capture>().Select(x => x.Value).ToArray();
            var values = match.Groups["Value"].Captures.Cast<Capture>().Select(x => parseLiteral(x.Value)).ToArray();

            writer.Write((byte)0x81);
            writer.Write((short)names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                writer.Write(0);
                writer.Write((short)0x0001);
                var text = values[i] as string;
                if (text == null)
                {
                    writer.Write(new byte[] { 0x26, 0x04 });
                }
                else
                {
                    writer.Write((byte)0xE7);
                    writer.Write((short)Math.Max(2, Encoding.Unicode.GetByteCount(text)));
                    writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                writer.Write((byte)names[i].Length);
                writer.Write(Encoding.Unicode.GetBytes(names[i]));
            }

            writer.Write((byte)0xD1);
            foreach (var value in values)
            {
                if (value == null)
                {
                    writer.Write((byte)0x00);
                }
                else if (value is int)
                {
                    writer.Write((byte)0x04);
                    writer.Write((int)value);
                }
                else
                {
                    var bytes = Encoding.Unicode.GetBytes((string)value);
                    writer.Write((short)bytes.Length);
                    writer.Write(bytes);
                }
            }

            writeDone(writer, 0x0010, 0x00C1, 1);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        private static object parseLiteral(string value)
        {
            if (value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (value.EndsWith("'"))
            {
                var start = value.IndexOf('\'') + 1;
                return value.Substring(start, value.Length - start - 1).Replace("''", "'");
            }
            return Int32.Parse(value);
        }

        private static void writeError(BinaryWriter writer, int number, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            var server = Encoding.Unicode.GetBytes("127.0.0.1");
            writer.Write((byte)0xAA);
            writer.Write((short)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)15);
            writer.Write((short)(text.Length / 2));
            writer.Write(text);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(1);
        }

        private static void writeDone(BinaryWriter writer, short status, short command, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }
    }
}

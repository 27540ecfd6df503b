// Stands in for the HslCommunication library, written from this program's calls: a virtual S7
// controller whose DB blocks the program reads and writes, served to S7 clients over
// ISO-on-TCP (RFC 1006): connect, setup communication, read var and write var on area DB.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using HslCommunication.Core;

namespace HslCommunication.Profinet.Siemens
{
    public class SiemensS7Server
    {
        /// <summary>
        /// Every block has this many bytes, zero-filled when it is added.
        /// </summary>
        private const int BlockSize = 65536;

        /// <summary>
        /// S7 return codes of one item.
        /// </summary>
        private const byte Fine = 0xFF, NoSuchBlock = 0x0A, OutOfRange = 0x05;

        /// <summary>
        /// The blocks by number; locking it keeps each read or write whole.
        /// </summary>
        private readonly Dictionary<int, byte[]> blocks = new Dictionary<int, byte[]>();
        private readonly IByteTransform byteTransform = new ReverseBytesTransform();

        /// <summary>
        /// Listens on the port on all interfaces and answers each client on a background task
        /// until the process ends. Only TCP is served, whatever the second argument says.
        /// </summary>
        public void ServerStart(int port, bool modeTcp)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void AddDbBlock(int number)
        {
            lock (blocks)
            {
                blocks.TryAdd(number, new byte[BlockSize]);
            }
        }

        public OperateResult<short> ReadInt16(string address)
        {
            return Read(address, 2, b => byteTransform.TransInt16(b, 0));
        }

        public OperateResult<ushort> ReadUInt16(string address)
        {
            return Read(address, 2, b => byteTransform.TransUInt16(b, 0));
        }

        public OperateResult<int> ReadInt32(string address)
        {
            return Read(address, 4, b => byteTransform.TransInt32(b, 0));
        }

        public OperateResult<uint> ReadUInt32(string address)
        {
            return Read(address, 4, b => byteTransform.TransUInt32(b, 0));
        }

        public OperateResult<float> ReadFloat(string address)
        {
            return Read(address, 4, b => byteTransform.TransSingle(b, 0));
        }

        public OperateResult<byte> ReadByte(string address)
        {
            return Read(address, 1, b => b[0]);
        }

        /// <summary>
        /// Reads the bit that the address names after the byte ("DB1.2.1"), bit 0 without one.
        /// </summary>
        public OperateResult<bool> ReadBool(string address)
        {
            var bit = ParseAddress(address).Bit;
            return Read(address, 1, b => (b[0] >> bit & 1) == 1);
        }

        /// <summary>
        /// Reads an S7 string: byte 0 the maximum length, byte 1 the actual length, then the text.
        /// </summary>
        public OperateResult<string> ReadString(string address)
        {
            var (block, start, _) = ParseAddress(address);
            lock (blocks)
            {
                var header = new byte[2];
                if (Access(block, start, header, false) != Fine)
                {
                    return new OperateResult<string>();
                }
                var text = new byte[header[1]];
                var isSuccess = Access(block, start + 2, text, false) == Fine;
                return new OperateResult<string> { IsSuccess = isSuccess, Content = isSuccess ? Encoding.UTF8.GetString(text) : null };
            }
        }

        /// <summary>
        /// Reads T's ReadCount bytes into a new T.
        /// </summary>
        public OperateResult<T> ReadCustomer<T>(string address) where T : IDataTransfer, new()
        {
            var content = new T();
            return Read(address, content.ReadCount, b =>
            {
                content.ParseSource(b);
                return content;
            });
        }

        public OperateResult WriteCustomer<T>(string address, T data) where T : IDataTransfer
        {
            return Write(address, data.ToSource());
        }

        public OperateResult Write(string address, byte[] value)
        {
            var (block, start, _) = ParseAddress(address);
            return new OperateResult { IsSuccess = Access(block, start, value, true) == Fine };
        }

        public OperateResult Write(string address, byte value)
        {
            return Write(address, new[] { value });
        }

        public OperateResult Write(string address, short value)
        {
            return Write(address, BigEndian(2, b => BinaryPrimitives.WriteInt16BigEndian(b, value)));
        }

        public OperateResult Write(string address, ushort value)
        {
            return Write(address, BigEndian(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value)));
        }

        public OperateResult Write(string address, int value)
        {
            return Write(address, BigEndian(4, b => BinaryPrimitives.WriteInt32BigEndian(b, value)));
        }

        public OperateResult Write(string address, uint value)
        {
            return Write(address, BigEndian(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value)));
        }

        public OperateResult Write(string address, float value)
        {
            return Write(address, BigEndian(4, b => BinaryPrimitives.WriteSingleBigEndian(b, value)));
        }

        public OperateResult Write(string address, bool value)
        {
            var (block, start, bit) = ParseAddress(address);
            return new OperateResult { IsSuccess = WriteBit(block, start, bit, value) == Fine };
        }

        /// <summary>
        /// Writes an S7 string, keeping the maximum length already in byte 0 (the text's own length
        /// where byte 0 is still zero) and cutting the text to it.
        /// </summary>
        public OperateResult Write(string address, string value)
        {
            var (block, start, _) = ParseAddress(address);
            lock (blocks)
            {
                var header = new byte[1];
                if (Access(block, start, header, false) != Fine)
                {
                    return new OperateResult();
                }
                var text = Encoding.UTF8.GetBytes(value);
                int max = header[0] == 0 ? Math.Min(text.Length, 254) : header[0];
                int length = Math.Min(text.Length, max);
                return Write(address, new byte[] { (byte)max, (byte)length }.Concat(text.Take(length)).ToArray());
            }
        }

        /// <summary>
        /// Splits "DB&lt;n&gt;.&lt;byte&gt;" or "DB&lt;n&gt;.&lt;byte&gt;.&lt;bit&gt;" into block, byte and bit.
        /// </summary>
        private static (int Block, int Start, int Bit) ParseAddress(string address)
        {
            var parts = address.Substring(2).Split('.');
            return (int.Parse(parts[0]), int.Parse(parts[1]), parts.Length > 2 ? int.Parse(parts[2]) : 0);
        }

        /// <summary>
        /// A buffer of the length, filled by the big-endian write.
        /// </summary>
        private static byte[] BigEndian(int length, Action<byte[]> write)
        {
            var buffer = new byte[length];
            write(buffer);
            return buffer;
        }

        private OperateResult<T> Read<T>(string address, int length, Func<byte[], T> convert)
        {
            var (block, start, _) = ParseAddress(address);
            var buffer = new byte[length];
            if (Access(block, start, buffer, false) != Fine)
            {
                return new OperateResult<T>();
            }
            return new OperateResult<T> { IsSuccess = true, Content = convert(buffer) };
        }

        /// <summary>
        /// Copies between a block and the buffer, and gives the S7 return code.
        /// </summary>
        private byte Access(int block, int start, byte[] buffer, bool write)
        {
            lock (blocks)
            {
                if (!blocks.TryGetValue(block, out var data))
                {
                    return NoSuchBlock;
                }
                if (start < 0 || start + buffer.Length > data.Length)
                {
                    return OutOfRange;
                }
                if (write)
                {
                    Buffer.BlockCopy(buffer, 0, data, start, buffer.Length);
                }
                else
                {
                    Buffer.BlockCopy(data, start, buffer, 0, buffer.Length);
                }
                return Fine;
            }
        }

        private byte WriteBit(int block, int start, int bit, bool value)
        {
            lock (blocks)
            {
                var current = new byte[1];
                var code = Access(block, start, current, false);
                if (code != Fine)
                {
                    return code;
                }
                current[0] = (byte)(value ? current[0] | 1 << bit : current[0] & ~(1 << bit));
                return Access(block, start, current, true);
            }
        }

        /// <summary>
        /// Answers one client's packets in turn, each in one write, until the connection ends.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var header = new byte[4];
                    while (true)
                    {
                        stream.ReadExactly(header);
                        var packet = new byte[(header[2] << 8 | header[3]) - 4];
                        stream.ReadExactly(packet);
                        var answer = Answer(packet);
                        if (answer != null)
                        {
                            stream.Write(answer);
                        }
                    }
                }
                catch (Exception)
                {
                    // The client closed the connection or sent what is not S7.
                }
            }
        }

        /// <summary>
        /// Answers one packet after its TPKT header: a COTP connection request or an S7 job.
        /// </summary>
        private byte[] Answer(byte[] packet)
        {
            if (packet[1] == 0xE0)
            {
                // The confirm echoes the request, with its source as destination and class 0.
                var confirm = (byte[])packet.Clone();
                confirm[1] = 0xD0;
                confirm[2] = packet[4];
                confirm[3] = packet[5];
                confirm[4] = 0x00;
                confirm[5] = 0x01;
                confirm[6] = 0x00;
                return Frame(confirm);
            }
            if (packet[1] != 0xF0)
            {
                return null;
            }
            var job = packet.AsSpan(packet[0] + 1);
            int paramLength = BinaryPrimitives.ReadUInt16BigEndian(job.Slice(6));
            var param = job.Slice(10, paramLength);
            var data = job.Slice(10 + paramLength);
            var answerParam = new List<byte> { param[0], param[1] };
            var answerData = new List<byte>();
            byte errorClass = 0, errorCode = 0;
            if (job[1] == 0x01 && param[0] == 0xF0)
            {
                answerParam.AddRange(param.Slice(2, 4).ToArray());
                ushort pduLength = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(param.Slice(6)), (ushort)960);
                answerParam.Add((byte)(pduLength >> 8));
                answerParam.Add((byte)pduLength);
            }
            else if (job[1] == 0x01 && (param[0] == 0x04 || param[0] == 0x05))
            {
                for (int i = 0, next = 0; i < param[1]; i++)
                {
                    var item = param.Slice(2 + 12 * i, 12);
                    bool isBit = item[3] == 0x01;
                    int count = BinaryPrimitives.ReadUInt16BigEndian(item.Slice(4));
                    int block = item[8] == 0x84 ? BinaryPrimitives.ReadUInt16BigEndian(item.Slice(6)) : -1;
                    int address = item[9] << 16 | item[10] << 8 | item[11];
                    bool isLast = i == param[1] - 1;
                    if (param[0] == 0x04)
                    {
                        int size = item[3] switch { 0x04 or 0x05 => 2, 0x06 or 0x07 or 0x08 => 4, _ => 1 };
                        var buffer = new byte[isBit ? 1 : size * count];
                        var code = Access(block, address >> 3, buffer, false);
                        if (code != Fine)
                        {
                            answerData.AddRange(new byte[] { code, 0, 0, 0 });
                            continue;
                        }
                        if (isBit)
                        {
                            buffer[0] = (byte)(buffer[0] >> (address & 7) & 1);
                        }
                        int bits = isBit ? 1 : buffer.Length * 8;
                        answerData.AddRange(new byte[] { Fine, (byte)(isBit ? 0x03 : 0x04), (byte)(bits >> 8), (byte)bits });
                        answerData.AddRange(buffer);
                        if (buffer.Length % 2 == 1 && !isLast)
                        {
                            answerData.Add(0);
                        }
                    }
                    else
                    {
                        // Bit and byte lengths count bits; octet strings and the rest count bytes.
                        int length = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(next + 2));
                        length = data[next + 1] switch { 0x03 => (length + 7) / 8, 0x04 or 0x05 => length / 8, _ => length };
                        var value = data.Slice(next + 4, length).ToArray();
                        next += 4 + length + (length % 2 == 1 && !isLast ? 1 : 0);
                        answerData.Add(isBit
                            ? WriteBit(block, address >> 3, address & 7, (value[0] & 1) == 1)
                            : Access(block, address >> 3, value, true));
                    }
                }
            }
            else
            {
                // Not in the subset served: answered with an error, without parameters.
                answerParam.Clear();
                errorClass = 0x81;
                errorCode = 0x04;
            }
            var answer = new List<byte> { 0x02, 0xF0, 0x80, 0x32, 0x03, 0x00, 0x00, job[4], job[5] };
            answer.AddRange(new byte[] { (byte)(answerParam.Count >> 8), (byte)answerParam.Count, (byte)(answerData.Count >> 8), (byte)answerData.Count });
            answer.AddRange(new byte[] { errorClass, errorCode });
            answer.AddRange(answerParam);
            answer.AddRange(answerData);
            return Frame(answer.ToArray());
        }

        /// <summary>
        /// Puts the TPKT header, with the whole packet's length, before the payload.
        /// </summary>
        private static byte[] Frame(byte[] payload)
        {
            int length = payload.Length + 4;
            return new byte[] { 0x03, 0x00, (byte)(length >> 8), (byte)length }.Concat(payload).ToArray();
        }
    }
}

/*
 * Defines the record a conveyor station slot holds and converts it to and from raw S7 bytes for
 * the HslCommunication ReadCustomer and WriteCustomer calls. Every member works on the writable
 * properties in the order reflection returns them. The constructor sums their sizes into
 * ReadCount, ParseSource reads them from a byte array, and ToSource writes them back out. Numbers
 * are big-endian, and a string takes 28 bytes: a capacity byte, a length byte and 26 characters.
 */
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Profinet.Siemens;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace S7VirtualServerConsole
{
    public class DeviceCommand : IDataTransfer
    {
        public ushort InteractiveSignal { get; set; }
        public string Barcode { get;set; }
        public int TargetAddress { get;set; }
        public int TaskNum { get; set; }
        /// <summary>
        /// Has no setter, so the CanWrite filter leaves it out of the layout it describes.
        /// </summary>
        public ushort ReadCount { get; }

        /// <summary>
        /// Reads multi-byte numbers in the reversed, big-endian byte order that ToSource produces.
        /// </summary>
        private IByteTransform byteTransform = new ReverseBytesTransform();
        public DeviceCommand()
        {
            ushort len = 0;
            // Sizes follow the layout that ParseSource and ToSource use: 2 bytes for 16-bit types,
            // 4 for 32-bit types and Single, and 28 for String; Boolean and other unlisted types
            // throw.
            PropertyInfo[] props = GetType().GetProperties().Where(x => x.CanWrite).ToArray();
            foreach (PropertyInfo propertyInfo in props)
            {
                TypeCode propertyTypeCode = Type.GetTypeCode(propertyInfo.PropertyType);
                switch (propertyTypeCode)
                {
                    case TypeCode.Char:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                        len++;
                        break;
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                        len+=2;
                        break;
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Single:
                        len+=4;
                        break;
                    case TypeCode.String:
                        len += 28;
                        break;
                    default:
                        throw new NotSupportedException("Unsupported primitive type: " + propertyInfo.PropertyType);
                }
            }
            // With InteractiveSignal, Barcode, TargetAddress and TaskNum, this is 2 + 28 + 4 + 4 =
            // 38.
            ReadCount = len;
        }
        /// <summary>
        /// Fills the properties from Content starting at offset 0; index walks the bytes while read
        /// walks the properties.
        /// </summary>
        public void ParseSource(byte[] Content)
        {
            PropertyInfo[] props = GetType().GetProperties().Where(x => x.CanWrite).ToArray();
            // The loop ends after the last property, and Content must hold at least ReadCount
            // bytes.
            for (int index = 0, read = 0; read < props.Length; read++)
            {
                PropertyInfo propertyInfo = props[read];
                TypeCode propertyTypeCode = Type.GetTypeCode(propertyInfo.PropertyType);
                switch (propertyTypeCode)
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                        propertyInfo.SetValue(this, Content[index]);
                        index +=1;
                        break;
                    case TypeCode.Char:
                        propertyInfo.SetValue(this, (char)Content[index]);
                        index += 2;
                        break;
                    case TypeCode.Int16:
                        propertyInfo.SetValue(this, byteTransform.TransInt16(Content, index));
                        index += 2;
                        break;
                    case TypeCode.UInt16:
                        propertyInfo.SetValue(this, byteTransform.TransUInt16(Content, index));
                        index += 2;
                        break;
                    case TypeCode.Single:
                        propertyInfo.SetValue(this, byteTransform.TransSingle(Content, index));
                        index += 4;
                        break;
                    case TypeCode.Int32:
                        propertyInfo.SetValue(this, byteTransform.TransInt32(Content, index));
                        index += 4;
                        break;
                    case TypeCode.UInt32:
                        propertyInfo.SetValue(this, byteTransform.TransUInt32(Content, index));
                        index += 4;
                        break;
                    case TypeCode.String:
                        // Byte index holds the capacity and index + 1 holds the actual length, so
                        // 26, 2, 'A', 'B' yields "AB"; the field always advances 28 bytes.
                        propertyInfo.SetValue(this, Encoding.Default.GetString(Content,index+2,Content[index+1]));

                        index += 28;
                        break;
                    default:
                        throw new NotSupportedException("Unsupported primitive type: " + propertyInfo.PropertyType);
                }
            }
        }

        public byte[] ToSource()
        {
            // flag is -1 only while the first property is handled, so a null there is passed over
            // and adds no bytes, while a null in any later property throws.
            int flag = -1;
            List<byte> _content = new List<byte>();
            PropertyInfo[] props = GetType().GetProperties().Where(x => x.CanWrite).ToArray();
            foreach (PropertyInfo propertyInfo in props)
            {
                object value = propertyInfo.GetValue(this);
                if (value == null && !(flag == -1))
                {
                    throw new Exception("DeviceCommand错误");
                }
                if (flag == -1)
                    flag = 2;

                TypeCode propertyTypeCode = Type.GetTypeCode(propertyInfo.PropertyType);
                switch (propertyTypeCode)
                {
                    case TypeCode.Char:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                        if (value != null)
                        {
                            _content.Add((byte)value);
                        }
                        else
                        {
                            flag = 1;
                        }
                        break;
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                        if (value != null)
                        {
                            // BitConverter gives host byte order; reversing it makes the value
                            // big-endian on a little-endian host, matching ReverseBytesTransform
                            // in ParseSource.
                            byte[] bbuf = BitConverter.GetBytes(Convert.ToUInt16(value));
                            System.Array.Reverse(bbuf);
                            _content.AddRange(bbuf);
                        }
                        else
                        {
                            flag = 1;
                        }
                        break;
                    case TypeCode.Single:
                        if (value != null)
                        {
                            byte[] bbuf = BitConverter.GetBytes(Convert.ToSingle(value));
                            System.Array.Reverse(bbuf);
                            _content.AddRange(bbuf);
                        }
                        else
                        {
                            flag = 1;
                        }
                        break;
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                        if (value != null)
                        {
                            // Int32 and UInt32 both go through ToUInt32 and are then reversed like
                            // the 16-bit case.
                            byte[] bbuf = BitConverter.GetBytes(Convert.ToUInt32(value));
                            System.Array.Reverse(bbuf);
                            _content.AddRange(bbuf);
                        }
                        else
                        {
                            flag = 1;
                        }
                        break;
                    case TypeCode.String:
                        if (value != null)
                        {
                            //第一个字节和总存储空间
                            byte[] bbuf = Encoding.Default.GetBytes(value.ToString());
                            // Writes capacity 26, then the character count, then the encoded text,
                            // then zeros up to 26 characters, so "AB" becomes 26, 2, 'A', 'B' and
                            // 24 zeros, 28 bytes in all.
                            _content.Add(26);
                            //string类型，第一个字节位存储长度，第二个字节位存储实际长度，默认初始化28
                            _content.Add(Convert.ToByte(value.ToString().Length));
                            _content.AddRange(bbuf);
                            for (int i = 0; i < 26 - value.ToString().Length; i++)
                            {
                                _content.Add(0);
                            }
                        }
                        else
                        {
                            flag = 1;
                        }
                        break;
                    default:
                        throw new NotSupportedException("Unsupported primitive type: " + propertyInfo.PropertyType);
                }
            }
            // For the current properties the result is 38 bytes, matching ReadCount when Barcode
            // is set and has at most 26 characters.
            return _content.ToArray();
        }
    }
}

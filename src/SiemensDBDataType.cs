/*
 * Maps Siemens data-type names such as "dint" or "w" to .NET TypeCode values, without regard to
 * case.
 */
using HslCommunication;
using HslCommunication.Profinet.Siemens;
using System;
using System.Runtime.CompilerServices;

namespace S7VirtualServerConsole
{
    public class SiemensDBDataType
    {
        /// <summary>
        /// The names are lowercase because GetTypeCode lowers its input before matching.
        /// </summary>
        public const string DataType_DInt = "dint";
        public const string DataType_Bool = "bool";
        public const string DataType_String = "string";
        public const string DataType_Int = "int";
        public const string DataType_Byte = "byte";
        /// <summary>
        /// bytearray and chararray have no case in GetTypeCode, so passing them throws.
        /// </summary>
        public const string DataType_ByteArray = "bytearray";

        public const string DataType_DW = "dw";

        public const string DataType_W = "w";

        public const string DataType_Float = "float";

        public const string DataType_Char = "char";

        public const string DataType_CharArray = "chararray";

        /// <summary>
        /// "DInt" becomes "dint" and maps to Int32; dw and w are the unsigned 32- and 16-bit forms,
        /// and int is 16-bit.
        /// </summary>
        public static TypeCode GetTypeCode(string dataType)
        {
            TypeCode typeCode;
            // A null dataType throws NullReferenceException here.
            string lowerType = dataType.ToLower();
            switch (lowerType)
            {
                case DataType_DInt:
                    typeCode = TypeCode.Int32;
                    break;
                case DataType_DW:
                    typeCode = TypeCode.UInt32;
                    break;
                case DataType_Int:
                    typeCode = TypeCode.Int16;
                    break;
                case DataType_W:
                    typeCode = TypeCode.UInt16;
                    break;
                case DataType_Float:
                    typeCode = TypeCode.Single;
                    break;
                // Maps to Boolean, which DeviceCommand's sizing does not accept.
                case DataType_Bool:
                    typeCode = TypeCode.Boolean;
                    break;
                case DataType_Byte:
                    typeCode = TypeCode.Byte;
                    break;
                case DataType_String:
                    typeCode = TypeCode.String;
                    break;
                case DataType_Char:
                    typeCode=TypeCode.Char;
                    break;
                default:
                    // Any unlisted name throws SwitchExpressionException carrying the lowered
                    // name.
                    throw new SwitchExpressionException(lowerType);
            }
            return typeCode;
        }
    }
}

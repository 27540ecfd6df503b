/*
 * Tests StackerCommunicator on a fresh SiemensS7Server with block DB1 for each test. Values set by
 * data type must read back as the expected type, bad values and unknown types must throw, and a
 * missing file must give a fixed message.
 */
using System;
using HslCommunication.Profinet.Siemens;
using Xunit;

namespace S7VirtualServerConsole.Tests
{
    public class StackerCommunicatorTests
    {
        private readonly StackerCommunicator stacker = new StackerCommunicator { s7NetServer = new SiemensS7Server() };

        public StackerCommunicatorTests()
        {
            stacker.s7NetServer.AddDbBlock(1);
        }

        [Theory]
        [InlineData("DInt", -70000, -70000)]
        [InlineData("dw", 4000000000L, 4000000000u)]
        [InlineData("INT", "-12", (short)-12)]
        [InlineData("w", 65535, (ushort)65535)]
        [InlineData("Float", 1.5, 1.5f)]
        [InlineData("Bool", 1, true)]
        [InlineData("Byte", 200, (byte)200)]
        [InlineData("String", 42, "42")]
        public void SetConvertsByDataTypeAndGetReadsItBack(string dataType, object value, object expected)
        {
            // Offset 2.1 means byte 2, bit 1. Type names match in any case and by short forms such
            // as dw and w, and the string "-12" becomes short -12.
            var config = new DBConfig { DBBlock = "DB1", Offset = 2.1m, DataType = dataType };

            stacker.Set(config, value);

            Assert.Equal(expected, stacker.Get(config));
        }

        [Fact]
        public void SetRefusesAnIntOutOfRangeAndWritesNothingForChar()
        {
            // 40000 exceeds short's 32767, so the write throws. The char write must leave DB1.0 at
            // zero, which 'A' as byte 65 would not.
            Assert.Throws<OverflowException>(() => stacker.Set("DB1.0", "int", 40000));
            stacker.Set("DB1.0", "char", 'A');
            Assert.Equal(0, stacker.Get<Int16>("DB1.0"));
        }

        [Fact]
        public void GetRefusesAnUnknownDataType()
        {
            Assert.Throws<Exception>(() => stacker.Get(new DBConfig { DBBlock = "DB1", Offset = 0, DataType = "chararray" }));
        }

        [Fact]
        public void ReadFileOfAMissingFileGivesTheFixedMessage()
        {
            Assert.Equal("不存在相应的目录", StackerCommunicator.ReadFile("/no/such/ServerConfig.json"));
        }
    }
}

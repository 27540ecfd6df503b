/*
 * Checks the 38-byte station record that a DeviceCommand turns into, byte by byte. It also checks
 * that parsing those bytes gives back every field, and that a null barcode makes serializing
 * throw.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace S7VirtualServerConsole.Tests
{
    public class DeviceCommandTests
    {
        [Fact]
        public void ToSourceLaysOutTheStationRecordThatParseSourceReadsBack()
        {
            var command = new DeviceCommand { InteractiveSignal = 5, Barcode = "AB12", TargetAddress = 103, TaskNum = 70000 };

            var source = command.ToSource();

            Assert.Equal(38, command.ReadCount);
            Assert.Equal(38, source.Length);
            Assert.Equal(new byte[] { 0, 5, 26, 4 }, source.Take(4));
            Assert.Equal("AB12", Encoding.ASCII.GetString(source, 4, 4));
            // The barcode's two header bytes plus 26 text bytes end at 2 + 2 + 26 = 30. From
            // there, TargetAddress 103 and then TaskNum 70000 = 0x00011170 are stored big-endian.
            Assert.Equal(new byte[] { 0, 0, 0, 103, 0, 1, 0x11, 0x70 }, source.Skip(30));
            var parsed = new DeviceCommand();
            parsed.ParseSource(source);
            Assert.Equal((5, "AB12", 103, 70000), (parsed.InteractiveSignal, parsed.Barcode, parsed.TargetAddress, parsed.TaskNum));
        }

        [Fact]
        public void ToSourceRefusesANullBarcode()
        {
            Assert.Throws<Exception>(() => new DeviceCommand { InteractiveSignal = 5 }.ToSource());
        }
    }
}

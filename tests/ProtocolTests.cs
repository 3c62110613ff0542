/*
 * Checks the protocol helpers with no network: Tuya33Client.Crc against the CRC-32 check value,
 * Tuya33Client.Decode on response frames built here, CurtainReading.Parse on data-point JSON, and
 * how DisplayPosition snaps to presets.
 */
using System;
using System.Text;
using Xunit;

namespace ExtensionDevice_SOLVADOR_Curtain.Tests
{
    public class ProtocolTests
    {
        // A response frame: header, return code, body, CRC, suffix.
        private static byte[] Response(uint returnCode, int bodyLength)
        {
            // 28 bytes = 16 header + 4 return code + 4 CRC + 4 suffix. The length field at offset
            // 12 counts everything after the header, for example 12 for an empty body. The
            // sequence at offset 4 stays zero.
            byte[] frame = new byte[28 + bodyLength];
            Put(frame, 0, 0x55AA); Put(frame, 8, 10); Put(frame, 12, (uint)frame.Length - 16); Put(frame, 16, returnCode);
            Put(frame, frame.Length - 8, Tuya33Client.Crc(frame, frame.Length - 8)); Put(frame, frame.Length - 4, 0xAA55);
            return frame;
        }

        private static void Put(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }

        [Fact]
        public void CrcIsTheStandardCrc32()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 123456789.
            Assert.Equal(0xCBF43926u, Tuya33Client.Crc(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void DecodeRefusesABadCrcAndARefusalAndGivesNullForAnEmptyBody()
        {
            const string key = "0123456789abcdef";
            Assert.Null(Tuya33Client.Decode(Response(0, 0), key));
            // With an empty body, byte 20 is the first byte of the CRC, so flipping a bit breaks
            // the checksum.
            byte[] corrupt = Response(0, 0); corrupt[20] ^= 1;
            Assert.Throws<FormatException>(() => Tuya33Client.Decode(corrupt, key));
            // A valid frame with return code 1 counts as a refusal.
            Assert.Throws<FormatException>(() => Tuya33Client.Decode(Response(1, 0), key));
        }

        [Fact]
        public void ParseRefusesOutOfRangeAndWronglyTypedDataPoints()
        {
            // In order: a position above 100, a position given as a string, and a non-boolean for
            // data point 102.
            Assert.Throws<FormatException>(() => CurtainReading.Parse("{\"dps\":{\"2\":101}}"));
            Assert.Throws<FormatException>(() => CurtainReading.Parse("{\"dps\":{\"2\":\"50\"}}"));
            Assert.Throws<FormatException>(() => CurtainReading.Parse("{\"dps\":{\"102\":1}}"));
            CurtainReading reading = CurtainReading.Parse("{\"dps\":{\"2\":40,\"102\":true}}");
            Assert.Equal(40, reading.Closed);
            Assert.True(reading.Limits);
        }

        [Fact]
        public void DisplayPositionSnapsToPresetsWithinOnePoint()
        {
            // 24 snaps to the preset 25, and 1 and 99 snap to Open and Closed. 48 stays as it is,
            // being more than one point from any preset.
            Assert.Equal("25%", new CurtainReading { Closed = 24 }.DisplayPosition);
            Assert.Equal("48%", new CurtainReading { Closed = 48 }.DisplayPosition);
            Assert.Equal("Open", new CurtainReading { Closed = 1 }.DisplayPosition);
            Assert.Equal("Closed", new CurtainReading { Closed = 99 }.DisplayPosition);
        }
    }
}

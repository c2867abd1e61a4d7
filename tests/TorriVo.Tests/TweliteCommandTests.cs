/*
 * Checks the frames TweliteCommand builds, with no device. generate_packet wraps a payload in the
 * A5 5A header, a length with bit 0x80 set, and an XOR checksum; setting_command builds DB frames
 * whose value bytes depend on the setting type.
 */
using Xunit;

namespace TorriVo.Tests
{
    public class TweliteCommandTests
    {
        [Fact]
        public void GeneratePacket_FramesPayloadWithLengthAndXorOfPayloadOnly()
        {
            // Only the first 3 bytes are framed, so the 0xFF past the given length is left out of
            // both the payload and the checksum.
            var packet = TweliteCommand.generate_packet(new byte[] { 0x01, 0x02, 0x07, 0xFF }, 3);

            Assert.Equal(new byte[] { 0xA5, 0x5A, 0x80, 0x03, 0x01, 0x02, 0x07, 0x01 ^ 0x02 ^ 0x07 }, packet);
        }

        [Fact]
        public void GeneratePacket_LengthOver255SetsHighByte()
        {
            var packet = TweliteCommand.generate_packet(new byte[0x123], 0x123);

            // 0x123 splits into 0x80 | 0x01 and 0x23, and the packet adds 4 header bytes and 1
            // checksum byte.
            Assert.Equal(0x81, packet[2]);
            Assert.Equal(0x23, packet[3]);
            Assert.Equal(0x123 + 5, packet.Length);
        }

        [Theory]
        [InlineData(TweliteCommand.DBCMD_SETTING_TYPE_APPID, 0x05a895f1u, new byte[] { 0xDB, 0xF2, 0x00, 0x05, 0xA8, 0x95, 0xF1 })]
        [InlineData(TweliteCommand.DBCMD_SETTING_TYPE_PWR, 0x12345678u, new byte[] { 0xDB, 0xF2, 0x02, 0x56, 0x78 })]
        [InlineData(TweliteCommand.DBCMD_SETTING_TYPE_ID, 0x12345678u, new byte[] { 0xDB, 0xF2, 0x03, 0x78 })]
        [InlineData(0x09, 0x12345678u, new byte[] { 0xDB, 0xF2, 0x09 })]
        public void SettingCommand_SettingTypesWriteTheirValueBytes(byte type, uint param, byte[] expected)
        {
            // AppID writes all four value bytes big-endian, PWR only the low two (56 78), ID only
            // the low one (78), and the unknown type 0x09 none.
            Assert.Equal(expected, TweliteCommand.setting_command(TweliteCommand.DBCMD_SETTING, type, param));
        }

        [Theory]
        [InlineData(TweliteCommand.DBCMD_GET, new byte[] { 0xDB, 0xF3, 0x01 })]
        [InlineData(TweliteCommand.DBCMD_RST, new byte[] { 0xDB, 0xFF })]
        public void SettingCommand_OtherCommandsIgnoreTheValue(byte command, byte[] expected)
        {
            // GET keeps the type byte but drops the value; RST drops both.
            Assert.Equal(expected, TweliteCommand.setting_command(command, 0x01, 0xFFFFFFFF));
        }
    }
}

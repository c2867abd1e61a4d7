using System;

namespace TorriVo
{
    public class TwelitePacket
    {
        public static byte[] Generate(byte[] data_part)
        {
            int data_part_size = data_part.Length;

            // packet format is as follows
            // pos   0: fix 0xA5
            // pos   1: fix 0x5A
            // pos   2: 0x80 | data length >> 8
            // pos   3: data length
            // pos 4...: data part
            // pos   n: checksum

            int size = 5 + data_part_size;
            byte[] packet = new byte[size];

            packet[0] = 0xA5;
            packet[1] = 0x5A;
            // The shift binds looser than the addition, so this is (0x8000 + length) >> 8, giving
            // 0x80 | high byte.
            packet[2] = (byte)(0x8000 + data_part_size >> 8);
            packet[3] = (byte)(0x8000 + data_part_size);

            // Payload bytes are copied; later changes to data_part do not alter the frame.
            Array.Copy(data_part, 0, packet, 4, data_part.Length);

            // Seeding from data_part[0] throws on an empty payload, unlike generate_packet which
            // gives 0x00.
            byte checksum = data_part[0];
            for (int ii = 1; ii < data_part_size; ii++)
            {
                checksum ^= data_part[ii];
            }
            packet[4 + data_part_size] = checksum;

            return packet;
        }
    }
}

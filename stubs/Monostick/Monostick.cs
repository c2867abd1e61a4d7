// Stand-in for a TWELITE MONOSTICK (the parent radio) and its wireless load-cell children.
// It is not the device: it opens a pseudo-terminal, gives the slave's path as the port name, and
// answers the binary frames that BravetoMnstbpControl writes, the way the library parses them:
// the parent's settings (DB F2 / DB F3 / DB FE / DB FF) and the children's data and hold
// registers (function codes 0x01, 0x03, 0x05, 0x10), plus the measuring children's pushes of
// time-stamped AD values. Tests create it in-process; Program.cs runs it on its own.
// Open the port through stubs/run (the ptyline shim), as a pty has no RTS line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TorriVo;

namespace Monostick
{
    public sealed class Monostick : IDisposable
    {
        private class Child
        {
            public byte ID;
            public byte[] DataRegister = new byte[Constants.DataRegisterContents.Length];
            public byte[] HoldRegister = new byte[Constants.HoldRegisterContents.Length];
            public DateTime ClockBase = DateTime.Now;
            public DateTime ClockSetAt = DateTime.UtcNow;
            public int NextAd;
            public DateTime Clock => ClockBase + (DateTime.UtcNow - ClockSetAt);
        }

        private static readonly DateTime date0 = new DateTime(2000, 1, 1, 0, 0, 0);
        private readonly List<Child> children;
        private readonly int[] ad;
        private readonly int master;
        private readonly int slave;
        private readonly Thread reader;
        private readonly Timer pushTimer;
        private readonly object lockDevice = new object();
        private volatile bool disposed;
        private uint appId;
        private uint chMask;
        private readonly uint sid;
        private byte pushResponseID;

        private int stat;
        private int len;
        private readonly List<byte> frame = new List<byte>();

        public string PortName { get; }

        public Monostick(IEnumerable<byte> childIDs, int[] ad = null, uint appId = 0x05a895f1, int ch = 1, uint sid = 0x81000001)
        {
            children = childIDs.Select(id => new Child { ID = id }).ToList();
            this.ad = ad != null && ad.Length > 0 ? ad : new[] { 0 };
            this.appId = appId;
            chMask = 0b111u << (10 + ch);
            this.sid = sid;

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("posix_openpt failed: " + Marshal.GetLastWin32Error());
            }
            var name = new byte[256];
            ptsname_r(master, name, (UIntPtr)name.Length);
            PortName = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // The stand-in keeps the slave open itself, so reading the master does not fail with
            // EIO while the host has the port closed, and the port can be opened again.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            reader = new Thread(readLoop) { IsBackground = true };
            reader.Start();
            pushTimer = new Timer(_ => pushMeasuredValues(), null, 1000, 1000);
        }

        public void Dispose()
        {
            disposed = true;
            pushTimer.Dispose();
            reader.Join();
            lock (lockDevice)
            {
                close(slave);
                close(master);
            }
        }

        private void readLoop()
        {
            var buf = new byte[256];
            var pfd = new[] { new PollFd { fd = master, events = POLLIN } };
            while (!disposed)
            {
                if (poll(pfd, (UIntPtr)1, 100) <= 0)
                {
                    continue;
                }
                int n = (int)read(master, buf, (IntPtr)buf.Length);
                for (int i = 0; i < n; i++)
                {
                    parse(buf[i]);
                }
            }
        }

        // Host to device: A5 5A (0x80|len>>8) (len&0xFF) data[len] checksum (XOR of data).
        private void parse(byte b)
        {
            switch (stat)
            {
                case 0:
                    stat = b == 0xA5 ? 1 : 0;
                    break;
                case 1:
                    stat = b == 0x5A ? 2 : 0;
                    break;
                case 2:
                    len = (b & 0x7F) << 8;
                    stat = (b & 0x80) != 0 ? 3 : 0;
                    break;
                case 3:
                    len |= b;
                    frame.Clear();
                    stat = len > 0 ? 4 : 0;
                    break;
                case 4:
                    frame.Add(b);
                    if (frame.Count == len)
                    {
                        stat = 5;
                    }
                    break;
                case 5:
                    stat = 0;
                    if (frame.Aggregate((byte)0, (x, y) => (byte)(x ^ y)) == b)
                    {
                        lock (lockDevice)
                        {
                            handle(frame.ToArray());
                        }
                    }
                    break;
            }
        }

        // Device to host: the same frame, followed by 0x04.
        private void send(List<byte> data)
        {
            var packet = TweliteCommand.generate_packet(data.ToArray(), data.Count).Append((byte)0x04).ToArray();
            write(master, packet, (IntPtr)packet.Length);
        }

        private static IEnumerable<byte> bigEndian(uint v, int size)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                yield return (byte)(v >> (8 * i));
            }
        }

        private void handle(byte[] d)
        {
            if (d[0] == 0xDB)
            {
                handleParent(d);
                return;
            }
            if (d.Length < 5)
            {
                return;
            }
            byte id = d[0], responseID = d[1], fcode = d[2], start = d[3], count = d[4];
            bool isData = fcode == Constants.FCODE.FCODE_READ_DATA_REGISTER || fcode == Constants.FCODE.FCODE_FORCE_DATA_REGISTER;
            bool isWrite = fcode == Constants.FCODE.FCODE_FORCE_DATA_REGISTER || fcode == Constants.FCODE.FCODE_PRESET_HOLD_REGISTER;
            if (!isData && !isWrite && fcode != Constants.FCODE.FCODE_READ_HOLD_REGISTER)
            {
                return;
            }
            foreach (var c in children.Where(c => id == 0x78 || c.ID == id))
            {
                byte[] register = isData ? c.DataRegister : c.HoldRegister;
                if (start + count > register.Length || (isWrite && d.Length < 5 + count))
                {
                    answer(c, responseID, 1, fcode, start, count, null);
                }
                else if (isWrite)
                {
                    Array.Copy(d, 5, register, start, count);
                    if (isData)
                    {
                        applyDataRegister(c, start, count);
                    }
                    answer(c, responseID, 0, fcode, start, count, null);
                }
                else
                {
                    answer(c, responseID, 0, fcode, start, count, register.Skip(start).Take(count));
                }
            }
        }

        // Child to host: id, 0xA0, response id, serial (4), destination (4), LQI, length of the
        // rest (2), result code, function code, start address, count, register bytes.
        private void answer(Child c, byte responseID, byte result, byte fcode, byte start, byte count, IEnumerable<byte> values)
        {
            var rest = new List<byte> { result, fcode, start, count };
            if (values != null)
            {
                rest.AddRange(values);
            }
            var data = new List<byte> { c.ID, 0xA0, responseID };
            // The child's serial is built from its ID (0x82000000 | ID, so ID 2 gives 82 00 00
            // 02), where a real child reports the serial of its own radio module.
            data.AddRange(bigEndian(0x82000000u | c.ID, 4));
            data.AddRange(bigEndian(sid, 4));
            // The LQI is fixed at 150 plus the ID (151 for child 1), where a real radio reports
            // the link quality it measured for the packet.
            data.Add((byte)(150 + c.ID));
            data.AddRange(bigEndian((uint)rest.Count, 2));
            data.AddRange(rest);
            send(data);
        }

        private void applyDataRegister(Child c, byte start, byte count)
        {
            bool written(int addr) => start <= addr && addr < start + count;
            byte[] reg = c.DataRegister;

            // The host's answer to a push: NEXT_STOP = 1 ends the measurement.
            if (written(Constants.DATA_REGISTER_ADDR.MEASUMRENT_RESPONSE + 3) && reg[Constants.DATA_REGISTER_ADDR.MEASUMRENT_RESPONSE + 3] == 1)
            {
                reg[Constants.DATA_REGISTER_ADDR.START_MEASUREMNT] = 0;
            }
            if (written(Constants.DATA_REGISTER_ADDR.AD_ON) && reg[Constants.DATA_REGISTER_ADDR.AD_ON] == 1)
            {
                // Each AD_ON write takes the next entry of the ad list, wrapping round, rather
                // than a reading from a load cell: with ad = {-400, 1000} the first write gives
                // -400, the second 1000, the third -400 again.
                int val = ad[c.NextAd++ % ad.Length];
                reg[Constants.DATA_REGISTER_ADDR.AD_VAL] = (byte)val;
                reg[Constants.DATA_REGISTER_ADDR.AD_VAL + 1] = (byte)(val >> 8);
                reg[Constants.DATA_REGISTER_ADDR.AD_VAL + 2] = (byte)(val >> 16);
                reg[Constants.DATA_REGISTER_ADDR.AD_VAL_READY] = 1;
            }
            if (written(Constants.DATA_REGISTER_ADDR.TIME_REGISTER_SET) && reg[Constants.DATA_REGISTER_ADDR.TIME_REGISTER_SET] == 1)
            {
                int t = Constants.DATA_REGISTER_ADDR.TIME_REGISTER;
                try
                {
                    c.ClockBase = new DateTime(reg[t] | reg[t + 1] << 8, reg[t + 2], reg[t + 3], reg[t + 4], reg[t + 5], reg[t + 6]);
                    c.ClockSetAt = DateTime.UtcNow;
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        // While START_MEASUREMNT is 1: a read-data answer at address 6 with one 8-byte record per
        // AD reading (1 byte skipped, seconds since 2000-01-01 (4, big-endian), AD value (3,
        // big-endian two's complement)), one second apart.
        private void pushMeasuredValues()
        {
            lock (lockDevice)
            {
                if (disposed)
                {
                    return;
                }
                foreach (var c in children.Where(c => c.DataRegister[Constants.DATA_REGISTER_ADDR.START_MEASUREMNT] == 1))
                {
                    uint seconds = (uint)(c.Clock - date0).TotalSeconds;
                    var records = new List<byte>();
                    for (int j = 0; j < ad.Length; j++)
                    {
                        records.Add(0);
                        records.AddRange(bigEndian(seconds + (uint)j, 4));
                        // Every push carries the whole ad list again, one record per entry,
                        // instead of new readings, and the time stamps count up from the child's
                        // clock, one second per record.
                        records.AddRange(bigEndian((uint)ad[j] & 0xFFFFFF, 3));
                    }
                    pushResponseID = (byte)(0x80 | (pushResponseID + 1));
                    answer(c, pushResponseID, 0, Constants.FCODE.FCODE_READ_DATA_REGISTER, Constants.DATA_REGISTER_ADDR.TIME_STAMPED_AD_VALS, (byte)records.Count, records);
                }
            }
        }

        private void handleParent(byte[] d)
        {
            if (d.Length < 2)
            {
                return;
            }
            switch (d[1])
            {
                case TweliteCommand.DBCMD_SETTING:
                    if (d.Length >= 7 && (d[2] == TweliteCommand.DBCMD_SETTING_TYPE_APPID || d[2] == TweliteCommand.DBCMD_SETTING_TYPE_CH))
                    {
                        uint v = (uint)(d[3] << 24 | d[4] << 16 | d[5] << 8 | d[6]);
                        if (d[2] == TweliteCommand.DBCMD_SETTING_TYPE_APPID)
                        {
                            appId = v;
                        }
                        else
                        {
                            chMask = v;
                        }
                        send(new List<byte> { 0xDB, d[1], d[2] });
                    }
                    break;
                case TweliteCommand.DBCMD_GET:
                    if (d.Length >= 3 && (d[2] == TweliteCommand.DBCMD_SETTING_TYPE_APPID || d[2] == TweliteCommand.DBCMD_SETTING_TYPE_CH))
                    {
                        var data = new List<byte> { 0xDB, d[1], d[2] };
                        data.AddRange(bigEndian(d[2] == TweliteCommand.DBCMD_SETTING_TYPE_APPID ? appId : chMask, 4));
                        send(data);
                    }
                    break;
                case TweliteCommand.DBCMD_SAVERST:
                case TweliteCommand.DBCMD_RST:
                    {
                        // Boot message: DB F1, AppID (4), version (4), logical ID, SID (4), 2 more.
                        var data = new List<byte> { 0xDB, 0xF1 };
                        data.AddRange(bigEndian(appId, 4));
                        data.AddRange(bigEndian(0x00010000, 4));
                        data.Add(0x00);
                        data.AddRange(bigEndian(sid, 4));
                        data.Add(0x00);
                        data.Add(0x00);
                        send(data);
                    }
                    break;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 0x1;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buf, UIntPtr buflen);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, UIntPtr nfds, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int optional_actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    }
}

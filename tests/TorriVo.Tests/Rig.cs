using System;
using Xunit;

namespace TorriVo.Tests
{
    /// <summary>
    /// A BravetoMnstbpControl opened on a MONOSTICK stand-in of its own with children 1 and 2.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public readonly Monostick.Monostick Device;
        public readonly BravetoMnstbpControl Control = new BravetoMnstbpControl();

        public Rig(int[] ad = null, uint appId = 0x05a895f1, int ch = 1, uint sid = 0x81000001)
        {
            Device = new Monostick.Monostick(new byte[] { 1, 2 }, ad, appId, ch, sid);
            Assert.Equal(0, Control.Open(Device.PortName));
        }

        public void Dispose()
        {
            Control.Close();
            Device.Dispose();
        }
    }
}

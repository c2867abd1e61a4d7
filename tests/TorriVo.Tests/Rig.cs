using System;
using System.Collections.Concurrent;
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
        public readonly BlockingCollection<ADValBufferDataRecievedEventArgs> Pushes = new BlockingCollection<ADValBufferDataRecievedEventArgs>();

        public Rig(int[] ad = null, uint appId = 0x05a895f1, int ch = 1, uint sid = 0x81000001)
        {
            Device = new Monostick.Monostick(new byte[] { 1, 2 }, ad, appId, ch, sid);
            Assert.Equal(0, Control.Open(Device.PortName));
            Control.OnADValBufferDataArrived += args => Pushes.Add(args);
        }

        /// <summary>
        /// The next OnADValBufferDataArrived, waited for up to 5 s.
        /// </summary>
        public ADValBufferDataRecievedEventArgs NextPush()
        {
            Assert.True(Pushes.TryTake(out var args, 5000), "no AD values arrived");
            return args;
        }

        public void Dispose()
        {
            Control.Close();
            Device.Dispose();
        }
    }
}

using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TorriVo.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenCloseAndOpenAgain()
        {
            using (var rig = new Rig())
            {
                Assert.True(rig.Control.IsOpen);
                rig.Control.Close();
                Assert.False(rig.Control.IsOpen);
                Assert.Equal(0, rig.Control.Open(rig.Device.PortName));
                Assert.True(rig.Control.IsOpen);
            }
        }

        [Fact]
        public async Task ReopeningWhileChildrenPushKeepsReceiving()
        {
            using (var rig = new Rig())
            {
                Assert.Equal(0, await rig.Control.ForceDataRegister(1, 1, 1, new byte[] { 1 }));
                Assert.Equal(0, await rig.Control.ForceDataRegister(2, 1, 1, new byte[] { 1 }));
                // Waiting for one push first shows the pushes have begun before the port is
                // cycled.
                rig.NextPush();
                var until = DateTime.Now.AddSeconds(3);
                while (DateTime.Now < until)
                {
                    rig.Control.Close();
                    Assert.Equal(0, rig.Control.Open(rig.Device.PortName));
                }
                // Pushes queued before or during the loop are dropped, so the push awaited next
                // must come through the reopened port.
                while (rig.Pushes.TryTake(out _)) { }

                Assert.NotNull(rig.NextPush());
            }
        }

        [Fact]
        public async Task MissingPortAndClosedControlGiveMinusOne()
        {
            var control = new BravetoMnstbpControl();

            // Open gives -1 for a missing path and leaves IsOpen false; every request that follows
            // on the closed control also gives -1, in Item1 or as its result.
            Assert.Equal(-1, control.Open("/dev/no-such-monostick"));
            Assert.False(control.IsOpen);
            Assert.Equal(-1, (await control.ReadDataRegister(1, 0, 1)).Item1);
            Assert.Equal(-1, (await control.ReadHoldRegister(1, 0, 1)).Item1);
            Assert.Equal(-1, await control.ForceDataRegister(1, 0, 1, new byte[] { 1 }));
            Assert.Equal(-1, await control.PresetHoldRegister(1, 0, 1, new byte[] { 1 }));
            Assert.Equal(-1, (await control.SearchChildUnitAsync(10, 0)).Item1);
        }

        [Fact]
        public async Task SearchChildUnitFindsEveryChildWithItsLqi()
        {
            using (var rig = new Rig())
            {
                var lqis = new System.Collections.Concurrent.ConcurrentDictionary<byte, byte>();
                rig.Control.OnDataArrivedFromChildUnit += args => lqis[args.ID] = args.LQI;

                var result = await rig.Control.SearchChildUnitAsync(100, 1);

                Assert.Equal(0, result.Item1);
                // The order of the found IDs is not relied on, so they are sorted before the
                // compare.
                Assert.Equal(new byte[] { 1, 2 }, result.Item2.OrderBy(id => id));
                Assert.Equal(151, lqis[1]);
                Assert.Equal(152, lqis[2]);
            }
        }
    }
}

using System.Threading.Tasks;
using Xunit;

namespace TorriVo.Tests
{
    public class RegisterTests
    {
        [Fact]
        public async Task ForceDataRegisterThenReadGivesTheBytesBack()
        {
            using (var rig = new Rig())
            {
                // Registers belong to each child: the write to child 2 leaves the same bytes of
                // child 1 at zero.
                Assert.Equal(0, await rig.Control.ForceDataRegister(2, 29, 3, new byte[] { 0x11, 0x22, 0x33 }));

                var read = await rig.Control.ReadDataRegister(2, 29, 3);

                Assert.Equal(0, read.Item1);
                Assert.Equal(new byte[] { 0x11, 0x22, 0x33 }, read.Item2);
                Assert.Equal(new byte[] { 0, 0, 0 }, (await rig.Control.ReadDataRegister(1, 29, 3)).Item2);
            }
        }

        [Fact]
        public async Task DataRegisterRangeAndSilentIdErrors()
        {
            using (var rig = new Rig())
            {
                // A 100 ms timeout and two retries keep the wait for the silent ID 9 short.
                rig.Control.SetRecieveTimeout(100);
                rig.Control.SetNumRetry(2);

                // Both ranges end at 33 (30 + 3 and 31 + 2), one past the 29 + 3 = 32 that the
                // first test accepted.
                Assert.Equal(-2, (await rig.Control.ReadDataRegister(1, 30, 3)).Item1);
                Assert.Equal(-2, await rig.Control.ForceDataRegister(1, 31, 2, new byte[] { 1, 2 }));
                Assert.Equal(-3, (await rig.Control.ReadDataRegister(9, 0, 1)).Item1);
                Assert.Equal(-3, await rig.Control.ForceDataRegister(9, 0, 1, new byte[] { 1 }));
            }
        }

        [Fact]
        public async Task PresetHoldRegisterThenReadGivesTheBytesBack()
        {
            using (var rig = new Rig())
            {
                var values = new byte[] { 0xF1, 0x95, 0xA8, 0x05, 1, 13 };
                Assert.Equal(0, await rig.Control.PresetHoldRegister(1, 0, 6, values));

                var read = await rig.Control.ReadHoldRegister(1, 0, Constants.SIZE_HOLD_REGISTER());

                Assert.Equal(0, read.Item1);
                // The whole hold register is 54 bytes, so 50 + 5 and 53 + 2 both run one byte past
                // it.
                Assert.Equal(54, read.Item2.Length);
                Assert.Equal(values, read.Item2[0..6]);
                Assert.Equal(-2, (await rig.Control.ReadHoldRegister(1, 50, 5)).Item1);
                Assert.Equal(-2, await rig.Control.PresetHoldRegister(1, 53, 2, new byte[] { 1, 2 }));
            }
        }

        [Fact]
        public void UserOffsetAndGainAddressesPointAtTheirLabels()
        {
            // Each address constant must index the label of the first element of its array in
            // HoldRegisterContents.
            Assert.Equal("user_offset[0]", Constants.HoldRegisterContents[Constants.HOLD_REGISTER_ADDR.USER_OFFSET]);
            Assert.Equal("user_gain[0]", Constants.HoldRegisterContents[Constants.HOLD_REGISTER_ADDR.USER_GAIN]);
        }
    }
}

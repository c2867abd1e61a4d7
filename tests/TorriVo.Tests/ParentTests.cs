using System.Threading.Tasks;
using Xunit;

namespace TorriVo.Tests
{
    public class ParentTests
    {
        [Fact]
        public async Task ChannelIsSetAndReadBack()
        {
            using (var rig = new Rig(ch: 5))
            {
                Assert.Equal(new System.Tuple<int, byte>(0, 5), await rig.Control.GetChannelOfParentDevice());
                Assert.Equal(0, await rig.Control.SetChannelOfParentDevice(14));

                Assert.Equal(new System.Tuple<int, byte>(0, 14), await rig.Control.GetChannelOfParentDevice());
                // Channels 0 and 15 give -1, while 14 above is accepted.
                Assert.Equal(-1, await rig.Control.SetChannelOfParentDevice(0));
                Assert.Equal(-1, await rig.Control.SetChannelOfParentDevice(15));
            }
        }

        [Fact]
        public async Task AppIdIsSetAndReadBack()
        {
            using (var rig = new Rig())
            {
                Assert.Equal(0, await rig.Control.SetAppIdOfParentDevice(0x12345678));

                Assert.Equal(new System.Tuple<int, uint>(0, 0x12345678), await rig.Control.GetAppIdOfParentDevice());
            }
        }

        [Fact]
        public async Task ResetRebootGoesBackToChannelOneAndTheDefaultAppId()
        {
            using (var rig = new Rig(appId: 0x12345678, ch: 9))
            {
                rig.Control.ResetRebootParentDevice();
                await Task.Delay(1000);

                Assert.Equal(new System.Tuple<int, byte>(0, 1), await rig.Control.GetChannelOfParentDevice());
                Assert.Equal(new System.Tuple<int, uint>(0, 0x05a895f1), await rig.Control.GetAppIdOfParentDevice());
            }
        }

        [Fact]
        public async Task RebootReportsTheParentSid()
        {
            using (var rig = new Rig(sid: 0x81020304))
            {
                rig.Control.RebootParentDevice();
                await Task.Delay(300);

                // The SID comes back as an int, so 0x81020304 is compared as its negative two's
                // complement value.
                Assert.Equal(unchecked((int)0x81020304), rig.Control.GetSidOfParentDevice());
            }
        }
    }
}

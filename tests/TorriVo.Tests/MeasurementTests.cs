using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TorriVo.Tests
{
    public class MeasurementTests
    {
        [Fact]
        public async Task MeasuringChildPushesTimeStampedValuesAndGetsAnswered()
        {
            // A negative reading is included to check that the 24-bit two's complement records
            // decode back to -400.
            using (var rig = new Rig(ad: new[] { 1000, 1600, -400 }))
            {
                await rig.Control.SearchChildUnitAsync(100, 0);
                Assert.Equal(0, await rig.Control.ForceDataRegister(1, 1, 1, new byte[] { 1 }));

                var push = rig.NextPush();

                Assert.Equal(1, push.ID);
                Assert.Equal(new[] { 1000, 1600, -400 }, push.TimeStampedADVals.Select(v => v.ADVal));
                Assert.Equal(TimeSpan.FromSeconds(1), push.TimeStampedADVals[1].Dt - push.TimeStampedADVals[0].Dt);
                Assert.Equal(new byte[] { 0x01, 0x81, 0, 0 }, (await rig.Control.ReadDataRegister(1, 2, 4)).Item2);
            }
        }

        [Fact]
        public async Task ReservationsGoOutWithTheAnswerAndStopEndsThePushes()
        {
            using (var rig = new Rig())
            {
                // Reservations and their cancels give -2 until a search has found child 1; after
                // the search below they give 0.
                Assert.Equal(-2, rig.Control.ReserveNextEnterRemote(1));
                Assert.Equal(-2, rig.Control.ReserveStopLowRateMeasurement(1));
                Assert.Equal(-2, rig.Control.CancelReserveNextEnterRemote(1));
                Assert.Equal(-2, rig.Control.CancelReserveStopLowRateMeasurement(1));
                await rig.Control.SearchChildUnitAsync(100, 0);

                Assert.Equal(0, rig.Control.ReserveNextEnterRemote(1));
                Assert.Equal(0, rig.Control.ReserveStopLowRateMeasurement(1));
                await rig.Control.ForceDataRegister(1, 1, 1, new byte[] { 1 });
                rig.NextPush();
                // The 200 ms wait gives the control time to write its answer to the push before
                // the register is read.
                await Task.Delay(200);

                Assert.Equal(new byte[] { 0, 0x01, 0x81, 1, 1 }, (await rig.Control.ReadDataRegister(1, 1, 5)).Item2);
                await Task.Delay(2000);
                // Once stopped, no child is measuring, so two seconds pass without a push.
                Assert.Empty(rig.Pushes);

                Assert.Equal(0, rig.Control.CancelReserveNextEnterRemote(1));
                Assert.Equal(0, rig.Control.CancelReserveStopLowRateMeasurement(1));
                await rig.Control.ForceDataRegister(1, 1, 1, new byte[] { 1 });
                rig.NextPush();
                await Task.Delay(200);

                // With both reservations cancelled the answer carries zeros and measuring stays
                // on; 0x82 is the second push's ID, 0x80 | (0x81 + 1).
                Assert.Equal(new byte[] { 1, 0x01, 0x82, 0, 0 }, (await rig.Control.ReadDataRegister(1, 1, 5)).Item2);
            }
        }

        [Fact]
        public async Task TimeAdjustSetsTheChildClock()
        {
            using (var rig = new Rig())
            {
                var t = new DateTime(2030, 1, 2, 3, 4, 5);
                Assert.Equal(0, await rig.Control.ForceDataRegister(1, 14, 8, new byte[]
                {
                    0x01, (byte)(t.Year & 0xFF), (byte)(t.Year >> 8), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second
                }));
                await rig.Control.ForceDataRegister(1, 1, 1, new byte[] { 1 });

                var dt = rig.NextPush().TimeStampedADVals[0].Dt;

                // The first push comes within about one timer tick of measuring starting, so its
                // stamp lies between the set time and three seconds after it.
                Assert.InRange(dt, t, t.AddSeconds(3));
            }
        }

        [Fact]
        public async Task AdOnGivesTheNextReadingLowByteFirst()
        {
            using (var rig = new Rig(ad: new[] { -400, 1000 }))
            {
                Assert.Equal(0, await rig.Control.ForceDataRegister(1, 7, 1, new byte[] { 1 }));

                // -400 is 0xFFFE70 in 24 bits and is stored low byte first as 70 FE FF, after the
                // ready flag 1 at address 10.
                Assert.Equal(new byte[] { 1, 0x70, 0xFE, 0xFF }, (await rig.Control.ReadDataRegister(1, 10, 4)).Item2);
            }
        }
    }
}

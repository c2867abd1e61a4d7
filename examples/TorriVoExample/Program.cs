// Example: the library's jobs in the order a caller uses them, on a MONOSTICK or its stand-in.
// Use: TorriVoExample PORT   (see README: "Example")
using System;
using System.Threading.Tasks;
using TorriVo;

namespace TorriVoExample
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exactly one argument, the port, is taken; anything else exits with 2, while device
            // failures below exit with 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TorriVoExample PORT");
                return 2;
            }
            var control = new BravetoMnstbpControl();
            // Open gives 0 on success.
            if (control.Open(args[0]) != 0)
            {
                Console.WriteLine(args[0] + ": cannot open the port");
                return 1;
            }

            // Each parent query gives a tuple with the result code in Item1 and the value in
            // Item2; both are printed even when the query failed.
            var ch = await control.GetChannelOfParentDevice();
            var appId = await control.GetAppIdOfParentDevice();
            Console.WriteLine($"parent: channel {ch.Item2}, AppID 0x{appId.Item2:X8} (results {ch.Item1}, {appId.Item1})");

            var children = await control.SearchChildUnitAsync(400, 3);
            // Item2 is null when no child answered, and the port is closed before leaving.
            if (children.Item2 == null)
            {
                Console.WriteLine("no child unit answered");
                control.Close();
                return 1;
            }
            foreach (var id in children.Item2)
            {
                // Reads each found child's whole hold register, starting at address 0.
                var hold = await control.ReadHoldRegister(id, 0, Constants.SIZE_HOLD_REGISTER());
                // A failed read can leave Item2 null, so it is printed as an empty byte list.
                Console.WriteLine($"child {id}: hold register (result {hold.Item1}) {BitConverter.ToString(hold.Item2 ?? new byte[0])}");
            }

            // The handler is attached before measuring starts, so the first pushes are not missed.
            control.OnADValBufferDataArrived += a =>
            {
                foreach (var v in a.TimeStampedADVals)
                {
                    Console.WriteLine($"child {a.ID}: {v.Dt:yyyy/MM/dd HH:mm:ss} AD {v.ADVal}");
                }
            };
            foreach (var id in children.Item2)
            {
                // Writing 1 at START_MEASUREMNT starts each child's pushes, which reach the
                // handler during the delay below.
                await control.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 1 });
            }
            await Task.Delay(3500);
            foreach (var id in children.Item2)
            {
                // Writing 0 ends the pushes before the port is closed.
                await control.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 0 });
            }
            control.Close();
            return 0;
        }
    }
}

/*
 * Runs the dongle driver on the serial port named by the first argument and prints its states,
 * reports and errors until enough reporting cycles have finished. With no arguments it prints
 * usage and the available ports, then exits with 0. The post-complete handler counts cycles in
 * completedCycles with Interlocked. The state handler reads that count with Volatile.Read and sets
 * done on a PublishComplete state once the count reaches cycles. Main blocks on done, then prints
 * the driver's MAC, position, device count and packet diagnostics.
 */
using System;
using System.Threading;
using LoggerLibrary;

namespace ZenleMex.Example
{
    /// <summary>
    /// Drives a dongle on a serial port and prints what the driver reports, until the given number
    /// of reporting cycles is complete.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <port> [intervalMs] [cycles]");
                Console.WriteLine("ports: " + string.Join(", ", SerialPortTransport.GetPortNames()));
                foreach (var port in SerialPortTransport.GetPortInformation())
                    Console.WriteLine($"  {port.ComPort}: {port.PortName}");
                return 0;
            }

            // Parse throws on text that is not a number, so a bad argument ends the program;
            // without the argument the interval is 10000 ms.
            uint intervalMs = args.Length > 1 ? uint.Parse(args[1]) : 10000;
            // With cycles at 0 or below, the first PublishComplete state already passes the count
            // check and ends the wait.
            int cycles = args.Length > 2 ? int.Parse(args[2]) : 1;
            int completedCycles = 0;
            var done = new ManualResetEventSlim();

            var logger = new Logger();
            var router = new SelvelorRouter(logger);
            router.RouterUpdated += (s, e) =>
                Console.WriteLine($"RouterUpdated: router {e.Message.router_mac}, {e.Message.router_deviceCount} devices, latitude {e.Message.router_lat}, longitude {e.Message.router_long}");

            var transport = new SerialPortTransport(args[0], logger);
            var driver = new SelvelorDongleDriver(transport, router, logger);
            driver.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(SelvelorDongleDriver.BLEDongleState))
                    return;
                printState(driver);
                // The state follows the post-complete event of its cycle.
                if (driver.BLEDongleState == SelvelorDongleDriver.DongleState.PublishComplete && Volatile.Read(ref completedCycles) >= cycles)
                    done.Set();
            };
            driver.SelvelorDonglePostComplete += (s, e) =>
            {
                Console.WriteLine($"SelvelorDonglePostComplete: {e.RouterEntries.Count} entries");
                Console.WriteLine($"  {"MAC",-14}{"RSSI",6}  {"TagType",-8}Data");
                foreach (var entry in e.RouterEntries)
                    Console.WriteLine($"  {entry.MAC,-14}{entry.RSSI,6}  {entry.TagType,-8}{entry.Data}");
                // Counting here lets the state handler see this cycle's count; e.g. with cycles 2,
                // the first PublishComplete state reads 1 and waits on, and the second reads 2 and
                // sets done.
                Interlocked.Increment(ref completedCycles);
            };
            driver.SelvelorDongleDriverError += (s, e) => Console.WriteLine($"SelvelorDongleDriverError: {e.Error} {e.Message}");
            driver.PostTableInterval = intervalMs;

            // The driver enters its first state as it starts, which may be before the handler above.
            if (driver.BLEDongleState != SelvelorDongleDriver.DongleState.Unknown)
                printState(driver);

            // There is no timeout: if the dongle never completes the requested cycles, Main waits
            // here for ever.
            done.Wait();

            var info = driver.DongleDiagnosticInfo;
            Console.WriteLine($"MAC {driver.MAC}, Latitude {driver.Latitude}, Longitude {driver.Longitude}, DeviceCount {driver.DeviceCount}");
            Console.WriteLine($"DongleDiagnosticInfo: SessionNumber {info.SessionNumber}, ReceivedPacketCount {info.ReceivedPacketCount}, PacketCRCErrorCount {info.PacketCRCErrorCount}, PacketErrorRate {info.PacketErrorRate}%");
            return 0;
        }

        static void printState(SelvelorDongleDriver driver)
        {
            // The MAC is shown only for the Enabled state.
            string mac = driver.BLEDongleState == SelvelorDongleDriver.DongleState.Enabled ? $" (MAC {driver.MAC})" : string.Empty;
            Console.WriteLine($"BLEDongleState: {driver.BLEDongleState}{mac}");
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CALVOLOR.D2xx.WinRT;
using CALVOLOR.D2xx.WinRT.Device;
using StandIn;

namespace Example
{
    /// <summary>
    /// Usage: Example [baud rate] [text]. Plugs a simulated FT232R, then uses the library as an
    /// app would: lists it, opens it, sets the port up, sends the text and reads it back.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            uint baudRate = args.Length > 0 ? uint.Parse(args[0]) : 9600;
            string text = args.Length > 1 ? args[1] : "Hello from the example";

            // The host's part: a simulated FT232R with a zeroed memory stands in for the chip.
            var chip = new SimulatedChip(0x0403, 0x6001, 0x0600, "USB\\EXAMPLE", "Maker", "Example UART", "EX1234", 1, 128);
            Array.Clear(chip.Memory);
            UsbBus.Plug(chip);

            var manager = new FTManager();
            while (!manager.GetDeviceList().Any(node => node.Description == "Example UART"))
            {
                await Task.Delay(10);
            }
            foreach (var node in manager.GetDeviceList())
            {
                Console.WriteLine("Device: {0} / {1} / {2} / {3}", node.Description, node.SerialNumber, node.Manufacturer, node.DeviceId);
            }

            var device = manager.OpenBySerialNumber("EX1234");
            if (await device.SetBaudRateAsync(baudRate))
            {
                Console.WriteLine("Baud rate: {0}", device.GetBaudRate());
            }
            else
            {
                Console.WriteLine("Baud rate {0} refused by the chip; it stays at {1}", baudRate, device.GetBaudRate());
            }
            await device.SetDataCharacteristicsAsync(DataBits.BITS_8, StopBits.BITS_1, Parity.NONE);

            var sent = Encoding.UTF8.GetBytes(text);
            await device.WriteAsync(sent, (uint)sent.Length);
            var received = new byte[sent.Length];
            var count = await device.ReadAsync(received, (uint)received.Length);
            Console.WriteLine("Read back {0} bytes: {1}", count, Encoding.UTF8.GetString(received, 0, (int)count));

            await device.SetRtsAsync();
            await Task.Delay(50);
            Console.WriteLine("Modem status after SetRts: 0x{0:X4}", device.GetModemStatus());
            Console.WriteLine("Latency timer: {0} ms", await device.GetLatencyTimerAsync());

            device.Close();
            Console.WriteLine("IsOpen after Close: {0}", device.IsOpen);
            UsbBus.Unplug(chip);
        }
    }
}

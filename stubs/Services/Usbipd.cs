/*
 * Stand-in for the usbipd command line. It keeps a small list of USB devices in a JSON file
 * (USBIPD_STUB_STATE, or usbipd-state.json beside this program) and answers:
 *   list                  the connected devices as a table, with their sharing state
 *   state                 the devices as JSON: BusId, Description, InstanceId, PersistedGuid, ClientIPAddress
 *   bind --busid ID       shares a device (gives it a persisted guid)
 *   unbind --busid ID     stops sharing it
 */
using System.Text.Json;

namespace Stubs;

internal static class Usbipd
{
    internal sealed class Device
    {
        public string BusId { get; set; } = "";
        public string Description { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string? PersistedGuid { get; set; }
        public string? ClientIPAddress { get; set; }
    }

    internal sealed class State
    {
        public List<Device> Devices { get; set; } = new();
    }

    public static int Run(string[] args)
    {
        var file = Environment.GetEnvironmentVariable("USBIPD_STUB_STATE") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usbipd-state.json");
        var state = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file))! : Initial();
        var verb = args.Length > 0 ? args[0] : "";
        switch (verb)
        {
            case "list":
                Console.WriteLine("Connected:");
                Console.WriteLine($"{"BUSID",-7}{"VID:PID",-11}{"DEVICE",-48}STATE");
                foreach (var d in state.Devices)
                    Console.WriteLine($"{d.BusId,-7}{d.InstanceId.Substring(8, 4).ToLowerInvariant() + ":" + d.InstanceId.Substring(17, 4).ToLowerInvariant(),-11}{d.Description,-48}{(d.ClientIPAddress != null ? "Attached" : d.PersistedGuid != null ? "Shared" : "Not shared")}");
                return 0;
            case "state":
                Console.WriteLine(JsonSerializer.Serialize(state));
                return 0;
            case "bind":
            case "unbind":
                var busId = Program.Option(args, "--busid", "");
                var device = state.Devices.FirstOrDefault(d => d.BusId == busId);
                if (device == null)
                {
                    Console.Error.WriteLine($"usbipd: error: There is no device with busid '{busId}'.");
                    return 1;
                }
                if (verb == "bind") device.PersistedGuid ??= Guid.NewGuid().ToString();
                else device.PersistedGuid = device.ClientIPAddress = null;
                File.WriteAllText(file, JsonSerializer.Serialize(state));
                return 0;
            default:
                Console.Error.WriteLine("usbipd: error: unknown command '" + verb + "'.");
                return 2;
        }
    }

    private static State Initial() => new()
    {
        Devices =
        {
            new Device { BusId = "1-4", Description = "USB 输入设备 (Logitech Unifying Receiver)", InstanceId = @"USB\VID_046D&PID_C52B\5&1A2B3C4D&0&4" },
            new Device { BusId = "2-1", Description = "USB 大容量存储设备", InstanceId = @"USB\VID_0781&PID_5581\4C530001" },
            new Device { BusId = "3-2", Description = "Xbox 360 Controller for Windows", InstanceId = @"USB\VID_045E&PID_028E\6&2B3C4D5E&0&2" },
        }
    };
}

// The vehicle behind the ELM327 stand-in: an engine ECU (7E8) and a transmission ECU (7E9)
// whose readings move with time, some readiness monitors complete and some not, two stored
// DTCs and a VIN.
namespace OS.OBDII.Stubs;

public sealed class Vehicle
{
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    public string VIN { get; set; } = "1FTFW1ET9DFC10312";

    public int DTCCount { get; set; } = 2;

    private double T => clock.Elapsed.TotalSeconds;

    private static byte B(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);

    private static byte[] Word(double value) { int v = (int)Math.Clamp(Math.Round(value), 0, 65535); return new[] { (byte)(v >> 8), (byte)v }; }

    private double Rpm => 800 + 1200 * (1 + Math.Sin(T / 3));
    private double Speed => 45 * (1 + Math.Sin(T / 7));
    private double Coolant => Math.Min(90, 40 + T);

    /// <summary>
    /// Each ECU's service 01 PIDs with the data bytes of their current value.
    /// </summary>
    private Dictionary<int, Func<byte[]>> Service01(int ecu) => ecu == 0x7E8 ? new()
    {
        [0x01] = () => new byte[] { (byte)((DTCCount > 0 ? 0x80 : 0) | DTCCount), 0x07, 0xE5, 0x05 },
        [0x03] = () => new byte[] { (byte)(Coolant < 70 ? 1 : 2), 0 },
        [0x04] = () => new[] { B(255 * (0.3 + 0.2 * Math.Sin(T / 3))) },
        [0x05] = () => new[] { B(Coolant + 40) },
        [0x0B] = () => new[] { B(45 + 25 * Math.Sin(T / 3)) },
        [0x0C] = () => Word(Rpm * 4),
        [0x0D] = () => new[] { B(Speed) },
        [0x0F] = () => new[] { B(25 + 40) },
        [0x10] = () => Word(100 * (3 + Rpm / 200)),
        [0x11] = () => new[] { B(255 * (0.15 + 0.1 * (1 + Math.Sin(T / 3)))) },
        [0x13] = () => new byte[] { 0x03 },
        [0x14] = () => new[] { B(200 * (0.45 + 0.4 * Math.Sin(T * 2))), (byte)128 },
        [0x15] = () => new[] { B(200 * 0.65), (byte)128 },
        [0x1F] = () => Word(T),
        [0x21] = () => Word(12),
        [0x2F] = () => new[] { B(255 * 0.6) },
        [0x31] = () => Word(345),
        [0x33] = () => new byte[] { 101 },
        [0x41] = () => new byte[] { 0x00, 0x27, 0xE5, 0x25 },
        [0x42] = () => Word(13800),
        [0x46] = () => new[] { B(22 + 40) },
    } : new()
    {
        [0x0D] = () => new[] { B(Speed) },
        [0x1F] = () => Word(T),
    };

    /// <summary>
    /// The reply message of each ECU that answers the request; none when no ECU supports it.
    /// </summary>
    public IEnumerable<(int Ecu, byte[] Data)> Answer(byte[] request)
    {
        // A one-byte request, such as service 03 or 04, yields nothing here. Beyond that, only
        // service 01 and service 09 PID 02 are answered. So requests a real vehicle would answer,
        // like reading the stored DTCs that PID 01 counts, end as NO DATA from the server.
        if (request.Length < 2)
            yield break;
        foreach (int ecu in new[] { 0x7E8, 0x7E9 })
        {
            if (request[0] == 0x01)
            {
                var pids = Service01(ecu);
                int pid = request[1];
                byte[] data = null;
                if (pid % 0x20 == 0)
                {
                    uint bits = 0;
                    for (int i = 1; i <= 32; i++)
                        if (pids.ContainsKey(pid + i) || (i == 32 && pids.Keys.Any(k => k > pid + 32)))
                            bits |= 1U << (32 - i);
                    if (bits != 0 || pid == 0)
                        data = new[] { (byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits };
                }
                else if (pids.TryGetValue(pid, out var value))
                    data = value();
                if (data != null)
                    yield return (ecu, new byte[] { 0x41, (byte)pid }.Concat(data).ToArray());
            }
            else if (request[0] == 0x09 && request[1] == 0x02 && ecu == 0x7E8)
                yield return (ecu, new byte[] { 0x49, 0x02, 0x01 }.Concat(VIN.Select(c => (byte)c)).ToArray());
        }
    }
}

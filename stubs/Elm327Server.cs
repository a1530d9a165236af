// Stand-in for an ELM327 WiFi OBDII adapter plugged into a vehicle: a TCP server on 127.0.0.1
// that answers the AT commands and the OBDII requests the app sends, from a small vehicle
// model whose values change over time. Each reply ends with the '>' prompt, as the chip's do.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OS.OBDII.Stubs;

public sealed class Elm327Server : IDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();

    public Elm327Server(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public Vehicle Vehicle { get; } = new();

    /// <summary>
    /// The vehicle does not answer: OBDII requests get no reply at all.
    /// </summary>
    public bool Silent { get; set; }

    /// <summary>
    /// The adapter can't reach the vehicle's bus: OBDII requests get UNABLE TO CONNECT.
    /// </summary>
    public bool UnableToConnect { get; set; }

    /// <summary>
    /// Prints each request and reply.
    /// </summary>
    public bool Log { get; set; }

    public void Start()
    {
        listener.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    private sealed class Settings
    {
        public bool Echo = true, Linefeeds, Headers, Spaces = true;
        public int Protocol;
    }

    // The chip keeps its settings while the adapter is powered, whoever connects.
    private readonly Settings settings = new();

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var line = new StringBuilder();
        var buffer = new byte[256];
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer, stop.Token)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c != '\r')
                    {
                        line.Append(c);
                        continue;
                    }
                    string command = line.ToString().Replace(" ", "").ToUpperInvariant();
                    line.Clear();
                    string reply = Answer(command, settings);
                    if (reply == null)
                        continue;
                    // The bus takes its time to answer.
                    await Task.Delay(20, stop.Token);
                    string eol = settings.Linefeeds ? "\r\n" : "\r";
                    if (Log)
                        Console.WriteLine($"ELM327 <- {command} -> {reply.Replace("\r", " | ")}");
                    string text = (settings.Echo ? command + eol : "") + reply.Replace("\r", eol) + eol + eol + ">";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(text), stop.Token);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private string Answer(string command, Settings settings)
    {
        if (command.Length == 0)
            return "?";
        if (command.StartsWith("AT"))
            return AtCommand(command[2..], settings);
        if (command.Length < 2 || !command.All(Uri.IsHexDigit))
            return "?";
        if (Silent)
            return null;
        if (UnableToConnect)
            return "SEARCHING...\rUNABLE TO CONNECT";
        // A trailing single digit is the number of replies to wait for.
        string request = command.Length % 2 == 1 ? command[..^1] : command;
        byte[] bytes = Convert.FromHexString(request);
        var replies = new List<string>();
        foreach (var (ecu, data) in Vehicle.Answer(bytes))
            replies.AddRange(Frames(ecu, data, settings));
        return replies.Count == 0 ? "NO DATA" : string.Join("\r", replies);
    }

    private static string Hex(IEnumerable<byte> bytes, Settings settings)
        => string.Join(settings.Spaces ? " " : "", bytes.Select(b => b.ToString("X2")));

    /// <summary>
    /// The CAN frames of one ECU's message: a single frame, or a first frame and consecutive
    /// frames, with the header and PCI bytes shown only while headers are on.
    /// </summary>
    private static IEnumerable<string> Frames(int ecu, byte[] data, Settings settings)
    {
        string sep = settings.Spaces ? " " : "";
        if (data.Length <= 7)
        {
            yield return settings.Headers ? $"{ecu:X3}{sep}{data.Length:X2}{sep}{Hex(data, settings)}" : Hex(data, settings);
            yield break;
        }
        if (!settings.Headers)
            yield return $"{data.Length:X3}";
        var first = data.Take(6);
        yield return settings.Headers ? $"{ecu:X3}{sep}1{data.Length >> 8:X1}{sep}{data.Length & 0xFF:X2}{sep}{Hex(first, settings)}" : $"0:{sep}{Hex(first, settings)}";
        int index = 1;
        for (int offset = 6; offset < data.Length; offset += 7, index++)
        {
            var part = data.Skip(offset).Take(7);
            yield return settings.Headers ? $"{ecu:X3}{sep}2{index & 0xF:X1}{sep}{Hex(part, settings)}" : $"{index & 0xF:X1}:{sep}{Hex(part, settings)}";
        }
    }

    private static string AtCommand(string at, Settings settings)
    {
        switch (at)
        {
            case "Z":
            case "WS":
            case "D":
                bool linefeeds = settings.Linefeeds;
                settings.Echo = true; settings.Headers = false; settings.Spaces = true; settings.Protocol = 0;
                settings.Linefeeds = linefeeds;
                return at == "D" ? "OK" : "\rELM327 v1.5";
            case "I": return "ELM327 v1.5";
            case "RV": return "12.6V";
            case "E0": settings.Echo = false; return "OK";
            case "E1": settings.Echo = true; return "OK";
            case "L0": settings.Linefeeds = false; return "OK";
            case "L1": settings.Linefeeds = true; return "OK";
            case "S0": settings.Spaces = false; return "OK";
            case "S1": settings.Spaces = true; return "OK";
            case "H0": settings.Headers = false; return "OK";
            case "H1": settings.Headers = true; return "OK";
            case "PC": return "OK";
            case "DPN": return settings.Protocol == 0 ? "A6" : $"{settings.Protocol:X}";
            case "DP": return settings.Protocol == 0 ? "AUTO, ISO 15765-4 (CAN 11/500)" : "ISO 15765-4 (CAN 11/500)";
        }
        if ((at.StartsWith("SP") || at.StartsWith("TP")) && at.Length >= 3)
        {
            settings.Protocol = Convert.ToInt32(at[^1..], 16);
            return "OK";
        }
        if ((at.StartsWith("SH") && at.Length >= 5) || (at.StartsWith("ST") && at.Length >= 3) || (at.StartsWith("CP") && at.Length >= 3))
            return "OK";
        return "?";
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}

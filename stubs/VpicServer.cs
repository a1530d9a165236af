// Stand-in for the NHTSA vPIC VIN decoder: an HTTP server on 127.0.0.1 answering the
// DecodeVINValuesBatch POST (form field "data") with the XML fields the app reads, decoded from
// the VIN given: the maker from its WMI, the model year from its 10th character and the rest
// from a small table of VIN patterns.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace OS.OBDII.Stubs;

public sealed class VpicServer : IDisposable
{
    private readonly HttpListener listener = new();

    public VpicServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>
    /// The address the app's VIN decoder setting points at.
    /// </summary>
    public string BaseAddress => $"http://127.0.0.1:{Port}/api/vehicles/DecodeVINValuesBatch/";

    private static readonly Dictionary<string, (string Manufacturer, string Make)> Makers = new()
    {
        ["1FT"] = ("FORD MOTOR COMPANY, USA", "FORD"),
        ["1FA"] = ("FORD MOTOR COMPANY, USA", "FORD"),
        ["1G1"] = ("GENERAL MOTORS LLC", "CHEVROLET"),
        ["1HG"] = ("AMERICAN HONDA MOTOR CO., INC.", "HONDA"),
        ["JHM"] = ("HONDA MOTOR CO., LTD", "HONDA"),
        ["JTD"] = ("TOYOTA MOTOR CORPORATION", "TOYOTA"),
        ["5YJ"] = ("TESLA, INC.", "TESLA"),
        ["WVW"] = ("VOLKSWAGEN AG", "VOLKSWAGEN"),
    };

    // VIN characters 1-8 → Model, EngineModel, DisplacementL, EngineCylinders, DriveType, EngineHP.
    private static readonly Dictionary<string, string[]> Patterns = new()
    {
        ["1FTFW1ET"] = new[] { "F-150", "EcoBoost", "3.5", "6", "4WD/4-Wheel Drive/4x4", "365" },
        ["1FTEW1EP"] = new[] { "F-150", "Cyclone", "2.7", "6", "4WD/4-Wheel Drive/4x4", "325" },
        ["1G1ZD5ST"] = new[] { "Malibu", "LFV", "1.5", "4", "FWD/Front-Wheel Drive", "160" },
        ["1HGCV1F3"] = new[] { "Accord", "L15BE", "1.5", "4", "FWD/Front-Wheel Drive", "192" },
        ["5YJ3E1EA"] = new[] { "Model 3", "", "", "", "RWD/Rear-Wheel Drive", "" },
    };

    private const string YearCodes = "ABCDEFGHJKLMNPRSTVWXY123456789";

    /// <summary>
    /// The model year from the 10th character; a letter in the 7th marks the 2010 cycle.
    /// </summary>
    public static int ModelYear(string vin)
    {
        int index = YearCodes.IndexOf(vin[9]);
        if (index < 0)
            return 0;
        return (char.IsLetter(vin[6]) ? 2010 : 1980) + index;
    }

    public static string Decode(string vin)
    {
        vin = (vin ?? "").Trim().ToUpperInvariant();
        var fields = new Dictionary<string, string> { ["VIN"] = vin };
        if (vin.Length == 17)
        {
            if (Makers.TryGetValue(vin[..3], out var maker))
                (fields["Manufacturer"], fields["Make"]) = maker;
            fields["ModelYear"] = ModelYear(vin).ToString();
            if (Patterns.TryGetValue(vin[..8], out var pattern))
                foreach (var (name, value) in new[] { "Model", "EngineModel", "DisplacementL", "EngineCylinders", "DriveType", "EngineHP" }.Zip(pattern))
                    fields[name] = value;
        }
        fields["ErrorCode"] = fields.ContainsKey("Model") ? "0" : "8";
        var xml = new StringBuilder("<Response><Count>1</Count><Message>Results returned successfully</Message><Results><DecodedVINValues>");
        foreach (var (name, value) in fields)
            xml.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
        return xml.Append("</DecodedVINValues></Results></Response>").ToString();
    }

    public void Start()
    {
        listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string vin = "";
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                var form = System.Web.HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                vin = form["data"] ?? "";
            }
            byte[] body = Encoding.UTF8.GetBytes(Decode(vin));
            context.Response.ContentType = "text/xml";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (listener.IsListening)
            listener.Stop();
        listener.Close();
    }
}

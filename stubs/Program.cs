// Starts the stand-in servers: the ELM327 WiFi adapter with its vehicle, and the vPIC VIN decoder.
// Usage: dotnet run --project stubs [--elm-port 35000] [--vpic-port 5080] [--silent] [--log]
using OS.OBDII.Stubs;

int Arg(string name, int fallback) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;

var elm = new Elm327Server(Arg("--elm-port", 35000)) { Silent = args.Contains("--silent"), Log = args.Contains("--log") };
var vpic = new VpicServer(Arg("--vpic-port", 5080));
elm.Start();
vpic.Start();
Console.WriteLine($"ELM327 stand-in on 127.0.0.1:{elm.Port}, vPIC stand-in on {vpic.BaseAddress}");
Console.WriteLine("Press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);

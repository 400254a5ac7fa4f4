// Stand-in for the Babylon licence server: run it and give BabylonClient its address as base URL.
using BabylonLicenseStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 5182;
using var server = new LicenseStubServer(port);
server.Start();
Console.WriteLine($"Licence server stand-in (always refuses) listening on {server.BaseUrl} (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);

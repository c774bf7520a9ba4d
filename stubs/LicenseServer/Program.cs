// Stand-in for the CYLABEX licence server (see LicenseServer.cs), started by hand:
//   dotnet run --project stubs/LicenseServer -- [port]   (default 5443)
// Writes its self-signed certificate next to the program so a person can trust it.
using System.Security.Cryptography.X509Certificates;
using CYLABEX.Stubs.LicenseServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5443;
await using var server = await LicenseServer.StartAsync(port);
var cer = Path.Combine(AppContext.BaseDirectory, "licenseserver.cer");
await File.WriteAllBytesAsync(cer, server.Certificate.Export(X509ContentType.Cert));
Console.WriteLine($"LicenseServer stand-in: {server.Url} (certificate: {cer})");
await server.WaitForShutdownAsync();

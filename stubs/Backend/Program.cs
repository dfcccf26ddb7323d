// Stand-in for the product's backend: `dotnet run --project stubs/Backend -- <tcp-port> <http-port>`.
// Prints the three settings to put into the program's config.json; SMS codes are printed as sent.
using System.Text.Json;
using MelriVan.Stubs.Backend;

int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 0;
int httpPort = args.Length > 1 ? int.Parse(args[1]) : 0;
using var server = new BackendServer(tcpPort, httpPort);
server.SeedCatalog();
server.SmsSent += (phone, code) => Console.WriteLine($"[sms] {phone}: {code}");
server.Start();
Console.WriteLine("Settings for config.json:");
Console.WriteLine(JsonSerializer.Serialize(new
{
    server.GatewayAddress,
    server.SiteBaseUrl,
    GatewayPublicKeyPem = server.PublicKeyPem,
}, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
Console.WriteLine("Ctrl+C to stop.");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();

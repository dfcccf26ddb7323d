// Stand-in for the product's backend: `dotnet run --project stubs/Backend -- <tcp-port> <http-port>`.
using MelriVan.Stubs.Backend;

int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 0;
int httpPort = args.Length > 1 ? int.Parse(args[1]) : 0;
using var server = new BackendServer(tcpPort, httpPort);
server.SeedCatalog();
server.SmsSent += (phone, code) => Console.WriteLine($"[sms] {phone}: {code}");
server.Start();
Console.WriteLine($"GatewayAddress      = {server.GatewayAddress}");
Console.WriteLine($"SiteBaseUrl         = {server.SiteBaseUrl}");
Console.WriteLine("GatewayPublicKeyPem =");
Console.WriteLine(server.PublicKeyPem);
Console.WriteLine("Ctrl+C to stop.");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();

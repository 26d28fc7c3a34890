// Stand-in: everything the app reaches over the network - its cloud (Cloud.cs), storage buckets
// (Buckets.cs) and Envoy gateways (Envoys.cs) - behind one forward proxy (Proxy.cs) on 127.0.0.1.
//
//   dotnet run --project stubs/Servers -- [--port 8877] [--data DIR]
//   (or env SERVERS_PORT, SERVERS_DATA; the data folder defaults to stubs/Servers/bin/data)
//
// Prints "proxy listening on 127.0.0.1:<port>" and "ca <path>" when ready. The host process reaches
// it by setting https_proxy and http_proxy to http://127.0.0.1:<port> before its first request and
// by adding <data>/ca.pem to X509Store(StoreName.Root, StoreLocation.CurrentUser), with HOME set to
// its own data folder. The store (<data>/store.json) starts from seed/ on first run and persists;
// delete the data folder to start over.
using Servers;

string Arg(string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }

var root = AppContext.BaseDirectory;
while (root != null && !File.Exists(Path.Combine(root, "Servers.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
root ??= Directory.GetCurrentDirectory();
int port = int.Parse(Arg("--port") ?? Environment.GetEnvironmentVariable("SERVERS_PORT") ?? "8877");
var data = Path.GetFullPath(Arg("--data") ?? Environment.GetEnvironmentVariable("SERVERS_DATA") ?? Path.Combine(root, "bin", "data"));
Directory.CreateDirectory(data);

var store = new Store(data, Path.Combine(root, "seed"));
var cloud = new Cloud(store, root);
var buckets = new Buckets(root, data);
var envoys = new Envoys(store);

Response Route(Request r)
{
    var host = r.Host.ToLowerInvariant();
    if (host == "s3.amazonaws.com") return buckets.Handle(r);
    if (host.EndsWith(".solarportal.example")) return cloud.Handle(r);
    var device = envoys.DeviceAt(host);
    if (device != null) return envoys.Handle(r, device);
    return Response.Text(502, "stand-in proxy: no server for host " + r.Host);
}

var proxy = new Proxy(data, Route);
var run = proxy.Run(port);
Console.WriteLine("ca " + Path.Combine(data, "ca.pem"));
await run;

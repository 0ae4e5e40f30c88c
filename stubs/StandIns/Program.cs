// Starts one stand-in by hand: dotnet run --project stubs/StandIns -- <device> --port N [options]
using Syvivel.StandIns;

var options = new Dictionary<string, string>();
// Options are read as flag and value pairs from the second argument on, so a last flag with no
// value after it is dropped and a repeated flag keeps its last value.
for (var i = 1; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var port = int.Parse(options.GetValueOrDefault("port", "8443"));
var pem = options.GetValueOrDefault("cert-pem", "standin-cert.pem");
var keyFile = options.GetValueOrDefault("key-file", "standin-key.json");

// A first argument not listed here, or none at all, gives null, which prints the usage and exits
// with 2.
var app = args.FirstOrDefault() switch
{
    "fortigate" => await new FortiGateStandIn(options.GetValueOrDefault("token", "fortigate-token")).Start(port, pem),
    "kemp" => await new KempStandIn(options.GetValueOrDefault("apikey", "kemp-api-key"), options.GetValueOrDefault("username", "bal"), options.GetValueOrDefault("password", "kemp-password")).Start(port, pem),
    "paloalto" => await new PaloAltoStandIn(options.GetValueOrDefault("username", "admin"), options.GetValueOrDefault("password", "panos-password")).Start(port, pem),
    "netscaler" => await new NetScalerStandIn(options.GetValueOrDefault("username", "nsroot"), options.GetValueOrDefault("password", "netscaler-password")).Start(port, pem),
    "f5" => await new F5BigIpStandIn(options.GetValueOrDefault("username", "admin"), options.GetValueOrDefault("password", "bigip-password")).Start(port, pem),
    "sonicwall" => await new SonicWallStandIn(options.GetValueOrDefault("username", "admin"), options.GetValueOrDefault("password", "sonicwall-password")).Start(port, pem),
    "conjur" => await new ConjurStandIn(options.GetValueOrDefault("account", "myorg"), options.GetValueOrDefault("login", "host/syvivel"), options.GetValueOrDefault("apikey", "conjur-api-key"),
        new[] { "certificate", "private_key", "chain", "fullchain", "pfx" }.Select(n => options.GetValueOrDefault("variable-path", "certs/www-example-com") + "/" + n)).Start(port, pem),
    "kubernetes" => await new KubernetesStandIn(options.GetValueOrDefault("token", "kubernetes-token")).Start(port, pem),
    "google" => await StartGoogleCloud(),
    _ => null
};

if (app == null)
{
    Console.Error.WriteLine("usage: fortigate --port N [--token T] [--cert-pem FILE]\n       kemp --port N [--apikey K] [--username U --password P] [--cert-pem FILE]\n       paloalto|netscaler|f5|sonicwall --port N [--username U --password P] [--cert-pem FILE]\n       conjur --port N [--account A --login L --apikey K] [--variable-path P] [--cert-pem FILE]\n       kubernetes --port N [--token T] [--cert-pem FILE (its CA)]\n       google --port N [--project P] [--client-email E] [--key-file FILE]");
    return 2;
}

Console.WriteLine(args[0] == "google"
    ? $"listening on http://127.0.0.1:{port}/, the service account key in {Path.GetFullPath(keyFile)}; Ctrl+C stops it"
    : $"listening on https://127.0.0.1:{port}/, its certificate in {Path.GetFullPath(pem)}; Ctrl+C stops it");
await app.WaitForShutdownAsync();
return 0;

// a new key for the service account, whose token_uri is the stand-in's token endpoint
async Task<WebApplication> StartGoogleCloud()
{
    var project = options.GetValueOrDefault("project", "my-project-123456");
    var email = options.GetValueOrDefault("client-email", $"deployer@{project}.iam.gserviceaccount.com");
    var (keyJson, publicKeyPem) = GoogleCloudStandIn.NewServiceAccountKey(project, email, $"http://127.0.0.1:{port}/token");
    File.WriteAllText(keyFile, keyJson);
    return await new GoogleCloudStandIn(project, email, publicKeyPem).Start(port);
}

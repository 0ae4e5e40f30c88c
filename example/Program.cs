// The host's part, and no more: it creates the managed certificate and the task's settings, calls
// the plug-ins and prints what they return.
using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Config.Migration;
using Syvivel.Models.Providers;
using Syvivel.Plugin.CertificateManagers.Providers.AcmeSh;
using Syvivel.Providers.DeploymentTasks;

// Every log event goes to standard error, because Verbose is the lowest level. That leaves
// standard output for the results the commands print.
var serilog = new LoggerConfiguration().MinimumLevel.Debug()
    .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose)
    .CreateLogger();

// Indented JSON is used for the plan, removal plan and credential values printed below.
var printJson = new JsonSerializerOptions { WriteIndented = true };

// The first argument chooses the command. A missing command, or a command with too few arguments,
// falls to the usage text and exit code 2.
switch (args.FirstOrDefault())
{
    case "credential-types":
        // Each credential type is printed with its parameters, with required and secret ones
        // marked.
        foreach (var kind in CredentialTypes.GetAll())
        {
            Console.WriteLine($"{kind.Id}: {kind.Title} ({kind.Description})");
            foreach (var p in kind.ProviderParameters)
            {
                Console.WriteLine($"  {p.Key}: {p.Name}{(p.IsRequired ? " (required)" : "")}{(p.IsPassword ? " (secret)" : "")}");
            }
        }

        return 0;

    case "deploy" when args.Length >= 2:
        // --preview may appear anywhere after the task file.
        return await Deploy(args[1], args.Contains("--preview"));

    case "acme.sh" when args.Length >= 3:
        // The item id is an optional fourth argument; AcmeSh chooses one when it is missing.
        return await AcmeSh(args[1], args[2], args.ElementAtOrDefault(3));

    default:
        Console.Error.WriteLine("usage: credential-types | deploy <task.json> [--preview] | acme.sh <config folder> list|plan|credentials|certificate|account|disable|restore|removal|remove [item id]");
        return 2;
}

// The task file is a JSON object with "task" (the provider id) and optional "certificate",
// "settings" and "credentials" objects.
async Task<int> Deploy(string taskFile, bool preview)
{
    var task = JsonNode.Parse(File.ReadAllText(taskFile))!;
    var id = (string)task["task"];
    // Searches the assembly that contains FortiGate for concrete providers that have a
    // parameterless constructor. Because Select is lazy, providers are only created until the
    // first one whose definition id matches.
    var provider = typeof(FortiGate).Assembly.GetTypes()
        .Where(t => typeof(IDeploymentTaskProvider).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
        .Select(t => (IDeploymentTaskProvider)Activator.CreateInstance(t)!)
        .FirstOrDefault(p => p.GetDefinition().Id == id);

    if (provider == null)
    {
        Console.Error.WriteLine($"No deployment task has the id {id}.");
        return 2;
    }

    // Without a certificate object, the id is a new GUID, domains are empty and there is no PFX
    // path.
    var certificate = task["certificate"];
    var pfx = (string)certificate?["pfx"];
    // A relative PFX path is resolved against the task file's folder, so "cert.pfx" in
    // /tmp/t/task.json becomes /tmp/t/cert.pfx. An absolute path stays as it is.
    var managedCertificate = new ManagedCertificate
    {
        Id = (string)certificate?["id"] ?? Guid.NewGuid().ToString(),
        Name = (string)certificate?["name"],
        Domains = (certificate?["domains"] as JsonArray)?.Select(d => (string)d).ToList() ?? new List<string>(),
        CertificatePath = pfx == null ? null : Path.GetFullPath(pfx, Path.GetDirectoryName(Path.GetFullPath(taskFile))!),
        CertificatePfxPassword = (string)certificate?["password"]
    };

    // A setting's string value is passed as its text, while numbers and booleans are passed as
    // their JSON text. Missing credentials leave Credentials null, which Aws.GetAccessKey reads as
    // all-null values.
    var execParams = new DeploymentTaskExecutionParams
    {
        Subject = managedCertificate,
        Settings = new DeploymentTaskConfig
        {
            Parameters = (task["settings"] as JsonObject ?? new JsonObject()).Select(s => new ProviderParameterSetting(s.Key, s.Value?.ToString())).ToList()
        },
        Credentials = (task["credentials"] as JsonObject)?.ToDictionary(c => c.Key, c => c.Value?.ToString()),
        Log = new SerilogLog(serilog),
        IsPreviewOnly = preview
    };

    var results = await provider.Execute(execParams);
    foreach (var result in results)
    {
        // A failed result is reported as failed even if it is also marked as a warning.
        Console.WriteLine($"{(!result.IsSuccess ? "failed" : result.IsWarning ? "warning" : "ok")}: {result.Message}");
    }

    // Only failures give exit code 1; warnings alone still exit with 0.
    return results.Any(r => !r.IsSuccess) ? 1 : 0;
}

async Task<int> AcmeSh(string folder, string command, string itemId)
{
    var acmeSh = new AcmeSh();
    // The plug-in reads its renewals from the given config folder.
    acmeSh.Init(new SerilogLoggerFactory(serilog).CreateLogger("acme.sh"), new CertificateManagerPreference { ConfigPath = folder });

    var items = await acmeSh.GetManagedCertificates();
    // Listing needs no item id, so it returns before an id is chosen.
    if (command == "list")
    {
        foreach (var item in items)
        {
            Console.WriteLine($"{item.Id}  {item.Name}  expires {item.DateExpiry:u}  thumbprint {item.CertificateThumbprintHash}  status {item.LastRenewalStatus?.ToString() ?? "unknown"}{(item.RenewalFailureMessage != null ? $" ({item.RenewalFailureCount}x: {item.RenewalFailureMessage})" : "")}");
        }

        return 0;
    }

    // Without an id, the first renewal found is used. When there is none, the command stops with
    // exit code 2.
    itemId ??= items.FirstOrDefault()?.Id;
    if (itemId == null)
    {
        Console.Error.WriteLine("acme.sh renews no certificate here; give the item id.");
        return 2;
    }

    switch (command)
    {
        case "plan":
            // The plan is prepared with an empty context and no answers, so no source parameter is
            // overridden.
            Console.WriteLine(JsonSerializer.Serialize(new { Capabilities = acmeSh.GetMigrationCapabilities(), Plan = await acmeSh.PrepareMigrationPlan(itemId, new ExternalMigrationContext(), new Dictionary<string, string>()) }, printJson));
            return 0;
        case "credentials":
            var plan = await acmeSh.PrepareMigrationPlan(itemId, new ExternalMigrationContext(), new Dictionary<string, string>());
            // Drafts are gathered from challenges and tasks, with nulls dropped, in the same way
            // as the secret check in MigrationPlanMapper.Map. A null plan yields no drafts.
            var drafts = (plan?.Challenges.Select(c => c.Credential) ?? []).Concat(plan?.DeploymentTasks.Select(t => t.Credential) ?? []).Where(d => d != null);
            var failed = false;
            // Each draft is resolved on its own. An InvalidOperationException marks the run as
            // failed and moves on to the next draft; any other exception ends the command.
            foreach (var draft in drafts)
            {
                try
                {
                    Console.WriteLine(draft!.Title + ": " + JsonSerializer.Serialize(await acmeSh.ResolveCredentialValues(itemId, draft), printJson));
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine($"{draft!.Title}: failed: {ex.Message}");
                    failed = true;
                }
            }

            return failed ? 1 : 0;
        case "certificate":
            var material = await acmeSh.GetCurrentCertificate(itemId);
            // The PFX password is printed in plain text along with the thumbprint and the size.
            Console.WriteLine(material == null ? "no current certificate" : $"thumbprint {material.Thumbprint}, PFX {material.PfxData?.Length} bytes, password {material.PfxPassword}, from {material.SourcePath}");
            return material == null ? 1 : 0;
        case "account":
            var account = await acmeSh.GetAccount(itemId);
            Console.WriteLine(account == null ? "no account" : $"{account.AccountUri} ({account.EmailAddress ?? "no email"})\n{account.AccountKeyPem}");
            return account == null ? 1 : 0;
        case "disable":
            return Print(await acmeSh.DisableSourceItem(itemId));
        case "restore":
            return Print(await acmeSh.RestoreSourceItem(itemId));
        case "removal":
            Console.WriteLine(JsonSerializer.Serialize(await acmeSh.PlanSourceRemoval(itemId), printJson));
            return 0;
        case "remove":
            // A fresh removal plan is computed and passed straight back to the removal.
            return Print(await acmeSh.RemoveSourceItem(itemId, await acmeSh.PlanSourceRemoval(itemId)));
        default:
            Console.Error.WriteLine("unknown acme.sh command " + command);
            return 2;
    }
}

// Prints the change result and turns it into an exit code: 0 for success, 1 for failure.
static int Print(SourceChangeResult result)
{
    Console.WriteLine($"{(result.IsSuccess ? "ok" : "failed")}: {result.Message}");
    return result.IsSuccess ? 0 : 1;
}

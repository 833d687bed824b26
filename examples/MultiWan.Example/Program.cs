// One short example of the libraries: the client and app presentation against the running
// service, and the core's measurement campaign, planner comparison, scheduler and route
// explanation on this machine.
using System.Net;
using MultiWan.App.Presentation;
using MultiWan.Client;
using MultiWan.Contracts;
using MultiWan.Core.Measurements;
using MultiWan.Core.Proxy;
using MultiWan.Core.Routing;
using MultiWan.Windows;

// One client, coordinator and presentation state are shared by every command below; the state
// starts unavailable.
var client = new MultiWanServiceClient();
var gate = new AppOperationCoordinator();
var state = AppPresentationState.Unavailable();

// Replaces the whole state from fresh diagnostics, so whatever BeginOperation set is lost unless
// the state is built again afterwards.
async Task Refresh(CancellationToken token) => state = AppPresentationState.From(await client.GetDiagnosticsAsync(token));

async Task Run(PrimaryAction action, Func<CancellationToken, Task> operation)
{
    state = state.BeginOperation(action);
    // The gate runs the operation and is handed Refresh, so state may already have been replaced
    // when this returns.
    var result = await gate.RunAsync(operation, Refresh, CancellationToken.None);
    // state is read after RunAsync, so this checks what Refresh stored during the run, not the
    // state BeginOperation produced.
    if (!state.ServiceAvailable)
        state = state.AsUnavailable(result.TechnicalDetails);
    state = state.WithOperationResult(result);
    Console.WriteLine($"{action}: {(result.Succeeded ? "succeeded" : "failed")} {result.ErrorCode} {result.Message}");
    Print(state);
}

// Static, so it prints only the view passed in and never the shared state.
static void Print(AppPresentationState view)
{
    Console.WriteLine($"{view.StatusTitle}: {view.StatusMessage} [{view.ReasonCode}] error {view.CurrentErrorDisplay}");
    Console.WriteLine($"Action {view.ActionLabel} (enabled {view.ActionEnabled}); owned {view.OwnedRouteCount}, verified {view.VerifiedRouteCount}; service {view.ServiceVersion}, monitor {view.NotificationMonitorRunning}");
    foreach (var link in view.Links)
        Console.WriteLine($"  {link.Identity} {link.Name}: {link.Health}, {link.Ipv4} via {link.Gateway}, cost {link.NetworkCost}, rx {link.ReceiveRate}; {link.Reason}");
    Console.WriteLine($"{view.AnalysisSummary}\n{view.AnalysisDetails}");
}

// Falls back to a new session when the directory has no session.json, so the first capture in a
// directory starts the campaign.
static MeasurementSession ReadSession(string directory)
{
    var manifest = Path.Combine(directory, "session.json");
    return File.Exists(manifest)
        ? MeasurementJson.DeserializeSession(File.ReadAllText(manifest))
        : MeasurementSession.Create("Example measurement campaign");
}

// The first argument picks the command; with no arguments FirstOrDefault gives null, which reaches
// the usage text.
switch (args.FirstOrDefault())
{
    case "status":
        try
        {
            // A false result leaves state as it was and still prints it below.
            if (!await gate.TryRefreshAsync(Refresh, CancellationToken.None))
                Console.WriteLine("Another operation is running.");
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            // Only timeouts and I/O failures mark the service unavailable; any other exception
            // leaves the program.
            state = state.AsUnavailable(exception.Message);
        }
        Print(state);
        break;
    case "enable":
        // Each argument is IDENTITY=WEIGHT, e.g. eth=3 gives EnableLinkRequest("eth", 3); text
        // without '=' makes pair[1] throw IndexOutOfRangeException, a non-number weight makes
        // int.Parse throw FormatException.
        var links = args[1..].Select(pair => pair.Split('=')).Select(pair => new EnableLinkRequest(pair[0], int.Parse(pair[1]))).ToArray();
        await Run(PrimaryAction.Enable, async token => AppOperationCoordinator.EnsureEnableSucceeded(await client.EnableAsync(new EnableRequest(links), token)));
        break;
    case "disable":
        await Run(PrimaryAction.Disable, token => client.DisableAsync(new DisableRequest(), token));
        break;
    case "recover":
        await Run(PrimaryAction.Recover, token => client.RecoverAsync(new RecoverRequest(), token));
        break;
    case "capture":
        // args[1] is the label and args[2] the campaign directory, created first so both writes
        // below find it.
        Directory.CreateDirectory(args[2]);
        var capture = MeasurementCapture.Create(args[1], typeof(Program).Assembly.GetName().Version!.ToString(), new WindowsNetworkSnapshotProvider().Capture());
        // The name starts with a millisecond timestamp, so sorting capture files by name orders
        // them by time, and the label keeps same-moment captures apart.
        var fileName = $"capture-{capture.TimestampUtc:yyyyMMddHHmmssfff}-{args[1]}.json";
        File.WriteAllText(Path.Combine(args[2], fileName), MeasurementJson.SerializeCapture(capture));
        // The session is read only after the capture file is written, and the new reference is
        // appended after the existing ones, so earlier captures are kept.
        var session = ReadSession(args[2]);
        session = session with { Captures = [.. session.Captures, new MeasurementCaptureReference(args[1], fileName, capture.TimestampUtc)] };
        // session.json is rewritten whole; if this write fails, the capture file is already on
        // disk but unlisted.
        File.WriteAllText(Path.Combine(args[2], "session.json"), MeasurementJson.SerializeSession(session));
        Console.WriteLine($"Captured {capture.NetworkSnapshot.Interfaces.Count} interfaces and {capture.NetworkSnapshot.Routes.IPv4.Count} IPv4 routes as {fileName}.");
        break;
    case "report":
        // Captures are loaded in the order session.json lists them, which is the order they were
        // appended.
        var report = MeasurementReportGenerator.Generate(ReadSession(args[1]).Captures
            .Select(reference => MeasurementJson.DeserializeCapture(File.ReadAllText(Path.Combine(args[1], reference.FileName)))));
        foreach (var interval in report.Intervals)
        {
            Console.WriteLine($"{interval.FromCapture} -> {interval.ToCapture}: {interval.NetworkChanges.Changes.Count} changes");
            foreach (var change in interval.NetworkChanges.Changes)
                Console.WriteLine($"  {change.ChangeType} {change.Category} {change.Identity}");
            foreach (var delta in interval.TrafficDeltas)
                Console.WriteLine($"  {delta.AfterFriendlyName}: received {delta.BytesReceived.Value?.ToString() ?? "reset"} bytes, sent {delta.BytesSent.Value?.ToString() ?? "reset"} bytes");
        }
        foreach (var observation in report.RouteObservations)
            Console.WriteLine($"{observation.CaptureLabel}: legacy /3 slicing {observation.LegacySlicing.HasThreeBitRoutes}, /1 slicing {observation.LegacySlicing.HasOneBitRoutes}");
        break;
    case "strategies":
        // Each argument is one integer weight, and every strategy is reported for that same weight
        // set.
        foreach (var strategy in PlannerStrategyAnalyzer.Compare([.. args[1..].Select(int.Parse)]))
            Console.WriteLine($"{strategy.Strategy}: {strategy.RouteCount} routes, coverage {strategy.GlobalCoveragePercent:0.##}%, leak {strategy.SpecialOrLocalLeakAddresses}, max deviation {strategy.MaximumWeightDeviationPercentagePoints:0.##} pp, /{strategy.BroadestPrefixLength}../{strategy.NarrowestPrefixLength}");
        break;
    case "schedule":
        // All arguments but the last are ID=WEIGHT targets; the last is the number of picks, e.g.
        // "a=2 b=1 6" asks for six.
        var scheduler = new ConnectionScheduler(args[1..^1].Select(pair => pair.Split('=')).Select(pair => new ConnectionScheduleTarget(pair[0], int.Parse(pair[1]))));
        Console.WriteLine(string.Join(", ", Enumerable.Range(0, int.Parse(args[^1])).Select(_ => scheduler.SelectNext().Target.Id)));
        break;
    case "explain":
        // Without a second path argument the journal defaults to MultiWan\Journal under the common
        // application data folder.
        var journalDirectory = args.Length > 2 ? args[2]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MultiWan", "Journal");
        var snapshots = new WindowsNetworkSnapshotProvider();
        var resolver = new WindowsBestRouteResolver();
        var journal = new FileRouteTransactionJournal(journalDirectory);
        var analyzer = new RoutingSafetyAnalyzer();
        // The snapshot provider, analyzer and journal instances are shared by the controller and
        // the transaction manager.
        var controller = new MultiWanPrototypeController(snapshots, resolver, new LegacyCompatibleIpv4SlicePlanner(), analyzer,
            new RouteTransactionManager(snapshots, analyzer, new WindowsRouteWriter(), journal), journal);
        // The address is resolved to its best route before the controller explains it;
        // IPAddress.Parse throws FormatException on text that is not an address.
        var explanation = await controller.ExplainRouteAsync(resolver.Resolve(IPAddress.Parse(args[1])));
        var route = explanation.Route;
        // The metric prints as route plus interface, the two parts whose sum ranks the route.
        Console.WriteLine($"{route.Destination} -> {route.RoutePrefix} via {route.NextHop} on {route.SelectedInterfaceFriendlyName} (index {route.InterfaceIndex}), metric {route.Metric.Route}+{route.Metric.Interface}, source {route.SourceAddress}");
        Console.WriteLine(explanation.OwnedByActiveTransaction ? $"Owned by active transaction {explanation.TransactionId}." : "Not owned by an active transaction.");
        break;
    default:
        Console.WriteLine("usage: status | enable IDENTITY=WEIGHT... | disable | recover | capture LABEL DIR | report DIR | strategies W1 W2... | schedule ID=WEIGHT... COUNT | explain ADDRESS [JOURNAL_DIR]");
        break;
}

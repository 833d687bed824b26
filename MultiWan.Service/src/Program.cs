using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MultiWan.Core.Abstractions;
using MultiWan.Core.Product;
using MultiWan.Core.Routing;
using MultiWan.Service;
using MultiWan.Windows;

// The journal directory comes from the JournalDirectory setting: --JournalDirectory=PATH on the
// command line or the JournalDirectory environment variable, by default under the common
// application data folder.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "MultiWan");
var journalDirectory = builder.Configuration["JournalDirectory"]
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MultiWan", "Journal");

// The snapshot provider, safety analyzer and journal below are single instances shared by the
// transaction manager, controller and routing operations, so all of them read and write the same
// journal and see the same snapshots.
var snapshotProvider = new WindowsNetworkSnapshotProvider();
var safetyAnalyzer = new RoutingSafetyAnalyzer();
var journal = new FileRouteTransactionJournal(journalDirectory);
var transactionManager = new RouteTransactionManager(snapshotProvider, safetyAnalyzer, new WindowsRouteWriter(), journal);
var controller = new MultiWanPrototypeController(
    snapshotProvider,
    new WindowsBestRouteResolver(),
    new LegacyCompatibleIpv4SlicePlanner(),
    safetyAnalyzer,
    transactionManager,
    journal);
var routing = new ProductRoutingOperations(controller, transactionManager, snapshotProvider, safetyAnalyzer, journal);
var coordinator = new ProductRuntimeCoordinator(routing, new ReachabilityHistory());

// Registered as this prebuilt instance, so ServiceHost receives the very coordinator wired above
// rather than one built by the container.
builder.Services.AddSingleton(coordinator);
builder.Services.AddSingleton<INetworkChangeMonitor>(new WindowsNetworkChangeMonitor());
builder.Services.AddSingleton<IConnectionSnapshotProvider>(new WindowsConnectionSnapshotProvider());
builder.Services.AddHostedService<ServiceHost>();
await builder.Build().RunAsync();

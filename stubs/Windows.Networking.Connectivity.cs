// Stand-in, not Windows: these types stand in for the WinRT API Windows.Networking.Connectivity
// (NetworkInformation, ConnectionProfile, NetworkAdapter, ConnectionCost, NetworkCostType), with
// only the members this project calls. On this Linux machine the connection profiles come from the
// JSON file named by the environment variable MULTIWAN_STUB_CONNECTION_COSTS, one entry per
// interface name with its cost type (Unknown, Unrestricted, Fixed or Variable) and roaming state:
//   {"wan1": {"cost": "Unrestricted", "roaming": false}, "wan2": {"cost": "Fixed", "roaming": true}}
// Without the variable, or when the file does not exist, there are no profiles. A profile's
// NetworkAdapterId is the interface GUID the IP Helper stand-in reports for the same name.
using System.Text.Json;
using System.Text.Json.Serialization;
using MultiWan.Stubs;

namespace Windows.Networking.Connectivity;

public static class NetworkInformation
{
    private const string CostsVariable = "MULTIWAN_STUB_CONNECTION_COSTS";

    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
    {
        string? path = Environment.GetEnvironmentVariable(CostsVariable);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return [];
        }

        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        Dictionary<string, CostEntry> entries = JsonSerializer.Deserialize<Dictionary<string, CostEntry>>(File.ReadAllText(path), options) ?? [];
        return entries
            .Select(entry => new ConnectionProfile(
                new NetworkAdapter(LinuxInterfaces.GuidFor(entry.Key)),
                new ConnectionCost(entry.Value.Cost, entry.Value.Roaming)))
            .ToList();
    }

    private sealed record CostEntry(NetworkCostType Cost, bool Roaming);
}

public sealed class ConnectionProfile
{
    private readonly ConnectionCost _cost;

    internal ConnectionProfile(NetworkAdapter networkAdapter, ConnectionCost cost)
    {
        NetworkAdapter = networkAdapter;
        _cost = cost;
    }

    public NetworkAdapter? NetworkAdapter { get; }

    public ConnectionCost GetConnectionCost() => _cost;
}

public sealed class NetworkAdapter
{
    internal NetworkAdapter(Guid networkAdapterId) => NetworkAdapterId = networkAdapterId;

    public Guid NetworkAdapterId { get; }
}

public sealed class ConnectionCost
{
    internal ConnectionCost(NetworkCostType networkCostType, bool roaming)
    {
        NetworkCostType = networkCostType;
        Roaming = roaming;
    }

    public NetworkCostType NetworkCostType { get; }

    public bool Roaming { get; }
}

public enum NetworkCostType
{
    Unknown = 0,
    Unrestricted = 1,
    Fixed = 2,
    Variable = 3,
}

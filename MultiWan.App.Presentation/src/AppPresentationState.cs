/*
 * Builds the immutable view model for the app's main screen from service diagnostics, and derives
 * other screen states by copying it with `with`. From turns each link into display strings, works
 * out which links are selected, picks the primary action and decides whether it is enabled.
 * BeginOperation gives the in-progress look before a request is sent. WithOperationResult then
 * adds an error only when the result carries one. AsUnavailable keeps the last known links when
 * the service stops responding, and the VPN properties read VpnTunnelSafety and ReasonCode to
 * choose the notice wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MultiWan.Contracts;

namespace MultiWan.App.Presentation;

/// <summary>
/// The trailing network and analysis parameters have defaults so that Unavailable can construct a
/// state without any diagnostics.
/// </summary>
public sealed record AppPresentationState(bool ServiceAvailable,string RuntimeState,string StatusTitle,string StatusMessage,string ReasonCode,string? ErrorCode,string? ErrorMessage,PrimaryAction Action,string ActionLabel,bool ActionEnabled,string EmptyStateMessage,IReadOnlyList<LinkPresentation> Links,Guid? TransactionId,int OwnedRouteCount,int VerifiedRouteCount,string LastTransition,string ServiceVersion,bool NotificationMonitorRunning,string Ipv4RoutingStatus="Unknown",string Ipv6Status="Unknown",string VpnTunnelSafety="Unknown",string DnsStatus="Windows-managed",DateTimeOffset? LastNetworkEvaluationUtc=null,string AnalysisSummary="",string AnalysisDetails="")
{
 public const string VpnSafetyTitle="VPN DETECTED";
 /// <summary>
 /// True only for the two runtime states that BeginOperation assigns.
 /// </summary>
 public bool IsTransitioning=>RuntimeState is "Activating" or "Deactivating";
 /// <summary>
 /// Every state other than Active gets the "after enabling" wording, including Unavailable and
 /// RecoveryRequired.
 /// </summary>
 public string ConnectionRestartHint=>RuntimeState is not "Active" ? "Apps with existing connections may need to be restarted after enabling MultiNet." : "Restart apps with existing connections if they do not use MultiNet yet.";
 /// <summary>
 /// A result with a null ErrorCode returns this same instance, so the in-progress text set by
 /// BeginOperation stays until the next refresh replaces it.
 /// </summary>
 public AppPresentationState WithOperationResult(AppOperationResult result)=>result.ErrorCode is null?this:this with{StatusMessage=result.Message??"The operation failed.",ErrorCode=result.ErrorCode,ErrorMessage=result.TechnicalDetails};
 /// <summary>
 /// Recover sets the runtime state to Deactivating but the title to Recovering. Any other action
 /// keeps the current state, title and message. In every case the button is disabled and earlier
 /// errors are cleared.
 /// </summary>
 public AppPresentationState BeginOperation(PrimaryAction action)=>this with{RuntimeState=action is PrimaryAction.Enable?"Activating":action is PrimaryAction.Disable or PrimaryAction.Recover?"Deactivating":RuntimeState,StatusTitle=action switch{PrimaryAction.Enable=>"Activating",PrimaryAction.Disable=>"Deactivating",PrimaryAction.Recover=>"Recovering",_=>StatusTitle},StatusMessage=action switch{PrimaryAction.Enable=>"Applying and verifying owned routes…",PrimaryAction.Disable=>"Removing owned routes…",PrimaryAction.Recover=>"Reconciling the routing journal…",_=>StatusMessage},Action=PrimaryAction.None,ActionLabel="Working…",ActionEnabled=false,ErrorCode=null,ErrorMessage=null};
 /// <summary>
 /// Joins only the non-blank parts. For example, ErrorCode "X" with a null message shows "X", and
 /// two blank parts show "—".
 /// </summary>
 public string CurrentErrorDisplay=>new[]{ErrorCode,ErrorMessage}.Where(value=>!string.IsNullOrWhiteSpace(value)).Select(value=>value!).ToArray() is {Length:>0} values?string.Join(" — ",values):"—";
 public bool IsVpnSafetyBlocked=>string.Equals(VpnTunnelSafety,"Blocked",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// The VPN notice needs a reachable service, so an Unavailable state never shows it, even if the
 /// last known VpnTunnelSafety was Blocked.
 /// </summary>
 public bool ShowVpnSafetyNotice=>ServiceAvailable&&IsVpnSafetyBlocked;
 /// <summary>
 /// The or-pattern applies only to ReasonCode, and the whole check also requires the Inactive
 /// state.
 /// </summary>
 private bool WasDisabledForVpnSafety=>RuntimeState=="Inactive"&&ReasonCode is "Ipv4Def1TunnelConflict" or "BroadTunnelRouteDisplaced" or "Ipv6TunnelDefaultRoute" or "TunnelDnsBypassRisk";
 public string VpnSafetyMessage=>WasDisabledForVpnSafety?"MultiNet was disabled to prevent traffic from bypassing the VPN.":"MultiNet is unavailable while a VPN tunnel is active.";
 public string VpnSafetyDetail=>WasDisabledForVpnSafety?"This helps avoid potential IP leaks.":"This prevents traffic from bypassing the VPN and avoids potential IP leaks.";
 public string VpnSafetyHint=>WasDisabledForVpnSafety?"Disconnect the VPN to enable MultiNet again.":"Disconnect the VPN to enable MultiNet.";
 /// <summary>
 /// Action None with ActionEnabled true makes the button a Retry. The version and last-transition
 /// fields are set to "—".
 /// </summary>
 public static AppPresentationState Unavailable(string? message=null)=>new(false,"Unavailable","Service unavailable","The Fenverix MultiNet service is not running. Start the local service, then retry.","serviceUnavailable","serviceUnavailable",message,PrimaryAction.None,"Retry",true,"Link information is unavailable until the service is running.",Array.Empty<LinkPresentation>(),null,0,0,"—","—",false);
 /// <summary>
 /// Keeps the existing Links. The empty-state text tells the user whether stale link data is being
 /// shown.
 /// </summary>
 public AppPresentationState AsUnavailable(string? technicalDetails=null)=>this with{ServiceAvailable=false,RuntimeState="Unavailable",StatusTitle="Service unavailable",StatusMessage="The local Fenverix MultiNet service is not responding. Check the service and retry.",ReasonCode="serviceUnavailable",ErrorCode="serviceUnavailable",ErrorMessage=technicalDetails,Action=PrimaryAction.None,ActionLabel="Retry",ActionEnabled=true,EmptyStateMessage=Links.Count==0?"Link information is unavailable until the service is running.":"Showing the last known link state.",NotificationMonitorRunning=false};
 /// <summary>
 /// Selection comes from the caller's choices when a choice exists for the link; otherwise from the
 /// service's selected list, or, while Inactive, every Ready or Degraded link is preselected.
 /// </summary>
 public static AppPresentationState From(DiagnosticsDto diagnostics,IReadOnlyDictionary<string,(bool Selected,int Weight)>? choices=null){var status=diagnostics.Status;var links=status.Links.Select(link=>{bool eligible=link.Health=="Ready"||link.Health=="Degraded";var selected=choices?.TryGetValue(link.InterfaceIdentity,out var choice)==true?choice.Selected:(status.SelectedLinks.Contains(link.InterfaceIdentity,StringComparer.Ordinal)||(status.State=="Inactive"&&eligible));var weight=Math.Clamp(choices?.GetValueOrDefault(link.InterfaceIdentity).Weight??1,1,10);
   // A link missing from a non-null choices map gets the default tuple, whose Weight of 0 is
   // clamped to 1. Values above 10 become 10. IsSelected also requires eligibility, so a chosen
   // link that is not Ready or Degraded stays unselected.
   return new LinkPresentation(link.InterfaceIdentity,link.FriendlyName,link.Health,link.Ipv4Addresses.Count==0?"No IPv4 address":string.Join(", ",link.Ipv4Addresses),link.Gateways.Count==0?"—":string.Join(", ",link.Gateways),Rate(link.RecentBytesReceived),Rate(link.RecentBytesSent),link.Reason,eligible,selected&&eligible,weight,
     link.Ipv6Addresses is {Count:>0}?string.Join(", ",link.Ipv6Addresses):"—",link.DnsServers is {Count:>0}?string.Join(", ",link.DnsServers):"—",
     link.IsRoaming?link.NetworkCost+" / roaming":link.NetworkCost,link.Reachability,link.SmoothedLatencyMilliseconds is {} latency?$"{latency:0} ms":"—",link.PacketLossPercent is {} loss?$"{loss:0.#}%":"—",link.LastSuccessfulReachabilityUtc?.ToString("u", System.Globalization.CultureInfo.InvariantCulture) ?? "—");}).ToList();
  // Because IsSelected implies IsUsable, the selected count never exceeds the usable count.
  int usable=links.Count(link=>link.IsUsable), selected=links.Count(link=>link.IsSelected);
  // Any state not listed, such as Activating, maps to None, which the label shows as "WORKING…".
  var action=status.State switch{"Inactive"=>PrimaryAction.Enable,"Active" or "Degraded"=>PrimaryAction.Disable,"RecoveryRequired"=>PrimaryAction.Recover,_=>PrimaryAction.None};
  // The explanation is empty once two or more links are usable.
  string reason=usable switch{0=>"No usable physical internet links were found.",1=>"At least two Ready or Degraded links are required.",_=>string.Empty};
  // Enable needs at least two selected links and a VPN safety value that is not Blocked, compared
  // without regard to case. Disable and Recover are always enabled.
  bool enabled=action switch{PrimaryAction.Enable=>selected>=2&&!string.Equals(status.VpnTunnelSafety,"Blocked",StringComparison.OrdinalIgnoreCase),PrimaryAction.Disable or PrimaryAction.Recover=>true,_=>false};
  // Without ConnectionAnalysis, the summary is empty and the details show a notice. Otherwise the
  // details list the findings and then one connection line per analysed link, using the friendly
  // name when the link is known and the identity when it is not.
  return new AppPresentationState(true,status.State,Title(status.State),status.Message,status.ReasonCode,status.LastErrorCode,status.LastErrorMessage,action,Label(action),enabled,reason,links,status.ActiveTransactionId,status.OwnedRouteCount,status.VerifiedRouteCount,status.LastTransitionReason,diagnostics.ServiceVersion,diagnostics.NetworkMonitorRunning,status.Ipv4RoutingStatus,status.Ipv6Status,status.VpnTunnelSafety,status.DnsStatus,status.LastNetworkEvaluationUtc,diagnostics.ConnectionAnalysis?.Summary ?? "",
    diagnostics.ConnectionAnalysis is null?"Connection analysis requires an updated service.":string.Join("\n",diagnostics.ConnectionAnalysis.Findings)+"\n\nTCP CONNECTIONS (all apps, local-address mapping)\n"+string.Join("\n",diagnostics.ConnectionAnalysis.Links.Select(link=>$"{status.Links.FirstOrDefault(item=>item.InterfaceIdentity==link.InterfaceIdentity)?.FriendlyName ?? link.InterfaceIdentity}: IPv4 {link.Ipv4Connections?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"—"}, IPv6 {link.Ipv6Connections?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"—"}; IPv6: {link.Ipv6Readiness}")));}
 /// <summary>
 /// Converts a byte count to megabits. For example, 1,250,000 bytes gives 1,250,000 × 8 / 1,000,000
 /// = "10.0 Mbps", and null gives "—".
 /// </summary>
 static string Rate(ulong? bytes)=>bytes is {} b ? $"{b*8.0/1_000_000:0.0} Mbps" : "—";
 /// <summary>
 /// Any other state string is shown as its own title.
 /// </summary>
 static string Title(string state)=>state=="RecoveryRequired" ? "Network recovery required" : state=="ServiceUnavailable" ? "Service unavailable" : state;
 static string Label(PrimaryAction action)=>action switch{PrimaryAction.Enable=>"ENABLE MULTINET",PrimaryAction.Disable=>"DISABLE MULTINET",PrimaryAction.Recover=>"RECOVER NETWORK",_=>"WORKING…"};
}

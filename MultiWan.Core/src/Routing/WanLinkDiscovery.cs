/*
 * Finds interfaces that can serve as WAN links and rates each one Ready, NotReady or Unknown, with
 * a reason. Discover keeps only interfaces whose effective classification is PhysicalCandidate,
 * orders them by interface index, and evaluates each. Evaluate can also be called on a single link
 * and reports non-physical ones as NotReady. Physical links pass structural checks in order, and
 * only then, if a best-route resolver is supplied, is the gateway's best route checked to confirm
 * it leaves through this interface.
 */
using MultiWan.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;

namespace MultiWan.Core.Routing
{
    public static class WanLinkDiscovery
    {
        public static IReadOnlyList<WanLinkCandidate> Discover(
            NetworkSnapshot snapshot,
            IBestRouteResolver? bestRouteResolver = null)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            return [.. snapshot.Interfaces
                .Where(link => EffectiveClassification(link) == InterfaceClassification.PhysicalCandidate)
                .OrderBy(link => link.InterfaceIndex)
                .Select(link => Evaluate(link, bestRouteResolver))];
        }

        public static WanLinkCandidate Evaluate(
            NetworkLink link,
            IBestRouteResolver? bestRouteResolver = null)
        {
            ArgumentNullException.ThrowIfNull(link);
            if (EffectiveClassification(link) != InterfaceClassification.PhysicalCandidate)
                return Candidate(link, WanLinkReadiness.NotReady,
                    $"Interface is classified as {EffectiveClassification(link)}.");
            return EvaluatePhysical(link, bestRouteResolver);
        }

        /// <summary>
        /// Loopback, link-local (such as 169.254.x.x) and unspecified addresses are unusable, while
        /// other scopes, private ones included, count as usable. Non-IPv4 or unparsable addresses
        /// return false.
        /// </summary>
        public static bool IsUsableIpv4Address(NetworkAddress address)
        {
            if (address.Family != AddressFamily.IPv4 ||
                !IPAddress.TryParse(address.Address, out var parsed)) return false;
            var scope = Ipv4AddressScopeClassifier.Classify(parsed);
            return scope is not (Ipv4AddressScope.Loopback or Ipv4AddressScope.LinkLocal or
                Ipv4AddressScope.UnspecifiedOrCurrentNetwork);
        }

        private static WanLinkCandidate EvaluatePhysical(
            NetworkLink link, IBestRouteResolver? resolver)
        {
            if ((link.Capabilities & LinkCapability.Operational) == 0)
                return Candidate(link, WanLinkReadiness.NotReady, "Interface is not operational.");
            if (!link.Addresses.Any(IsUsableIpv4Address))
                return Candidate(link, WanLinkReadiness.NotReady, "No usable IPv4 address.");

            var gateways = link.Gateways.Where(gateway => gateway.Family == AddressFamily.IPv4).ToArray();
            // Both zero gateways and several IPv4 gateways make the link NotReady.
            if (gateways.Length != 1)
                return Candidate(link, WanLinkReadiness.NotReady,
                    $"Expected exactly one IPv4 gateway; observed {gateways.Length}.");
            // A zero LUID or zero index is treated as having no stable identity.
            if (link.Ipv4Metric is null || link.Luid == 0 || link.InterfaceIndex == 0)
                return Candidate(link, WanLinkReadiness.NotReady,
                    "Stable interface identity or IPv4 metric is unavailable.");
            // Without a resolver the link cannot be confirmed, so it is reported as Unknown rather
            // than Ready.
            if (resolver is null)
                return Candidate(link, WanLinkReadiness.Unknown,
                    "Structurally ready; gateway route was not checked.");

            try
            {
                var resolution = resolver.Resolve(IPAddress.Parse(gateways[0].Address));
                // The resolved best route must leave through this same interface, compared by LUID
                // when one is known and by index otherwise.
                bool selected = link.Luid != 0
                    ? resolution.InterfaceLuid == link.Luid
                    : resolution.InterfaceIndex == link.InterfaceIndex;
                return selected
                    ? new WanLinkCandidate(link.InterfaceIndex, link, WanLinkReadiness.Ready,
                        "Operational; gateway resolves through this interface.", resolution)
                    : new WanLinkCandidate(link.InterfaceIndex, link, WanLinkReadiness.NotReady,
                        $"Gateway best route selects interface {resolution.InterfaceIndex}, not {link.InterfaceIndex}.", resolution);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
            {
                // Resolver failures of the listed types downgrade the result to Unknown and append
                // the exception message. Other exception types propagate to the caller.
                return Candidate(link, WanLinkReadiness.Unknown,
                    "Structurally ready; gateway route check unavailable: " + exception.Message);
            }
        }

        private static WanLinkCandidate Candidate(
            NetworkLink link, WanLinkReadiness readiness, string message)
            => new(link.InterfaceIndex, link, readiness, message, null);

        /// <summary>
        /// A stored classification wins; only Unknown triggers reclassification from the link's own
        /// data.
        /// </summary>
        private static InterfaceClassification EffectiveClassification(NetworkLink link)
            => link.Classification != InterfaceClassification.Unknown
                ? link.Classification : InterfaceClassifier.Classify(link);
    }
}

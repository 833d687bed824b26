/*
 * Resolves the best route result for one destination IP address.
 */
using System.Net;

namespace MultiWan.Core.Abstractions;

public interface IBestRouteResolver
{
    BestRouteResult Resolve(IPAddress destination);
}

/*
 * Defines the operation names a service accepts, an ordinal set of them for membership checks, and
 * the versioned request, response and error records that carry a request id and JSON data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace MultiWan.Contracts;
public static class ServiceOperations
{
    public const string GetStatus = "getStatus";
    public const string GetLinks = "getLinks";
    public const string Enable = "enable";
    public const string Disable = "disable";
    public const string Recover = "recover";
    public const string GetDiagnostics = "getDiagnostics";
    /// <summary>
    /// The comparison is ordinal, so only exact-case matches of the six names above count as
    /// members.
    /// </summary>
    public static IReadOnlySet<string> Allowlist { get; } = new HashSet<string>(StringComparer.Ordinal){
        GetStatus,GetLinks,Enable,Disable,Recover,GetDiagnostics};
}
public sealed record ServiceRequest(int Version, Guid RequestId, string Operation, JsonElement Payload);
public sealed record ServiceResponse(int Version, Guid RequestId, bool Succeeded, JsonElement? Result, OperationError? Error);
public sealed record OperationError(string Code, string Message, bool RecoveryRequired = false);

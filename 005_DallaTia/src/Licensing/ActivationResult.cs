using System.Text.Json;

namespace DallaTia.Licensing;

#pragma warning disable CA1515

/// <summary>
/// What an activation attempt got back: its status, and the machines the licence is
/// already in use on.
/// </summary>
public sealed record ActivationResult(ActivationStatus Status, IReadOnlyList<ActivatedPc> InUseOn);

/// <summary>A machine already live on this licence, as the server last heard of it.</summary>
public sealed record ActivatedPc(int Id, string MachineName, DateTimeOffset ActivatedAt, DateTimeOffset LastSeenAt);

#pragma warning restore CA1515

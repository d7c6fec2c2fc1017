namespace DallaTia.Licensing;

#pragma warning disable CA1515

/// <summary>
/// The signed document that says "this machine's trial runs from StartedAt to EndsAt".
/// Signed and read the same way as a <see cref="LicenseGrant"/>.
/// </summary>
public sealed record TrialGrant(
    string MachineId,
    DateTimeOffset StartedAt,
    DateTimeOffset EndsAt,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// Reads a signed trial grant and checks that it is ours, that it was issued for this
    /// machine and that its period is not empty. Returns <c>null</c> otherwise.
    /// </summary>
    public static TrialGrant? Read(string signed, string machineId)
    {
        // This uses the same public key and wire format as a licence grant.
        TrialGrant? grant = LicenseGrant.ReadSigned<TrialGrant>(signed);
        // Rejects a period of zero or negative length, for example EndsAt equal to StartedAt.
        return grant is not null && grant.MachineId == machineId && grant.EndsAt > grant.StartedAt
            ? grant
            : null;
    }
}

#pragma warning restore CA1515

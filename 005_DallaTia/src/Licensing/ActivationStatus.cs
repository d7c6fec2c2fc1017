namespace DallaTia.Licensing;

public enum ActivationStatus
{
    Activated,
    UnknownKey,
    /// <summary>The licence was refunded or withdrawn.</summary>
    Revoked,
    /// <summary>Every seat is taken; the result lists the computers holding them.</summary>
    InUseElsewhere,
}

/// <summary>This computer's identity for the licence's seats.</summary>
public interface IMachineIdentity
{
    /// <summary>An id that stays with this installation, or null when the platform can't give one.</summary>
    string? InstallationId { get; }
}

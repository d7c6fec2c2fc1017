using System;

namespace DallaTia.Desktop.Updates;

/// <summary>The result of checking with the web site for a new version, including whether the check
/// failed, because "don't know" is not the same as "up to date".</summary>
public sealed record UpdateFound(UpdateStatus Status, string? Version = null,
    string? Description = null, Uri? Download = null);

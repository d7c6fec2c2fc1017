/*
 * Declares a venue's subscription standing, a fixed-message exception for requests that need a
 * subscription, and a free-night pair.
 */
namespace DallaTia.Requests;

// Where a venue stands under the subscription requirement.
public record SubscriptionStanding(
    bool Required,
    bool Linked,
    bool Active,
    string Status,
    DateTimeOffset? EndsAt,
    int? FreeNightsUsed = null, int? FreeNights = null);

/// <summary>
/// It takes no arguments, so each instance carries the same message.
/// </summary>
public sealed class SubscriptionRequiredException() : Exception(
    "Taking requests needs a Karaoke Songbook subscription.");

public record FreeNight(int Night, int Of);

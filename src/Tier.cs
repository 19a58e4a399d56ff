namespace EdgeOS.App;

/// <summary>What a licence unlocks. Features compares tiers by order, so Pro sorts above Free.</summary>
internal enum Tier { Free, Pro }

/// <summary>The outcome of a licence check: whether the key is genuine, the tier it gives on
/// this PC, whose it is, and a message a person can act on.</summary>
internal sealed record LicenseInfo(
    bool Valid,
    Tier Tier,
    string Email,
    DateTimeOffset? Expires,
    string Message,
    DateTimeOffset? CheckBy);

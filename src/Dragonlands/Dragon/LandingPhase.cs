namespace Dragonlands.Dragon;

/// <summary>Stage of a landing, from none through the approach and round-out to the flare.</summary>
internal enum LandingPhase
{
    None,
    Approach,
    RoundOut,
    Flare,
}

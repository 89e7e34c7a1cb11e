using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Turns a wild monster's AI look and move directions into flight input, retunes the AI's wander
/// values while it flies, and runs air breath passes that take over steering from the AI.
/// </summary>
internal sealed partial class DragonWildFlight
{
    private readonly Transform _transform;
    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly DragonGroundProbe _probe;
    private readonly DragonLevelScaling _level;
    private readonly DragonFlightModel _flight;
    private readonly DragonTakeoffLanding _landing;
}

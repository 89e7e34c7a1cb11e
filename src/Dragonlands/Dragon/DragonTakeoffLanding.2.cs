using UnityEngine;

namespace Dragonlands.Dragon
{
    // Abheben/Landen: Steuersperre beim Abheben, Landeanflug, Flare und Aufsetzen.
    internal sealed partial class DragonTakeoffLanding
    {
        private const float GlideOutAttackGrace = 3f;
    }
}

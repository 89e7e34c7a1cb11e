using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Runs after components with lower execution order in each Update and FixedUpdate, so the
    /// rider lookup and ownership checks see the state those components set this frame.
    /// </summary>
    internal partial class DragonRideControl : MonoBehaviour
    {
        private DragonRiderBreath _riderBreath; // Feueratem des Reiters
    }
}

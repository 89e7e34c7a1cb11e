using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// The late execution order makes LateUpdate read the hand and anchor positions after lower-order
/// scripts have moved them this frame.
/// </summary>
internal partial class DragonReinsLine : MonoBehaviour
{
    private static readonly Color Tint = new Color(0.502f, 0.1804f, 0.0f, 1f);
}

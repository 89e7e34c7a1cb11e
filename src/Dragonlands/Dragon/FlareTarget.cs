/*
 * Holds the landing-flare goal as two immutable values, set once in the constructor: time until
 * touchdown and desired sink rate.
 */
namespace Dragonlands.Dragon
{
    /// <summary>
    /// Zielwerte fuer den Flare: Zeit bis zum Aufsetzen und gewuenschte Sinkrate.
    /// </summary>
    internal readonly struct FlareTarget
    {
        internal readonly float TouchdownIn; // Sekunden bis zum Aufsetzen
        internal readonly float Sink;

        internal FlareTarget(float touchdownIn, float sink) { TouchdownIn = touchdownIn; Sink = sink; }
    }
}

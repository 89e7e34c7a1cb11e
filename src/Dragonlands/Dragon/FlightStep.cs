namespace Dragonlands.Dragon;

/// <summary>What BeginStep settled for this physics step, handed on to the landing and to EndStep.</summary>
internal struct FlightStep
{
    internal bool Flapping;
    internal bool Hovering;
    internal bool Braking;
    internal float Altitude;
    internal float RawLift;
    internal float VelOffset;
    internal float AirSink;
    internal float LoadShare;
}

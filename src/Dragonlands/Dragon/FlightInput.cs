using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>One physics step's flight controls, gathered by the ride control for the flight model.</summary>
internal struct FlightInput
{
    internal bool Ridden;
    internal bool AiControl;
    internal bool LocalRider;
    internal Sadle.Speed Speed;
    internal bool ClimbFlap;
    internal bool Sprint;
    internal float StaminaFraction;
    internal Vector3 ControlDir;
    internal bool Steering;
    internal float Skill;
    internal float CarryWeight;
    internal bool Exhausted;
    internal bool TakeoffAnim;
    internal bool Breathing;
    internal bool AirBreath;
    internal bool AirBreathFlap;
    internal float AirBreathSpeed;
    internal Vector3 AirBreathSteer;
    internal bool ModerPower;
}

/*
 * Receives the animator's clip events and turns them into sounds, takeoff and touchdown calls on
 * the parent ride control, and a fire window that other code reads through InFireState. Wing flaps
 * and voices each have their own time spacing. Entering and exiting fire states keeps a nesting
 * count, and the window closes and puts out breath fire effects once that count drops to zero or
 * CloseFireWindow is called directly.
 */
using System.Diagnostics.CodeAnalysis;
using Dragonlands.Patches;
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Target of the animator's clip events: wing flaps, voice sounds, takeoff and touchdown, and
/// the fire-breath window.
/// </summary>
internal class DragonAnimEvents : MonoBehaviour
{
    /// <summary>
    /// Events from clips blended in below this weight are ignored; for example, a flap clip at 0.2
    /// weight during a crossfade stays silent.
    /// </summary>
    private const float MinWingFlapWeight = 0.3f;
    private const float WingFlapSpacing = 0.5f;

    [SerializeField]
    private GameObject wingFlapSfx;
    [SerializeField]
    private Transform wingFlapAnchor;

    private const float MinVoiceWeight = 0.3f;
    private const float VoiceSpacing = 1.5f;

    [SerializeField]
    private Transform mouthAnchor;

    private int _fireStates;
    private DragonRideControl _control;
    private AnimationEffect _animationEffect;
    private float _lastWingFlap = -1f;
    private float _lastVoice = -1f;

    internal bool InFireState { get; private set; }

    private void Awake()
    {
        // Looked up in parent objects. If no control is found, takeoff and touchdown events do
        // nothing, and chance-rolled voices never play.
        _control = GetComponentInParent<DragonRideControl>();
        _animationEffect = GetComponent<AnimationEffect>();
    }

    public void TakeoffDone()
    {
        if (_control != null)
            _control.OnTakeoffDone();
    }

    public void Touchdown()
    {
        if (_control != null)
            _control.OnTouchdown();
    }

    //wing flap sound, skipped on faint clip weights and spaced out in time
    public void WingFlap(AnimationEvent e)
    {
        if (wingFlapSfx == null || e.animatorClipInfo.weight < MinWingFlapWeight
            || Time.time - _lastWingFlap < WingFlapSpacing)
            return;
        _lastWingFlap = Time.time;
        Transform anchor = wingFlapAnchor != null ? wingFlapAnchor : transform;
        Instantiate(wingFlapSfx, anchor.position, anchor.rotation);
    }

    //Voice sounds are skipped on faint clip weights and spaced out in time. A float parameter
    //between 0 and 1 is a chance: only the owner rolls it and plays the networked variant.
    public void Roar(AnimationEvent e) => Voice(DragonCreature.RoarSfx, null, e);
    public void Growl(AnimationEvent e) => Voice(DragonCreature.GrowlSfx, DragonCreature.GrowlSfxNetworked, e);
    public void BiteVoice(AnimationEvent e) => Voice(DragonCreature.BiteVoiceSfx, null, e);

    private void Voice(GameObject local, GameObject networked, AnimationEvent e)
    {
        if (e.animatorClipInfo.weight < MinVoiceWeight || Time.time - _lastVoice < VoiceSpacing)
            return;
        GameObject sfx = local;
        float roll = e.floatParameter;
        // Zero, negative values and values of 1 or more play the local sound with no roll. The
        // sound is skipped when Random.value is above the roll, so a parameter of 0.25 plays about
        // a quarter of the time.
        if (roll > 0f && roll < 1f)
        {
            if (_control == null || !_control.IsOwner || Random.value > roll)
                return;
            sfx = networked;
        }
        // Roar and BiteVoice pass no networked sound, so a chance parameter on either one plays
        // nothing.
        if (sfx == null)
            return;
        _lastVoice = Time.time;
        Transform anchor = mouthAnchor != null ? mouthAnchor : transform;
        Instantiate(sfx, anchor.position, anchor.rotation);
    }

    public void RemoveAttachments()
    {
        DragonBreathFireVfx.ExtinguishFor(transform, false);
    }

    //fire states nest; the fire window closes when the last one exits
    internal void EnterFireState()
    {
        _fireStates++;
        DragonBreathFireVfx.ExtinguishFor(transform, false);
        InFireState = true;
    }

    internal void ExitFireState(bool clear)
    {
        // The guard keeps an unmatched exit from driving the count negative; such an exit still
        // tries to close the window.
        if (_fireStates > 0)
            _fireStates--;
        if (_fireStates == 0)
            CloseFireWindow(clear);
    }

    internal void CloseFireWindow(bool clear)
    {
        // Returning when the window is already closed makes a repeated close a no-op, so effects
        // are put out only once per window.
        if (!InFireState)
            return;
        InFireState = false;
        DragonBreathFireVfx.ExtinguishFor(transform, clear);
        if (_animationEffect != null)
            _animationEffect.RemoveAttachments();
    }
}

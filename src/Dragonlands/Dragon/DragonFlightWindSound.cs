/*
 * Plays a looping wind clip on a child of the given transform, with volume following airspeed.
 * Each Update call eases the volume toward a target. The AudioSource is built the first time sound
 * is needed. The clip is looked up by name only once; if it is not found, the wind stays silent
 * from then on. At zero volume the source is stopped but kept.
 */
using SeldaTra.Assets;
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// A looping wind sound for the local rider in flight, louder with airspeed and faded in and out.
/// </summary>
internal sealed class DragonFlightWindSound
{
    private const string WindClipName = "M2Dragon_wind_sfx";
    private const float QuietSpeed = 4f;
    private const float FullSpeed = 32f;
    private const float FadeTime = 1f;

    private readonly Transform _transform;
    private AudioSource _source;
    private float _volume;
    private bool _clipSearched;

    internal DragonFlightWindSound(Transform transform)
    {
        _transform = transform;
    }

    internal void Update(bool active, float flySpeed, float dt)
    {
        // At speed 4 or below the target is 0, and at 32 or above it is 1. At 18 the target is
        // 14/28 = 0.5, which is reached from silence in 0.5 s, since the volume moves by at most
        // dt per second.
        float target = active ? Mathf.InverseLerp(QuietSpeed, FullSpeed, flySpeed) : 0f;
        _volume = Mathf.MoveTowards(_volume, target, dt / FadeTime);
        if (_volume <= 0f)
        {
            if (_source != null && _source.isPlaying) _source.Stop();
            return;
        }
        if (_source == null)
        {
            // Searched once: without the clip the wind stays silent.
            if (_clipSearched) return;
            _clipSearched = true;
            AudioClip clip = AssetLookup.Find<AudioClip>(WindClipName);
            if (clip == null) return;
            GameObject go = new GameObject("M2Dragon_WindSound");
            go.transform.SetParent(_transform, false);
            _source = go.AddComponent<AudioSource>();
            _source.clip = clip;
            _source.loop = true;
            _source.playOnAwake = false;
        }
        _source.volume = _volume;
        if (!_source.isPlaying) _source.Play();
    }
}

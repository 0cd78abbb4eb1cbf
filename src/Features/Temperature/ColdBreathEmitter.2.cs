/*
 * Gives a locally controlled player visible cold breath: when body warmth or ambient temperature
 * is low, a small particle puff is emitted near the eye transform at randomized intervals. Awake
 * builds a child particle system under the eye (or this object), configures it for manual
 * world-space emission, and borrows a material from a game effect prefab. Update reads the shared
 * survival state each frame, accumulates a timer while cold, and on expiry picks the next interval
 * and calls EmitBreathPuff. That method retries the material lookup, moves the emitter and emits a
 * few particles. OnDestroy removes the material and the child emitter.
 */
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;

namespace VikingClimate.Features.Temperature;

public class ColdBreathEmitter : MonoBehaviour
{
    /// <summary>
    /// Fetched in Awake; if this object has no Player component, the particle system is never built
    /// and every later method returns early.
    /// </summary>
    private Player _player = null!;
    private ParticleSystem _particles = null!;
    private ParticleSystemRenderer _renderer = null!;
    private Transform _emitterTransform = null!;
    private float _breathTimer;
    /// <summary>
    /// Seconds before the first puff once cold; replaced after each puff by an interval based on
    /// the player's activity.
    /// </summary>
    private float _nextBreathInterval = 3.8f;

    private void Awake()
    {
        _player = GetComponent<Player>();
        InitParticleSystem();
    }

    private void InitParticleSystem()
    {
        if (_player == null) return;
        // The eye is preferred so the emitter follows the head; without it the emitter hangs off
        // this object.
        Transform referencePoint = _player.m_eye != null ? _player.m_eye : transform;

        // Create a child GameObject for the breath particles
        var breathGo = new GameObject("VikingClimate_ColdBreath", typeof(ParticleSystem));
        // worldPositionStays is false, so the local offset set next is measured from the reference
        // point rather than kept in world space.
        breathGo.transform.SetParent(referencePoint, false);
        breathGo.transform.localPosition = new Vector3(0f, -0.05f, 0.18f);
        breathGo.transform.localRotation = Quaternion.identity;
        _emitterTransform = breathGo.transform;

        _particles = breathGo.GetComponent<ParticleSystem>();
        if (_particles == null) return;

        // Configure Main Module
        var main = _particles.main;
        main.duration = 1f;
        main.loop = false;
        main.playOnAwake = false;
        // World space lets released particles stay where they were emitted and drift, instead of
        // moving with the head.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.12f);
        main.startColor = new Color(0.92f, 0.96f, 1f, 0.35f); // Frosty white
        // Puffs are at least 1.8 s apart and particles live at most 1.4 s, so only one puff of up
        // to 5 particles is alive at once, well under this cap.
        main.maxParticles = 32;

        // Configure Emission Module
        var emission = _particles.emission;
        emission.enabled = false; // Controlled manually via Emit(count)

        // Configure Shape Module
        var shape = _particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 12f;
        shape.radius = 0.02f;

        // Configure Size Over Lifetime (Expand outwards)
        var sizeOverLifetime = _particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        var sizeCurve = new AnimationCurve();
        sizeCurve.AddKey(0f, 1.0f);
        sizeCurve.AddKey(1f, 2.4f);
        // A multiplier of 1 on the curve grows each particle from its start size to 2.4 times it,
        // for example 0.1 to 0.24.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1.0f, sizeCurve);

        // Configure Color Over Lifetime (Fade in quickly, linger, then dissipate)
        var colorOverLifetime = _particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to 0.35 at 15% of life, drops to 0.2 at 60% and reaches 0 at death;
        // it multiplies the 0.35 start alpha, so the peak is about 0.12.
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(0.95f, 0.98f, 1f), 0f),
                new GradientColorKey(new Color(0.9f, 0.95f, 1f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.35f, 0.15f),
                new GradientAlphaKey(0.2f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

        // Configure Velocity Over Lifetime (Gentle rise)
        var velocityOverLifetime = _particles.velocityOverLifetime;
        velocityOverLifetime.enabled = true;
        velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(0.12f);

        // Get Renderer and setup material
        _renderer = breathGo.GetComponent<ParticleSystemRenderer>();
        // Material sources may not be loaded yet at Awake; EmitBreathPuff calls this again before
        // every puff.
        EnsureMaterial();
    }

    private void EnsureMaterial()
    {
        if (_renderer == null) return;

        // If already has a valid material, return
        if (_renderer.sharedMaterial != null && _renderer.sharedMaterial.shader != null && _renderer.sharedMaterial.shader.name != "Hidden/InternalErrorShader")
        {
            return;
        }

        // When the scene is not loaded, the renderer keeps its current material and the next puff
        // retries.
        if (ZNetScene.instance != null)
        {
            // Source 1: vfx_Freezing child "Breath" or "soft cloud" particle material
            GameObject freezingPrefab = ZNetScene.instance.GetPrefab("vfx_Freezing");
            if (freezingPrefab != null)
            {
                Transform? breathTransform = freezingPrefab.transform.Find("Breath");
                // Tries the "Breath" child, then the "soft cloud" child, then any particle
                // renderer anywhere in the prefab.
                ParticleSystemRenderer? sourceRenderer = breathTransform?.GetComponent<ParticleSystemRenderer>() 
                    ?? freezingPrefab.transform.Find("soft cloud")?.GetComponent<ParticleSystemRenderer>() 
                    ?? freezingPrefab.GetComponentInChildren<ParticleSystemRenderer>();

                if (sourceRenderer != null && sourceRenderer.sharedMaterial != null)
                {
                    // Copying keeps the prefab's shared material untouched.
                    _renderer.material = new Material(sourceRenderer.sharedMaterial);
                    return;
                }
            }

            // Source 2: Generic smoke or frost effect
            GameObject? smokePrefab = ZNetScene.instance.GetPrefab("smoke") ?? ZNetScene.instance.GetPrefab("vfx_Frost") ?? ZNetScene.instance.GetPrefab("vfx_ice_destroyed");
            if (smokePrefab != null)
            {
                ParticleSystemRenderer? sourceRenderer = smokePrefab.GetComponentInChildren<ParticleSystemRenderer>();
                if (sourceRenderer != null && sourceRenderer.sharedMaterial != null)
                {
                    _renderer.material = new Material(sourceRenderer.sharedMaterial);
                    return;
                }
            }
        }
    }

    private void Update()
    {
        if (!ModConfig.ModEnabled.Value || _player == null || _particles == null) return;

        // Local player check
        if (_player != Player.m_localPlayer) return;

        // Skip emission if dead, sleeping or swimming
        if (_player.IsDead() || _player.InBed() || _player.IsSwimming()) return;

        var state = SurvivalManager.CurrentState;
        float bodyWarmth = state.BodyWarmth;
        float ambientTemp = state.AmbientTemperature;

        // Trigger cold breath if Body Warmth is below 8.0 or Ambient Temperature is below 0.0
        if (bodyWarmth >= 8.0f && ambientTemp >= 0.0f)
        {
            // Resetting here makes the first puff after turning cold wait a full interval.
            _breathTimer = 0f; // Reset timer when comfortably warm
            return;
        }

        _breathTimer += Time.deltaTime;
        if (_breathTimer >= _nextBreathInterval)
        {
            _breathTimer = 0f;
            bool isMoving = _player.IsRunning() || _player.InAttack();
            // The interval is chosen at emission time from the current activity: 1.8 to 2.2 s
            // while running or attacking, otherwise 3.6 to 4.4 s.
            _nextBreathInterval = isMoving ? Random.Range(1.8f, 2.2f) : Random.Range(3.6f, 4.4f);

            EmitBreathPuff(bodyWarmth);
        }
    }

    private void EmitBreathPuff(float bodyWarmth)
    {
        if (_particles == null || _player == null) return;

        EnsureMaterial();

        // Position puff slightly in front of eyes/mouth
        Transform referencePoint = _player.m_eye != null ? _player.m_eye : transform;
        if (_emitterTransform != null)
        {
            // Particles are simulated in world space, so the emitter is moved to the current head
            // pose before each puff; the offset matches the local one set at creation.
            _emitterTransform.position = referencePoint.position + (referencePoint.forward * 0.18f) - (referencePoint.up * 0.05f);
            _emitterTransform.rotation = Quaternion.LookRotation(referencePoint.forward);
        }

        // Emit 3 to 5 particles per breath, more when colder
        int count = bodyWarmth < 0f ? Random.Range(4, 6) : Random.Range(3, 5);
        _particles.Emit(count);
    }

    private void OnDestroy()
    {
        // The child emitter is a separate GameObject under the eye, so it is not removed by
        // destroying only this component.
        if (_renderer != null && _renderer.material != null)
        {
            Destroy(_renderer.material);
        }
        if (_particles != null && _particles.gameObject != null)
        {
            Destroy(_particles.gameObject);
        }
    }
}

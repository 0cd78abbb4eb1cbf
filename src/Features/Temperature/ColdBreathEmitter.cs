/*
 * Plays short vapour puffs in front of the local player's eye while body warmth or air temperature
 * is low. Awake builds a non-looping particle system on a new child of the eye with emission
 * switched off, so particles appear only through explicit Emit calls. Update adds up the time
 * spent in the cold. Once the randomised interval has passed, EmitBreathPuff moves the emitter to
 * the current eye pose and bursts a few particles. The vapour material is copied from a loaded
 * prefab when needed, and OnDestroy releases that copy and the child object.
 */
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;

namespace VikingClimate.Features.Temperature;

public class ColdBreathEmitter : MonoBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake; when it is null no emitter is built and Update
    /// returns at once.
    /// </summary>
    private Player? _player;

    private ParticleSystem? _particles;
    private ParticleSystemRenderer? _renderer;
    private Transform? _emitterTransform;

    /// <summary>
    /// Holds only a material copied by EnsureMaterial, so OnDestroy destroys that copy and never
    /// the prefab's own material.
    /// </summary>
    private Material? _allocatedMaterial;

    /// <summary>
    /// Seconds of continuous cold since the last puff; reset to zero whenever conditions turn warm,
    /// so a brief cold spell does not carry over.
    /// </summary>
    private float _breathTimer;
    /// <summary>
    /// Wait before the next puff: the first puff comes after 3.8 s of cold, and later ones use the
    /// randomised range picked in Update.
    /// </summary>
    private float _nextBreathInterval = 3.8f;

    private void Awake()
    {
        _player = GetComponent<Player>();
        InitParticleSystem();
    }

    private void InitParticleSystem()
    {
        if (_player == null)
        {
            return;
        }

        Transform eyeTransform = _player.m_eye != null ? _player.m_eye : transform;
        GameObject emitterObj = new GameObject("VikingClimate_ColdBreath", typeof(ParticleSystem));
        emitterObj.transform.SetParent(eyeTransform, false);
        emitterObj.transform.localPosition = new Vector3(0f, -0.05f, 0.18f);
        emitterObj.transform.localRotation = Quaternion.identity;

        _emitterTransform = emitterObj.transform;
        _particles = emitterObj.GetComponent<ParticleSystem>();
        if (_particles == null)
        {
            return;
        }

        var main = _particles.main;
        main.duration = 1f;
        main.loop = false;
        main.playOnAwake = false;
        // World simulation leaves particles where they were puffed instead of dragging them along
        // with the head.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.10f, 1.40f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.40f, 0.60f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.12f);
        // The colour-over-lifetime gradient below multiplies this start colour, so peak alpha is
        // about 0.35 × 0.35 ≈ 0.12.
        main.startColor = new Color(0.92f, 0.96f, 1f, 0.35f);
        main.maxParticles = 32;

        var emission = _particles.emission;
        // With emission off the system spawns nothing on its own; EmitBreathPuff supplies every
        // particle.
        emission.enabled = false;

        var shape = _particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 12f;
        shape.radius = 0.02f;

        var sizeOverLifetime = _particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        AnimationCurve sizeCurve = new AnimationCurve();
        sizeCurve.AddKey(0f, 1f);
        sizeCurve.AddKey(1f, 2.4f);
        // Particles grow from their start size to 2.4 times it, so a 0.10 puff ends at 0.24.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var colorOverLifetime = _particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        // Alpha fades in to 0.35 by 15% of life, thins to 0.2 at 60% and reaches 0 at death, so
        // puffs neither pop in nor vanish abruptly.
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

        var velocityOverLifetime = _particles.velocityOverLifetime;
        velocityOverLifetime.enabled = true;
        velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(0.12f);

        _renderer = emitterObj.GetComponent<ParticleSystemRenderer>();
        // May leave the renderer without a material if the scene's prefabs are not loaded yet;
        // EmitBreathPuff calls this again before each puff.
        EnsureMaterial();
    }

    private void EnsureMaterial()
    {
        if (_renderer == null)
        {
            return;
        }

        // A material with a working shader is kept. Unity's error shader means the material is
        // effectively broken, so it is replaced.
        if (_renderer.sharedMaterial != null && _renderer.sharedMaterial.shader != null && _renderer.sharedMaterial.shader.name != "Hidden/InternalErrorShader")
        {
            return;
        }

        // When the prefab registry is absent nothing is assigned, and the next call tries again.
        if (ZNetScene.instance != null)
        {
            GameObject? vfxFreezing = ZNetScene.instance.GetPrefab("vfx_Freezing");
            if (vfxFreezing != null)
            {
                // Prefers the child named Breath, then one named soft cloud, then any particle
                // renderer in the prefab.
                ParticleSystemRenderer? breathRenderer = vfxFreezing.transform.Find("Breath")?.GetComponent<ParticleSystemRenderer>();
                if (breathRenderer == null)
                {
                    breathRenderer = vfxFreezing.transform.Find("soft cloud")?.GetComponent<ParticleSystemRenderer>() 
                                     ?? vfxFreezing.GetComponentInChildren<ParticleSystemRenderer>();
                }

                if (breathRenderer != null && breathRenderer.sharedMaterial != null)
                {
                    // Copies the prefab's material so the copy can be destroyed later without
                    // touching the shared asset.
                    _allocatedMaterial = new Material(breathRenderer.sharedMaterial);
                    _renderer.sharedMaterial = _allocatedMaterial;
                    return;
                }
            }

            // The first prefab found in this order is the only one examined; if it has no renderer
            // material, the method ends without assigning one.
            GameObject? fallback = ZNetScene.instance.GetPrefab("smoke") 
                                   ?? ZNetScene.instance.GetPrefab("vfx_Frost")
                                   ?? ZNetScene.instance.GetPrefab("vfx_ice_destroyed");

            if (fallback != null)
            {
                ParticleSystemRenderer? fallbackRenderer = fallback.GetComponentInChildren<ParticleSystemRenderer>();
                if (fallbackRenderer != null && fallbackRenderer.sharedMaterial != null)
                {
                    _allocatedMaterial = new Material(fallbackRenderer.sharedMaterial);
                    _renderer.sharedMaterial = _allocatedMaterial;
                    return;
                }
            }
        }
    }

    private void Update()
    {
        if (!ModConfig.ModEnabled.Value || _player == null || _particles == null)
        {
            return;
        }

        // Only the local player emits; other Player instances keep the component but never puff.
        if (_player != Player.m_localPlayer)
        {
            return;
        }

        if (_player.IsDead() || _player.InBed() || _player.IsSwimming())
        {
            return;
        }

        float warmth = SurvivalManager.CurrentState.BodyWarmth;
        float ambientTemp = SurvivalManager.CurrentState.AmbientTemperature;

        // Either condition is enough: warmth 10 at ambient −2 still breathes, and so does warmth 5
        // at ambient 15.
        bool shouldBreathe = warmth < 8f || ambientTemp < 0f;
        if (!shouldBreathe)
        {
            _breathTimer = 0f;
            return;
        }

        _breathTimer += Time.deltaTime;
        if (_breathTimer >= _nextBreathInterval)
        {
            // Any overshoot past the interval is dropped rather than carried into the next wait.
            _breathTimer = 0f;

            bool isActive = _player.IsRunning() || _player.InAttack();
            // Running or attacking gives a puff roughly every 2 s, otherwise roughly every 4 s;
            // float Random.Range can return either end.
            _nextBreathInterval = isActive ? UnityEngine.Random.Range(1.8f, 2.2f) : UnityEngine.Random.Range(3.6f, 4.4f);

            EmitBreathPuff(warmth);
        }
    }

    private void EmitBreathPuff(float bodyWarmth)
    {
        if (_particles == null || _player == null)
        {
            return;
        }

        EnsureMaterial();

        Transform eyeTransform = _player.m_eye != null ? _player.m_eye : transform;
        if (_emitterTransform != null)
        {
            // Moves the emitter to the same eye-relative offset used at creation, because
            // particles are simulated in world space.
            _emitterTransform.position = eyeTransform.position + (eyeTransform.forward * 0.18f) - (eyeTransform.up * 0.05f);
            _emitterTransform.rotation = Quaternion.LookRotation(eyeTransform.forward);
        }

        // Integer Random.Range excludes its upper bound, so warmth below 0 gives 4 or 5 particles
        // and any other warmth gives 3 or 4.
        int baseParticles = bodyWarmth < 0f ? UnityEngine.Random.Range(4, 6) : UnityEngine.Random.Range(3, 5);
        _particles.Emit(baseParticles);
    }

    private void OnDestroy()
    {
        if (_allocatedMaterial != null)
        {
            UnityEngine.Object.Destroy(_allocatedMaterial);
            _allocatedMaterial = null;
        }

        // The emitter is a separate child created in InitParticleSystem, so it is destroyed
        // explicitly; otherwise it would remain if only this component were removed.
        if (_particles != null && _particles.gameObject != null)
        {
            UnityEngine.Object.Destroy(_particles.gameObject);
        }
    }
}

/*
 * Simulates and draws camera-following rain, snow or ash for the active scene and retunes its
 * lighting, fog and materials, recording original values so they can be written back later. The
 * constructor turns the lower-cased scene name into flags that choose lighting presets and records
 * lights, ambient settings and the shader fog globals. For non-clear weather it also builds
 * textures, materials, one dynamic particle mesh, fog quads, splash slots and audio. Update must
 * then run every frame with the frame time: it probes surfaces under rain drops in capped batches,
 * moves particles, rewrites the mesh, animates splashes and fog, and plays lightning flashes.
 * Destroy frees everything it created and restores the recorded values, after which Update does
 * nothing.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Color = UnityEngine.Color;
using Scene = UnityEngine.SceneManagement.Scene;
using HideFlags = UnityEngine.HideFlags;
using FogMode = UnityEngine.FogMode;

namespace WeatherGB;

/// <summary>
/// Weather kind and time of day are readonly, so each instance keeps one combination for its whole
/// life; all scene objects it creates are owned here and released in Destroy.
/// </summary>
public class WeatherController
{
    private readonly WeatherType _type;
    private readonly TimeOfDay   _timeOfDay;

    /// <summary>
    /// Scene flags are set once in the constructor by case-insensitive substring tests on the
    /// active scene name, so any name containing the word counts, wherever it appears.
    /// </summary>
    private readonly bool _isGirders;
    private readonly bool _isLighthouse;
    private readonly bool _isCrane;
    private readonly bool _isTrawler;
    private readonly bool _isIndoor;
    private readonly bool _isSubway;
    /// <summary>
    /// Lower-cased copy of the scene name; the lighting and tweak methods run further substring
    /// tests on it, so their test strings must also be lower case.
    /// </summary>
    private readonly string _sceneName;

    /// <summary>
    /// Textures and colours are always written under both IDs of a pair, so whichever property the
    /// shader picked by FindSafeShader declares receives the value.
    /// </summary>
    private static readonly int _colorPropID             = Shader.PropertyToID("_Color");
    private static readonly int _altColorPropID          = Shader.PropertyToID("_BaseColor");
    private static readonly int _mainTexPropID           = Shader.PropertyToID("_MainTex");
    private static readonly int _altMainTexPropID        = Shader.PropertyToID("_BaseMap");

    /// <summary>
    /// Shader-wide global properties for the game's own sky and ground fog; CacheGameFogGlobals
    /// snapshots them, SetGameFog writes new values and RestoreGameFogGlobals writes the snapshot
    /// back.
    /// </summary>
    private static readonly int idSkyColorProp = Shader.PropertyToID("_SkyColor");
    private static readonly int idFogColorProp = Shader.PropertyToID("_FogColor");
    private static readonly int idFogLightScatterIntensityProp = Shader.PropertyToID("_FogLightScatterIntensity");
    private static readonly int idSkyFogElevationProp = Shader.PropertyToID("_SkyFogElevation");
    private static readonly int idSkyFogMaxDepthProp = Shader.PropertyToID("_SkyFogMaxDepth");
    private static readonly int idGroundFogElevationProp = Shader.PropertyToID("_GroundFogElevation");
    private static readonly int idGroundFogMaxDepthProp = Shader.PropertyToID("_GroundFogMaxDepth");


    /// <summary>
    /// Starting shader name; InitializeDiskCache replaces it with a cached name from disk, and
    /// FindSafeShader replaces it with the first fallback that resolves.
    /// </summary>
    private string _cachedShaderName = "Sprites/Default";

    /// <summary>
    /// One entry per particle; entry i owns the mesh vertices from i * _vertsPerParticle onward, so
    /// the simulation array and the vertex arrays must keep the same particle count.
    /// </summary>
    private ParticleSimData[] _simData;
    private FogData[]         _fogBillows;

    private GameObject _particleMeshGo;
    private MeshFilter _meshFilter;
    private MeshRenderer _meshRenderer;
    private Mesh       _particleMesh;
    /// <summary>
    /// Vertex, UV, colour and index arrays are sized once in InitializeDynamicMesh and reused every
    /// frame; UVs and indices never change after that, vertices change every frame and colours only
    /// for rain.
    /// </summary>
    private Vector3[]  _vertices;
    private Vector2[]  _uvs;
    private Color[]    _colors;
    private int[]      _triangles;

    private string   _cacheFilePath;
    /// <summary>
    /// 4 for rain, one streak quad per drop; 8 for snow and ash, two crossed quads per flake.
    /// </summary>
    private int      _vertsPerParticle;

    /// <summary>
    /// Fixed ring of splash quads; _nextSplashIndex wraps modulo MAX_SPLASHES, so with all 32 busy
    /// the oldest splash is restarted in place.
    /// </summary>
    private SplashInstance[] _splashCircularBuffer;
    private int              _nextSplashIndex;
    private const int        MAX_SPLASHES = 32;

    private struct FogData
    {
        public Transform Transform;
        public float     Speed;
        public float     Phase;
    }

    /// <summary>
    /// Per-particle state. Position is in world space; Speed scales every motion and the streak
    /// length; CollisionY is the height at which a rain drop checks for a surface; a positive
    /// DeathTimer means the drop is fading at DeathPosition instead of falling.
    /// </summary>
    private struct ParticleSimData
    {
        public Vector3 Position;
        public float   Speed;
        public float   SinOffset;
        public float   Size;
        public float   SwayPhaseX;
        public float   SwayPhaseZ;
        public float   SwayFreqX;
        public float   SwayFreqZ;
        public float   RollRotation;
        public bool    HasCollisionPoint;
        public Vector3 CollisionPoint;
        public Vector3 CollisionNormal;
        public float   CollisionY;
        public float   DeathTimer;
        public Vector3 DeathPosition;
    }

    /// <summary>
    /// Pooled splash quad; the GameObject is created on first use and then only toggled active,
    /// with Life counting down from MaxLife to drive the pop animation.
    /// </summary>
    private struct SplashInstance
    {
        public GameObject   GameObject;
        public Transform    Transform;
        public MeshRenderer Renderer;
        public Vector3      BasePosition;
        public Vector3      StartScale;
        public float        Life;
        public float        MaxLife;
        public bool         IsActive;
    }

    private Camera    _mainCamera;
    private Transform _mainCameraTransform;

    private Texture2D _softCircleTex;
    private Texture2D _rainStreakTex;
    private Texture2D _snowflakeTex;

    private Material _particleMaterial;
    private Material _splashMaterial;
    private Material _fogMaterial;
    private MaterialPropertyBlock _splashPropertyBlock;

    /// <summary>
    /// Ambient and fog settings captured once by FindDirectionalLights before any preset changes them;
    /// Destroy writes them back.
    /// </summary>
    private Color           _originalAmbientColor;
    private AmbientMode     _originalAmbientMode;
    private bool            _originalFog;
    private FogMode         _originalFogMode;
    private Color           _originalFogColor;
    private float           _originalFogDensity;
    private bool            _lightsCached;
    private readonly List<Light> _directionalLights = new List<Light>();
    /// <summary>
    /// Per-light intensity, colour and shadow strength as first seen, keyed by Light so Destroy
    /// can restore each light individually.
    /// </summary>
    private readonly Dictionary<Light, float> _originalIntensities = new Dictionary<Light, float>();
    private readonly Dictionary<Light, Color> _originalColors = new Dictionary<Light, Color>();
    private readonly Dictionary<Light, float> _originalShadowStrength = new Dictionary<Light, float>();

    /// <summary>
    /// Snapshot of the shader fog globals taken in the constructor before any SetGameFog call.
    /// </summary>
    private Color _origGameSkyColor;
    private Color _origGameFogColor;
    private float _origGameScatter;
    private float _origGameSkyFogElevation;
    private float _origGameSkyFogMaxDepth;
    private float _origGameGroundFogElevation;
    private float _origGameGroundFogMaxDepth;

    /// <summary>
    /// Shared by the interior and outdoor tweaks: a material whose Add fails was already changed
    /// and is skipped, so no material is tweaked twice, even when many renderers share it.
    /// </summary>
    private readonly HashSet<Material> _modifiedMaterials = new HashSet<Material>();
    /// <summary>
    /// Each dictionary keeps the value a material had the first time it was changed; Destroy writes
    /// these back and clears them.
    /// </summary>
    private readonly Dictionary<Material, Material> _originalWaterMaterials = new Dictionary<Material, Material>();
    private readonly Dictionary<Material, float> _originalBumpScales = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalNormalScales = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalDetailNormalScales = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalGlossiness = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalSmoothness = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalGlossMapScale = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalMetallic = new Dictionary<Material, float>();
    private readonly Dictionary<Material, float> _originalRoughness = new Dictionary<Material, float>();

    private float _originalLightIntensity     = 1.1f;
    private float _originalAmbientIntensity   = 1f;
    private float _originalReflectionIntensity = 1f;
    /// <summary>
    /// Each directional light's intensity and the ambient colour just before a lightning flash;
    /// the flash adds to these and finally restores them.
    /// </summary>
    private readonly List<float> _preFlashIntensities = new List<float>();
    private Color _preFlashAmbient            = Color.white;

    /// <summary>
    /// Thunder clips loaded from disk; the active flag, start time and next time drive the flash
    /// schedule in Update.
    /// </summary>
    private readonly List<AudioClip> _thunderClips = new List<AudioClip>();
    private bool        _thunderActive;
    private float       _thunderStartTime;
    private float       _nextThunderTime;
    private GameObject  _audioHost;
    private readonly List<GameObject> _headlights = new List<GameObject>();
    private AudioSource _weatherAudioSource;
    private AudioSource _thunderAudioSource;
    private AudioClip   _weatherClip;

    /// <summary>
    /// RAIN_DEATH_DURATION is in seconds and is used both for a drop's fade-out and for a splash's
    /// lifetime; FLASH_DURATION is the length in seconds of ThunderCurve.
    /// </summary>
    private const float RAIN_DEATH_DURATION  = 0.32f;
    private const float RAIN_DEATH_LIFT      = 0.22f;
    private const float FLASH_DURATION       = 1.20f;
    /// <summary>
    /// Fraction of the way from a material's original value toward the interior target used by
    /// ApplyInteriorMaterialTweaks.
    /// </summary>
    private const float MATERIAL_BLEND       = 0.30f;

    /// <summary>
    /// Fall speed in units per second before the per-particle Speed factor of 0.91 to 1.13.
    /// </summary>
    private readonly float  _rainSpeed        = 39f;
    private readonly float  _rainThickness     = 0.055f;
    private readonly float  _rainLongness      = 0.45f;
    /// <summary>
    /// 1900 particles give 7600 vertices for rain and 15200 for snow or ash, under the 65536
    /// vertices addressable by Unity's default 16-bit mesh index format; above 8192 particles the
    /// eight-vertex layout would pass that limit.
    /// </summary>
    private readonly int    _particleCount     = 1900;

    /// <summary>
    /// Rain particles waiting for their first surface probe; at most MAX_RAYCASTS_PER_FRAME are
    /// served per Update. The hit buffer holds 8, so further hits along one ray are dropped.
    /// </summary>
    private readonly Queue<int> _raycastQueue = new Queue<int>();
    private const int MAX_RAYCASTS_PER_FRAME = 64;
    private readonly RaycastHit[] _raycastBuffer = new RaycastHit[8];

    /// <summary>
    /// Particle volume relative to a centre 15 units in front of the camera: x and z within plus or
    /// minus 55, y from 85 below to 45 above.
    /// </summary>
    private const float BOX_W      = 55f;
    private const float BOX_H_DOWN = -85f;
    private const float BOX_H_UP   =  45f;

    public WeatherController(WeatherType type, TimeOfDay tod)
    {
        _type      = type;
        _timeOfDay = tod;
        // The first lightning strike is scheduled 12 to 25 seconds after construction.
        _nextThunderTime = Time.time + UnityEngine.Random.Range(12f, 25f);

        // Camera.main may be null at this point; Update looks it up again while it is missing.
        _mainCamera = Camera.main;
        _mainCameraTransform = _mainCamera != null ? _mainCamera.transform : null;

        string sceneNameRaw = SceneManager.GetActiveScene().name;
        string sceneLower = sceneNameRaw.ToLower();
        _sceneName = sceneLower;
        _isGirders = sceneLower.Contains("girders");
        _isLighthouse = sceneLower.Contains("lighthouse");
        _isCrane   = sceneLower.Contains("crane");
        _isTrawler = sceneLower.Contains("trawler");
        _isSubway  = sceneLower.Contains("subway");
        // Subway also counts as indoor, so it receives the indoor presets wherever _isSubway is
        // not checked first.
        _isIndoor  = sceneLower.Contains("incinerator") ||
                     sceneLower.Contains("chute")        ||
                     sceneLower.Contains("grind")        ||
                     sceneLower.Contains("meat")         ||
                     sceneLower.Contains("vent")         ||
                     sceneLower.Contains("fan")          ||
                     sceneLower.Contains("ring")         ||
                     _isSubway                           ||
                     sceneLower.Contains("aquarium");

        _vertsPerParticle = _type == WeatherType.Rain ? 4 : 8;

        // Originals must be captured before any preset below changes lights, ambient settings or
        // fog globals, or Destroy would restore modified values.
        FindDirectionalLights();
        CacheGameFogGlobals();

        // Clear weather only retunes the scene: no particles, mesh, audio or splashes are built,
        // and Update returns immediately for this type.
        if (_type == WeatherType.Clear)
        {
            if (_isSubway)
            {
                RemoveSubwayReflectionProbes();
                // The subway path raises normal maps to 1.2, skips the gloss changes, and applies
                // neither the atmosphere nor a lighting preset.
                ApplyInteriorMaterialTweaks(1.2f, applySurfaceTweaks: false);
            }
            else
            {
                ApplyAtmosphericSettings();
                if (_isIndoor)
                {
                    // Indoor scenes get the indoor preset at full brightness and normal maps
                    // raised to 1.6 with the interior gloss blend.
                    ApplyIndoorLighting(1f);
                    ApplyInteriorMaterialTweaks(1.6f);
                }
                else
                {
                    ApplyTimeOfDayLighting();
                }
            }
            return;
        }

        // Order matters: the disk cache supplies the shader name used by SetupSharedMaterials, the
        // soft circle texture must exist before the splash and fog materials use it, and the
        // particle material must exist before InitializeDynamicMesh assigns it.
        InitializeDiskCache();
        _softCircleTex = CreateSoftCircleTexture();
        _splashPropertyBlock = new MaterialPropertyBlock();
        SetupSharedMaterials();
        ApplyOutdoorSceneTweaks();
        ApplyAtmosphericSettings();
        SetupAudio();
        InitializeDynamicMesh();

        _simData = new ParticleSimData[_particleCount];
        // Without a camera the first particles are spread around the world origin; later respawns
        // use the camera box once Update finds a camera.
        Vector3 initialBoxCenter = _mainCamera != null ? _mainCameraTransform.position + _mainCameraTransform.forward * 15f : Vector3.zero;

        for (int i = 0; i < _particleCount; i++)
        {
            _simData[i] = new ParticleSimData
            {
                Speed           = UnityEngine.Random.Range(0.91f, 1.13f),
                SinOffset       = UnityEngine.Random.Range(0f, 100f),
                Size            = _type == WeatherType.Snow ? UnityEngine.Random.Range(0.16f, 0.32f) :
                                  _type == WeatherType.Rain ? UnityEngine.Random.Range(0.85f, 1.25f) : UnityEngine.Random.Range(0.08f, 0.18f),
                SwayPhaseX      = UnityEngine.Random.Range(0f, 100f),
                SwayPhaseZ      = UnityEngine.Random.Range(0f, 100f),
                SwayFreqX       = UnityEngine.Random.Range(0.8f, 1.5f),
                SwayFreqZ       = UnityEngine.Random.Range(0.8f, 1.5f),
                RollRotation    = UnityEngine.Random.Range(0f, 360f),
                DeathTimer      = 0f
            };
            // Startup places each particle at a random height over the whole box so the sky is
            // already filled on the first frame; later respawns start near the top.
            ResetParticleSimulation(ref _simData[i], initialBoxCenter, isStartup: true);
            // Only rain uses surface probes, so only rain particles are queued.
            if (_type == WeatherType.Rain) _raycastQueue.Enqueue(i);
        }

        _splashCircularBuffer = new SplashInstance[MAX_SPLASHES];
        for (int i = 0; i < MAX_SPLASHES; i++)
        {
            _splashCircularBuffer[i] = new SplashInstance();
        }

        // Snow gets 14 fog quads, rain and ash 9.
        int billowCount = _type == WeatherType.Snow ? 14 : 9;
        _fogBillows = new FogData[billowCount];
        for (int i = 0; i < billowCount; i++)
        {
            // CreateFogBillow relies on _fogMaterial, so SetupSharedMaterials must have run.
            GameObject billow = CreateFogBillow();
            if (billow != null)
            {
                _fogBillows[i] = new FogData
                {
                    Transform = billow.transform,
                    Speed     = UnityEngine.Random.Range(0.30f, 0.60f),
                    Phase     = UnityEngine.Random.Range(0f, 10f)
                };
            }
        }

        // Lighting is applied last, after ApplyOutdoorSceneTweaks and ApplyAtmosphericSettings, so
        // the preset's ambient and fog values are the ones left in force.
        SpawnHeadlights();
        ApplyTimeOfDayLighting();
    }

    /// <summary>
    /// Reads the shader name remembered by an earlier run from UserData/WeatherGB/Cache.dat beside
    /// the game's data folder, creating the folder if needed; any I/O failure is swallowed and
    /// leaves the default name.
    /// </summary>
    private void InitializeDiskCache()
    {
        try
        {
            string dir = Path.Combine(Application.dataPath, "..", "UserData", "WeatherGB");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            _cacheFilePath = Path.Combine(dir, "Cache.dat");

            if (File.Exists(_cacheFilePath))
            {
                string[] lines = File.ReadAllLines(_cacheFilePath);
                foreach (string line in lines)
                {
                    if (line.StartsWith("Shader:"))
                    {
                        // Seven characters is the length of "Shader:"; when several such lines
                        // exist, the last one wins.
                        _cachedShaderName = line.Substring(7).Trim();
                    }
                }
            }
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Overwrites the cache file with the shader name and a UTC timestamp; it does nothing if
    /// InitializeDiskCache never set the path.
    /// </summary>
    private void SaveShaderToDiskCache(string shaderName)
    {
        try
        {
            if (string.IsNullOrEmpty(_cacheFilePath)) return;
            File.WriteAllText(_cacheFilePath, $"Shader:{shaderName}\nSavedAt:{System.DateTime.UtcNow}");
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Tries the cached name first, then each fallback in order; the first fallback that resolves
    /// becomes the cached name and is saved, so later runs try it first. With no match the last
    /// lookup's result is returned as is.
    /// </summary>
    private Shader FindSafeShader()
    {
        Shader s = Shader.Find(_cachedShaderName);
        if (s != null) return s;

        string[] fallbacks = new[]
        {
            "Sprites/Default",
            "UI/Default",
            "Legacy Shaders/Particles/Alpha Blended",
            "Unlit/Transparent"
        };
        foreach (var name in fallbacks)
        {
            Shader fs = Shader.Find(name);
            if (fs != null && fs.name != "")
            {
                _cachedShaderName = fs.name;
                SaveShaderToDiskCache(fs.name);
                return fs;
            }
        }
        return Shader.Find("Internal-Colored");
    }

    /// <summary>
    /// Builds the three shared materials on one shader: particles get the rain streak or snowflake
    /// texture (ash also uses the snowflake), splashes and fog get the soft circle.
    /// </summary>
    private void SetupSharedMaterials()
    {
        Shader shader = FindSafeShader();

        Texture2D mainTrailTex;
        if (_type == WeatherType.Rain)
        {
            _rainStreakTex = CreateRainStreakTexture();
            mainTrailTex = _rainStreakTex;
        }
        else
        {
            _snowflakeTex = CreateSnowflakeTexture();
            mainTrailTex = _snowflakeTex;
        }

        // HideAndDontSave objects are not saved with the scene and are not unloaded with it, which
        // is why Destroy must destroy every texture, material, mesh and clip created here.
        _particleMaterial = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        _particleMaterial.SetTexture(_mainTexPropID, mainTrailTex);
        _particleMaterial.SetTexture(_altMainTexPropID, mainTrailTex);

        _splashMaterial = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        _splashMaterial.SetTexture(_mainTexPropID, _softCircleTex);
        _splashMaterial.SetTexture(_altMainTexPropID, _softCircleTex);

        _fogMaterial = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // First match wins: snow always gets its pale fog, even at night; otherwise night gets the
        // dark tint, then rain its blue, and ash the brown.
        Color fogColor = _type == WeatherType.Snow            ? new Color(0.9f, 0.82f, 0.85f, 0.12f) :
                         _timeOfDay == TimeOfDay.Night        ? new Color(0.02f, 0.03f, 0.08f, 0.18f) :
                         _type == WeatherType.Rain             ? new Color(0.08f, 0.12f, 0.22f, 0.12f)
                                                               : new Color(0.12f, 0.08f, 0.06f, 0.12f);
        
        _fogMaterial.SetTexture(_mainTexPropID, _softCircleTex);
        _fogMaterial.SetTexture(_altMainTexPropID, _softCircleTex);
        _fogMaterial.SetColor(_colorPropID, fogColor);
        _fogMaterial.SetColor(_altColorPropID, fogColor);
    }

    /// <summary>
    /// Makes a 32 by 32 white disc whose alpha falls from 1 at the centre to 0 at radius 16; for
    /// example a pixel 8 away gives (1 - 0.5)^1.8, about 0.29.
    /// </summary>
    private Texture2D CreateSoftCircleTexture()
    {
        int size = 32;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        float center = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                float edge = Mathf.Clamp01(1f - dist / center);
                edge = Mathf.Pow(edge, 1.8f);
                t.SetPixel(x, y, new Color(1f, 1f, 1f, edge));
            }
        t.Apply();
        return t;
    }

    /// <summary>
    /// Draws a 16 by 128 white streak: a quarter-ellipse rounded cap over the top 18 percent of
    /// rows, full width in the middle, a tapering tail below 45 percent, and alpha fading toward
    /// the tail.
    /// </summary>
    private Texture2D CreateRainStreakTexture()
    {
        int width = 16;
        int height = 128;
        var t = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode  = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        for (int y = 0; y < height; y++)
        {
            // v runs from 0 on the first row to 1 on the last, so the rounded, fully opaque end is
            // at v = 1.
            float v = y / (height - 1f);
            float shape;
            if (v > 0.82f)
            {
                // Rounded cap: at v = 0.9, t2 = 0.08 / 0.18, about 0.44, so shape = sqrt(1 -
                // 0.197), about 0.90, and the half-width limit is about 0.40.
                float t2 = (v - 0.82f) / 0.18f;
                shape = Mathf.Sqrt(Mathf.Max(0f, 1f - t2 * t2));
            }
            else if (v < 0.45f)
            {
                // Tail taper: the exponent below 1 widens the tail quickly near the tip, and shape
                // reaches 1 exactly where the full-width band begins at v = 0.45.
                shape = Mathf.Pow(v / 0.45f, 0.55f);
            }
            else
            {
                shape = 1f;
            }

            // Brightness fades along the streak, from 0 on the first row to 1 on the last.
            float fade = Mathf.Pow(v, 0.5f);
            float maxWidthFactor = shape * 0.45f;

            for (int x = 0; x < width; x++)
            {
                // Horizontal distance from the column centre, 0 to 0.5; inside the half-width the
                // alpha follows a circular cross-section, so each row is brightest in its centre.
                float offset = Mathf.Abs(x / (width - 1f) - 0.5f);
                float alpha = 0f;
                if (offset < maxWidthFactor && maxWidthFactor > 0.0001f)
                {
                    float u = offset / maxWidthFactor;
                    alpha = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)) * fade;
                }
                t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            }
        }
        t.Apply();
        return t;
    }

    /// <summary>
    /// Makes a 32 by 32 radial flake whose alpha drops to 0 at the edge circle; corners beyond
    /// radius 1 get 0.
    /// </summary>
    private Texture2D CreateSnowflakeTexture()
    {
        int width = 32;
        int height = 32;
        var t = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode  = TextureWrapMode.Clamp
        };

        float cx = (width - 1) / 2.0f;
        float cy = (height - 1) / 2.0f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x - cx) / cx;
                float dy = (y - cy) / cy;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                float alpha = Mathf.Clamp01(1f - dist);
                alpha = Mathf.Pow(alpha, 1.4f);
                // SmoothStep over the lowest alpha values pushes the faint outer ring further
                // toward zero: at distance 0.9 the alpha 0.04 becomes about 0.007, while values
                // above 0.15 are unchanged.
                alpha *= Mathf.SmoothStep(0f, 0.15f, alpha);

                t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        t.Apply();
        return t;
    }

    /// <summary>
    /// Creates one hidden GameObject carrying one mesh for all particles, so every particle draws
    /// through a single renderer with shadows off; Update rewrites its vertices each frame.
    /// </summary>
    private void InitializeDynamicMesh()
    {
        _particleMeshGo = new GameObject("WeatherMeshSystem") { hideFlags = HideFlags.HideAndDontSave };
        _meshFilter     = _particleMeshGo.AddComponent<MeshFilter>();
        _meshRenderer   = _particleMeshGo.AddComponent<MeshRenderer>();

        _meshRenderer.sharedMaterial     = _particleMaterial;
        _meshRenderer.shadowCastingMode  = ShadowCastingMode.Off;
        _meshRenderer.receiveShadows     = false;

        _particleMesh = new Mesh
        {
            name      = "DynamicWeatherMesh",
            hideFlags = HideFlags.HideAndDontSave
        };

        // Marks the mesh as updated often, since Update sets its vertices every frame.
        _particleMesh.MarkDynamic();

        int vertCount = _particleCount * _vertsPerParticle;
        // Six indices per quad: rain has 1900 quads, 11400 indices; snow and ash have 3800 quads,
        // 22800 indices.
        int triCount  = (_particleCount * _vertsPerParticle / 4) * 6;

        _vertices  = new Vector3[vertCount];
        _uvs       = new Vector2[vertCount];
        _colors    = new Color[vertCount];
        _triangles = new int[triCount];

        // Vertex colours are set once here; for snow and ash they never change again, while rain
        // rewrites alpha during its fade-out.
        Color initialColor = _type == WeatherType.Snow ? new Color(1f, 1f, 1f, 0.92f) :
                             _type == WeatherType.Rain ? new Color(1f, 1f, 1f, 0.95f) :
                                                         new Color(0.95f, 0.48f, 0.12f, 0.65f);

        // Every quad shares the same corner layout: vertices 0 and 1 are the v = 0 edge, vertices
        // 2 and 3 the v = 1 edge, which Update relies on when placing corners.
        int totalQuads = _particleCount * (_vertsPerParticle / 4);
        for (int q = 0; q < totalQuads; q++)
        {
            int vBase = q * 4;
            int tBase = q * 6;

            _uvs[vBase]     = new Vector2(0f, 0f);
            _uvs[vBase + 1] = new Vector2(1f, 0f);
            _uvs[vBase + 2] = new Vector2(0f, 1f);
            _uvs[vBase + 3] = new Vector2(1f, 1f);

            _colors[vBase]     = initialColor;
            _colors[vBase + 1] = initialColor;
            _colors[vBase + 2] = initialColor;
            _colors[vBase + 3] = initialColor;

            // Two triangles per quad, (0,2,1) and (2,3,1); Update must keep the same corner order
            // or the winding, and with it the visible face, flips.
            _triangles[tBase]     = vBase;
            _triangles[tBase + 1] = vBase + 2;
            _triangles[tBase + 2] = vBase + 1;
            _triangles[tBase + 3] = vBase + 2;
            _triangles[tBase + 4] = vBase + 3;
            _triangles[tBase + 5] = vBase + 1;
        }

        _particleMesh.SetVertices(_vertices);
        _particleMesh.SetUVs(0, _uvs);
        _particleMesh.SetColors(_colors);
        _particleMesh.SetTriangles(_triangles, 0);
        // The bounds are fixed and huge because the vertices move every frame without the bounds
        // being recalculated; a tight box would let the camera cull the whole mesh.
        _particleMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 60000f);

        _meshFilter.sharedMesh = _particleMesh;
    }

    /// <summary>
    /// Must run before any SetGameFog call so the snapshot holds the scene's own fog values.
    /// </summary>
    private void CacheGameFogGlobals()
    {
        _origGameSkyColor = Shader.GetGlobalColor(idSkyColorProp);
        _origGameFogColor = Shader.GetGlobalColor(idFogColorProp);
        _origGameScatter = Shader.GetGlobalFloat(idFogLightScatterIntensityProp);
        _origGameSkyFogElevation = Shader.GetGlobalFloat(idSkyFogElevationProp);
        _origGameSkyFogMaxDepth = Shader.GetGlobalFloat(idSkyFogMaxDepthProp);
        _origGameGroundFogElevation = Shader.GetGlobalFloat(idGroundFogElevationProp);
        _origGameGroundFogMaxDepth = Shader.GetGlobalFloat(idGroundFogMaxDepthProp);
    }

    /// <summary>
    /// Writes all seven fog globals; scatter is clamped to 0..1 and both max depths and the sky
    /// elevation to at least 0.001, while ground elevation may be any value, including negative.
    /// </summary>
    private static void SetGameFog(Color skyColor, Color fogColor, float scatter, float skyFogElevation, float skyFogMaxDepth, float groundFogElevation, float groundFogMaxDepth)
    {
        Shader.SetGlobalColor(idSkyColorProp, skyColor);
        Shader.SetGlobalColor(idFogColorProp, fogColor);
        Shader.SetGlobalFloat(idFogLightScatterIntensityProp, Mathf.Clamp01(scatter));
        Shader.SetGlobalFloat(idSkyFogElevationProp, Mathf.Max(0.001f, skyFogElevation));
        Shader.SetGlobalFloat(idSkyFogMaxDepthProp, Mathf.Max(0.001f, skyFogMaxDepth));
        Shader.SetGlobalFloat(idGroundFogElevationProp, groundFogElevation);
        Shader.SetGlobalFloat(idGroundFogMaxDepthProp, Mathf.Max(0.001f, groundFogMaxDepth));
    }

    /// <summary>
    /// Writes the snapshot back exactly as read, without the clamps of SetGameFog.
    /// </summary>
    private void RestoreGameFogGlobals()
    {
        Shader.SetGlobalColor(idSkyColorProp, _origGameSkyColor);
        Shader.SetGlobalColor(idFogColorProp, _origGameFogColor);
        Shader.SetGlobalFloat(idFogLightScatterIntensityProp, _origGameScatter);
        Shader.SetGlobalFloat(idSkyFogElevationProp, _origGameSkyFogElevation);
        Shader.SetGlobalFloat(idSkyFogMaxDepthProp, _origGameSkyFogMaxDepth);
        Shader.SetGlobalFloat(idGroundFogElevationProp, _origGameGroundFogElevation);
        Shader.SetGlobalFloat(idGroundFogMaxDepthProp, _origGameGroundFogMaxDepth);
    }

    /// <summary>
    /// Runs once per instance because of _lightsCached; each directional light's first-seen
    /// intensity, colour and shadow strength are stored, and the ambient, reflection and fog
    /// settings are captured as they are now.
    /// </summary>
    private void FindDirectionalLights()
    {
        if (_lightsCached) return;
        Light[] allLights = UnityEngine.Object.FindObjectsOfType<Light>();
        foreach (Light l in allLights)
        {
            if (l != null && l.type == LightType.Directional)
            {
                if (!_directionalLights.Contains(l)) _directionalLights.Add(l);
                if (!_originalIntensities.ContainsKey(l))
                {
                    _originalIntensities[l]     = l.intensity;
                    _originalColors[l]          = l.color;
                    _originalShadowStrength[l]  = l.shadowStrength;
                    _originalLightIntensity     = l.intensity;
                }
            }
        }
        _originalAmbientColor       = RenderSettings.ambientLight;
        _originalAmbientIntensity   = RenderSettings.ambientIntensity;
        _originalReflectionIntensity = RenderSettings.reflectionIntensity;
        _originalAmbientMode        = RenderSettings.ambientMode;
        _originalFog                = RenderSettings.fog;
        _originalFogMode            = RenderSettings.fogMode;
        _originalFogColor           = RenderSettings.fogColor;
        _originalFogDensity         = RenderSettings.fogDensity;
        _lightsCached               = true;
    }

    /// <summary>
    /// Destroys every reflection probe component in the loaded scenes and logs the count; no record
    /// is kept, so Destroy cannot bring them back.
    /// </summary>
    private void RemoveSubwayReflectionProbes()
    {
        Il2CppArrayBase<ReflectionProbe> allProbes = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>();
        int removed = 0;

        foreach (ReflectionProbe probe in allProbes)
        {
            if (probe == null) continue;
            UnityEngine.Object.Destroy(probe);
            removed++;
        }

        MelonLogger.Msg($"[WeatherGB] Subway: removed {removed} reflection probe(s).");
    }

    /// <summary>
    /// Applies the pale blue-white exponential-squared fog, scaled by densityMultiplier; zero or
    /// negative means 1. With the truck's 0.32, density is 0.0064 and the ground fog depth 19.2.
    /// </summary>
    private void ApplyTrawlerStyleFog(float densityMultiplier)
    {
        if (densityMultiplier <= 0f) densityMultiplier = 1f;

        Color trawlerFogColor = new Color(0.90f, 0.98f, 1.0f);
        float unityDensity    = 0.02f * densityMultiplier;

        RenderSettings.fog         = true;
        RenderSettings.fogMode     = FogMode.ExponentialSquared;
        RenderSettings.fogColor    = trawlerFogColor;
        RenderSettings.fogDensity  = unityDensity;

        SetGameFog(new Color(0.95f, 1.0f, 1.0f), trawlerFogColor, 1.0f, 500f, 400f, -10f, 60f * densityMultiplier);
    }

    /// <summary>
    /// Restores each light's recorded intensity, defaulting to 1 when a light has none, tints it
    /// warm, sets bright flat ambient, turns Unity fog off and sets light game fog.
    /// </summary>
    private void ApplyDayLighting()
    {
        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity = _originalIntensities.ContainsKey(l) ? _originalIntensities[l] : 1.0f;
            l.color     = new Color(1f, 0.96f, 0.88f);
        }
        RenderSettings.ambientMode             = AmbientMode.Flat;
        RenderSettings.ambientLight            = new Color(0.75f, 0.80f, 0.90f);
        RenderSettings.ambientIntensity        = 1f;
        RenderSettings.reflectionIntensity     = 1f;
        RenderSettings.fog                     = false;

        SetGameFog(new Color(0.65f, 0.78f, 0.95f), new Color(0.75f, 0.85f, 0.98f), 0.15f, 500f, 800f, -5f, 20f);

        // Some scenes then get dense trawler-style fog instead; tests run in order, so a name
        // containing both "train" and "truck" takes the full-density branch.
        if (_sceneName.Contains("wheel") || _sceneName.Contains("train")) ApplyTrawlerStyleFog(1.0f);
        else if (_sceneName.Contains("truck")) ApplyTrawlerStyleFog(0.32f);
        else if (_sceneName.Contains("tower")) ApplyTrawlerStyleFog(1.0f); 
    }

    /// <summary>
    /// Fixed warm low sun at 0.65 with pink-purple ambient and light exponential-squared fog, the
    /// same for every scene that reaches it.
    /// </summary>
    private void ApplyEveningLighting()
    {
        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity = 0.65f;
            l.color     = new Color(0.95f, 0.48f, 0.28f);
        }
        RenderSettings.ambientMode          = AmbientMode.Flat;
        RenderSettings.ambientLight         = new Color(0.38f, 0.22f, 0.28f);
        RenderSettings.ambientIntensity     = 1f;
        RenderSettings.reflectionIntensity  = 0.6f;
        RenderSettings.fog                  = true;
        RenderSettings.fogMode              = FogMode.ExponentialSquared;
        RenderSettings.fogColor             = new Color(0.5f, 0.32f, 0.42f);
        RenderSettings.fogDensity           = 0.008f;

        SetGameFog(new Color(0.95f, 0.65f, 0.55f), new Color(0.62f, 0.42f, 0.52f), 0.5f, 500f, 600f, -5f, 30f);
    }

    /// <summary>
    /// Purple dusk preset whose light, ambient and reflection scale with brightness; zero or
    /// negative means 1. At 1.35 the light intensity is 0.27, ambient is about (0.149, 0.135,
    /// 0.257) and reflection 0.297, while fog stays fixed.
    /// </summary>
    private void ApplyDuskLighting(float brightness)
    {
        if (brightness <= 0f) brightness = 1f;

        Color duskSun       = new Color(1.00f, 0.74f, 0.68f);
        float duskIntensity = 0.2f * brightness;
        Color duskAmbient   = new Color(0.11f, 0.10f, 0.19f) * brightness;
        Color duskFog       = new Color(0.28f, 0.20f, 0.36f);

        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity      = duskIntensity;
            l.color          = duskSun;
            l.shadowStrength = 0.55f;
        }

        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = duskAmbient;
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = Mathf.Clamp01(0.22f * brightness);

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = duskFog;
        RenderSettings.fogDensity = 0.012f;

        SetGameFog(new Color(0.30f, 0.22f, 0.38f), new Color(0.32f, 0.22f, 0.38f), 0.4f, 500f, 400f, -5f, 30f);
    }

    /// <summary>
    /// Bright pale moonlit night with strong light, high ambient and the same dense fog values as
    /// the trawler-style fog.
    /// </summary>
    private void ApplyTrawlerNightLighting()
    {
        Color nightMoonlight = new Color(0.90f, 0.98f, 1.00f);
        float nightIntensity = 1.2f;
        Color nightAmbient   = new Color(0.72f, 0.88f, 0.98f);
        Color nightFog       = new Color(0.90f, 0.98f, 1.00f);

        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity      = nightIntensity;
            l.color          = nightMoonlight;
            l.shadowStrength = 0.30f;
        }
        
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = nightAmbient;
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = 0.95f;

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = nightFog;
        RenderSettings.fogDensity = 0.0200f;

        SetGameFog(new Color(0.95f, 1.0f, 1.0f), new Color(0.90f, 0.98f, 1.0f), 1.0f, 500f, 400f, -10f, 60f);
    }

    /// <summary>
    /// Dim warm light, flat dark ambient and no Unity fog; the game fog gets near-zero depths and
    /// ground elevation -1000, which clamp to 0.001 in SetGameFog.
    /// </summary>
    private void ApplyIndoorLighting(float brightness)
    {
        if (brightness <= 0f) brightness = 1f;

        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity      = 0.35f * brightness;
            l.color          = new Color(0.95f, 0.88f, 0.78f);
            l.shadowStrength = 0.6f;
        }

        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(0.16f, 0.15f, 0.18f) * brightness;
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = Mathf.Clamp01(0.25f * brightness);
        RenderSettings.fog = false;

        SetGameFog(new Color(0.02f, 0.02f, 0.03f), new Color(0.04f, 0.04f, 0.06f), 0.0f, 500f, 0.001f, -1000f, 0.001f);
    }

    /// <summary>
    /// Trawler gets its own night preset; every other scene gets dusk, with a brightness picked by
    /// the first matching name in this order, so a name containing both "roof" and "train" gets
    /// 1.9. Unmatched scenes use 1.35.
    /// </summary>
    private void ApplyNightLighting()
    {
        if (_isTrawler) 
        { 
            ApplyTrawlerNightLighting(); 
            return; 
        }

        if (_sceneName.Contains("crane"))          { ApplyDuskLighting(1.0f); return; }
        if (_sceneName.Contains("lighthouse"))     { ApplyDuskLighting(1.0f); return; }
        if (_sceneName.Contains("tower"))          { ApplyDuskLighting(1.0f); return; } 

        if (_sceneName.Contains("elevator"))       { ApplyDuskLighting(1.5f); return; }
        if (_sceneName.Contains("roof"))           { ApplyDuskLighting(1.9f); return; } 
        if (_sceneName.Contains("train"))          { ApplyDuskLighting(1.6f); return; } 
        if (_sceneName.Contains("blimp"))          { ApplyDuskLighting(1.3f); return; } 
        if (_sceneName.Contains("menu") || _sceneName.Contains("customization")) { ApplyDuskLighting(1.25f); return; } 
        
        ApplyDuskLighting(1.35f); 
    }

    private void ApplyLighthouseLighting()
    {
        // Night here is plain dusk at brightness 1; only day and evening use the values below.
        if (_timeOfDay == TimeOfDay.Night) { ApplyDuskLighting(1.0f); return; }

        bool isEvening = _timeOfDay == TimeOfDay.Evening;

        float   sunIntensity        = isEvening ? 0.60f : 2.0f;
        // HexToColor parses these "#rrggbb" strings into colours with full alpha.
        Color   sunColor            = HexToColor(isEvening ? "#ffa159" : "#fff8e6");
        Color   ambientColor        = HexToColor(isEvening ? "#5d3440" : "#c3cfdf");
        float   reflectionIntensity = isEvening ? 0.55f : 1.0f;
        float   shadowStrength      = isEvening ? 0.95f : 0.9f;
        FogMode fogMode             = isEvening ? FogMode.Exponential : FogMode.ExponentialSquared;
        Color   fogColor            = HexToColor(isEvening ? "#3b3b62" : "#a8bcd4");
        Color   skyColor            = HexToColor(isEvening ? "#8b5f78" : "#c3d4e6");
        float   fogDensity          = isEvening ? 0.014f : 0.006f;

        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l == null) continue;
            l.intensity = sunIntensity;
            l.color = sunColor;
            l.shadowStrength = shadowStrength;
        }

        RenderSettings.ambientMode          = AmbientMode.Flat;
        RenderSettings.ambientLight         = ambientColor;
        RenderSettings.ambientIntensity     = 1f;
        RenderSettings.reflectionIntensity  = reflectionIntensity;

        RenderSettings.fog                  = true;
        RenderSettings.fogMode              = fogMode;
        RenderSettings.fogColor             = fogColor;
        RenderSettings.fogDensity           = fogDensity;

        SetGameFog(skyColor, fogColor, isEvening ? 0.55f : 0.20f, 500f, isEvening ? 550f : 800f, -5f, isEvening ? 30f : 20f);
    }

    /// <summary>
    /// Day uses the day preset and then ApplyCraneDayFog, which turns Unity fog back on after
    /// ApplyDayLighting switched it off; evening and night both use dusk at brightness 1.
    /// </summary>
    private void ApplyCraneLighting()
    {
        if      (_timeOfDay == TimeOfDay.Evening) ApplyDuskLighting(1f);
        else if (_timeOfDay == TimeOfDay.Day)     { ApplyDayLighting(); ApplyCraneDayFog(); }
        else                                       ApplyDuskLighting(1f);
    }

    private void ApplyCraneDayFog()
    {
        RenderSettings.fog                  = true;
        RenderSettings.fogMode              = FogMode.ExponentialSquared;
        RenderSettings.fogColor             = new Color(0.55f, 0.70f, 0.88f);
        RenderSettings.fogDensity           = 0.008f;
        SetGameFog(new Color(0.68f, 0.82f, 0.96f), new Color(0.60f, 0.76f, 0.92f), 0.3f, 500f, 700f, -5f, 30f);
    }

    /// <summary>
    /// Precedence: indoor, then lighthouse, then crane, then time of day; a scene matching several
    /// flags gets only the first.
    /// </summary>
    private void ApplyTimeOfDayLighting()
    {
        if      (_isIndoor)                         ApplyIndoorLighting(1f);
        else if (_isLighthouse)                     ApplyLighthouseLighting();
        else if (_isCrane)                          ApplyCraneLighting();
        else if (_timeOfDay == TimeOfDay.Day)       ApplyDayLighting();
        else if (_timeOfDay == TimeOfDay.Evening)   ApplyEveningLighting();
        else if (_timeOfDay == TimeOfDay.Night)     ApplyNightLighting();
    }

    /// <summary>
    /// Parses "#rrggbb" or "rrggbb" into an opaque colour, ignoring characters after the sixth;
    /// "#ff0000" gives (1, 0, 0). Null, empty, short or non-hex input gives white.
    /// </summary>
    private static Color HexToColor(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return Color.white;
        if (hex[0] == '#') hex = hex.Substring(1);
        if (hex.Length < 6) return Color.white;
        try
        {
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }
        catch { return Color.white; }
    }

    /// <summary>
    /// Case-insensitive substring test on a GameObject name; matching renderers are left out of the
    /// material tweaks.
    /// </summary>
    private static bool IsActorRenderer(string rName)
    {
        return rName.IndexOf("Actor",    StringComparison.OrdinalIgnoreCase) >= 0 ||
               rName.IndexOf("Ragdoll",  StringComparison.OrdinalIgnoreCase) >= 0 ||
               rName.IndexOf("Player",   StringComparison.OrdinalIgnoreCase) >= 0 ||
               rName.IndexOf("Costume",  StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A material counts as normal-mapped only when a texture is actually assigned, not just when
    /// the property exists.
    /// </summary>
    private static bool HasNormalMap(Material mat)
    {
        if (mat.HasProperty("_BumpMap")    && mat.GetTexture("_BumpMap")    != null) return true;
        if (mat.HasProperty("_NormalMap")  && mat.GetTexture("_NormalMap")  != null) return true;
        return false;
    }

    private static bool HasDetailNormalMap(Material mat)
    {
        return mat.HasProperty("_DetailNormalMap") && mat.GetTexture("_DetailNormalMap") != null;
    }

    /// <summary>
    /// Sets prop to a point between the material's first-seen value and target; because it always
    /// blends from the stored original, calling it again does not compound. Example: original 0.8,
    /// target 0.35, blend 0.3 gives 0.665.
    /// </summary>
    private void BlendFloatProperty(Material mat, string prop, float target, float blend,
                                    Dictionary<Material, float> store)
    {
        if (!mat.HasProperty(prop)) return;
        if (!store.TryGetValue(mat, out float orig))
        {
            orig = mat.GetFloat(prop);
            store[mat] = orig;
        }
        mat.SetFloat(prop, Mathf.Lerp(orig, target, blend));
    }

    /// <summary>
    /// Writes every stored original back where the material still exists and has the property, then
    /// empties the store so a later tweak records fresh originals.
    /// </summary>
    private void RestoreFloatProperties(Dictionary<Material, float> store, string prop)
    {
        foreach (var kvp in store)
        {
            if (kvp.Key != null && kvp.Key.HasProperty(prop))
            {
                kvp.Key.SetFloat(prop, kvp.Value);
            }
        }
        store.Clear();
    }

    /// <summary>
    /// Goes through every mesh renderer's shared materials, raising normal-map strength and
    /// optionally nudging gloss toward interior values. Shared materials are changed in place, so
    /// every object using them changes; Destroy undoes this through the stores.
    /// </summary>
    private void ApplyInteriorMaterialTweaks(float normalStrength, bool applySurfaceTweaks = true)
    {
        MeshRenderer[] meshRenderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();

        foreach (MeshRenderer mr in meshRenderers)
        {
            if (mr == null) continue;
            GameObject go = mr.gameObject;
            if (go == null) continue;
            if (IsActorRenderer(go.name)) continue;

            Il2CppReferenceArray<Material> sharedMats = mr.sharedMaterials;
            if (sharedMats == null) continue;

            foreach (Material mat in sharedMats)
            {
                if (mat == null) continue;
                // HashSet.Add fails for a material already handled here or by
                // ApplyOutdoorSceneTweaks, so a material used by many renderers is changed once.
                if (!_modifiedMaterials.Add(mat)) continue;

                if (HasNormalMap(mat))
                {
                    if (mat.HasProperty("_BumpScale"))
                    {
                        if (!_originalBumpScales.ContainsKey(mat)) _originalBumpScales[mat] = mat.GetFloat("_BumpScale");
                        // Normal scales are set to the absolute normalStrength, not blended, while
                        // their first-seen values are kept for Destroy.
                        mat.SetFloat("_BumpScale", normalStrength);
                    }
                    if (mat.HasProperty("_NormalScale"))
                    {
                        if (!_originalNormalScales.ContainsKey(mat)) _originalNormalScales[mat] = mat.GetFloat("_NormalScale");
                        mat.SetFloat("_NormalScale", normalStrength);
                    }
                }

                if (HasDetailNormalMap(mat) && mat.HasProperty("_DetailNormalMapScale"))
                {
                    if (!_originalDetailNormalScales.ContainsKey(mat)) _originalDetailNormalScales[mat] = mat.GetFloat("_DetailNormalMapScale");
                    mat.SetFloat("_DetailNormalMapScale", normalStrength);
                }

                if (applySurfaceTweaks)
                {
                    BlendFloatProperty(mat, "_Glossiness",   0.35f, MATERIAL_BLEND, _originalGlossiness);
                    BlendFloatProperty(mat, "_Smoothness",   0.35f, MATERIAL_BLEND, _originalSmoothness);
                    BlendFloatProperty(mat, "_GlossMapScale", 0.35f, MATERIAL_BLEND, _originalGlossMapScale);
                    BlendFloatProperty(mat, "_Metallic",     0.05f, MATERIAL_BLEND, _originalMetallic);
                    BlendFloatProperty(mat, "_Roughness",    0.65f, MATERIAL_BLEND, _originalRoughness);
                }
            }
        }
    }

    /// <summary>
    /// Makes water brighter and foamy in every scene and, in sheltered roof, trawler or lighthouse
    /// scenes, blends other mesh materials toward a wet look: rain gives glossiness 0.96 and
    /// metallic 0.2, ash 0.2 and 0, snow 0.05 and 0, with roughness as 1 minus glossiness.
    /// </summary>
    private void ApplyOutdoorSceneTweaks()
    {
        bool isSheltered = _sceneName.Contains("roof") || _sceneName.Contains("trawler") || _sceneName.Contains("lighthouse");

        float wetGlossiness = 0.96f;
        if (_type == WeatherType.Snow) wetGlossiness = 0.05f;
        else if (_type == WeatherType.Ash) wetGlossiness = 0.20f;

        float wetMetallic = _type == WeatherType.Rain ? 0.20f : 0.0f;

        Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            GameObject go = r.gameObject;
            if (go == null) continue;
            string rName  = go.name;
            string lowerName = rName.ToLower();
            string parentName = r.transform.parent != null ? r.transform.parent.name.ToLower() : "";
            
            // A renderer counts as water by its own name or its parent's name; actors never count
            // by name, though their materials can still match by material name below.
            bool isWaterContext = !IsActorRenderer(rName) && (
                lowerName.Contains("water") || lowerName.Contains("ocean") || lowerName.Contains("sea") ||
                lowerName.Contains("foam")  || parentName.Contains("water") || parentName.Contains("ocean"));

            Il2CppReferenceArray<Material> sharedMats = r.sharedMaterials;
            if (sharedMats == null) continue;
            bool isMeshRenderer = (r.TryCast<MeshRenderer>() != null);

            foreach (Material mat in sharedMats)
            {
                if (mat == null) continue;
                string matName = mat.name.ToLower();
                bool isWaterMat = matName.Contains("water") || matName.Contains("ocean") || matName.Contains("sea") || matName.Contains("foam");

                // For water a copy of the whole material is kept for Destroy.
                if (isWaterContext || isWaterMat)
                {
                    if (!_originalWaterMaterials.ContainsKey(mat)) _originalWaterMaterials[mat] = new Material(mat);

                    mat.EnableKeyword("_EMISSION");
                    // The trawler gets a cyan emission at 1.6 times strength, other scenes white
                    // at 1.25.
                    Color bright = _isTrawler ? new Color(0.30f, 0.85f, 1.00f) * 1.6f : Color.white * 1.25f;

                    if (mat.HasProperty("_EmissionColor"))       mat.SetColor("_EmissionColor", bright);
                    if (mat.HasProperty("_FoamColor"))           mat.SetColor("_FoamColor", Color.white);
                    if (mat.HasProperty("_EdgeColor"))           mat.SetColor("_EdgeColor", Color.white);
                    if (mat.HasProperty("_RimColor"))            mat.SetColor("_RimColor", Color.white);
                    if (mat.HasProperty("_IntersectionColor"))   mat.SetColor("_IntersectionColor", Color.white);
                    if (mat.HasProperty("_Foam"))                mat.SetFloat("_Foam", 1f);
                    if (mat.HasProperty("_FoamAmount"))          mat.SetFloat("_FoamAmount", 0.65f);
                }
                else if (isSheltered && isMeshRenderer && !IsActorRenderer(rName))
                {
                    // Water materials are not added to _modifiedMaterials, so a material reached
                    // through a water renderer can still be claimed by this branch through another
                    // renderer.
                    if (!_modifiedMaterials.Add(mat)) continue;
                    
                    // A blend of 0.75 moves three quarters of the way to the wet value; original
                    // glossiness 0.2 with the rain target 0.96 gives 0.77.
                    BlendFloatProperty(mat, "_Glossiness",    wetGlossiness, 0.75f, _originalGlossiness);
                    BlendFloatProperty(mat, "_Smoothness",    wetGlossiness, 0.75f, _originalSmoothness);
                    BlendFloatProperty(mat, "_GlossMapScale",  wetGlossiness, 0.75f, _originalGlossMapScale);
                    BlendFloatProperty(mat, "_Metallic",      wetMetallic,   0.75f, _originalMetallic);
                    BlendFloatProperty(mat, "_Roughness",     1.0f - wetGlossiness, 0.75f, _originalRoughness);

                    mat.EnableKeyword("_GLOSSYREFLECTIONS_ON");
                    mat.EnableKeyword("_SPECULARHIGHLIGHTS_ON");
                }
            }
        }
    }

    /// <summary>
    /// Sets flat ambient and, through reflection on each volume's shared profile, sets the
    /// intensity of any vignette component to 0.45 and chromatic aberration to 0.60 with override
    /// on. Any exception ends the whole pass silently.
    /// </summary>
    private void ApplyAtmosphericSettings()
    {
        RenderSettings.ambientMode = AmbientMode.Flat;
        try
        {
            Volume[] allVolumes = UnityEngine.Object.FindObjectsOfType<Volume>();
            foreach (Volume vol in allVolumes)
            {
                if (vol == null || vol.sharedProfile == null) continue;
                VolumeProfile profile = vol.sharedProfile;
                // Profile component lists are looked up under two field names; a profile exposing
                // neither is skipped.
                var compField = profile.GetType().GetField("components", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ??
                                profile.GetType().GetField("settings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (compField == null) continue;
                var settingsList = compField.GetValue(profile) as System.Collections.IList;
                if (settingsList == null) continue;

                foreach (var s in settingsList)
                {
                    if (s == null) continue;
                    string sName = s.GetType().Name;
                    if (sName.Contains("Vignette") || sName.Contains("ChromaticAberration"))
                    {
                        var intensityField = s.GetType().GetField("intensity", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        if (intensityField != null)
                        {
                            var param = intensityField.GetValue(s);
                            var valProp = param.GetType().GetProperty("value");
                            var overProp = param.GetType().GetProperty("overrideState");
                            float val = sName.Contains("Vignette") ? 0.45f : 0.60f;
                            if (valProp != null) valProp.SetValue(param, val);
                            if (overProp != null) overProp.SetValue(param, true);
                        }
                    }
                }
            }
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Only scenes whose name contains "truck" get headlights; every root object of the active
    /// scene is searched.
    /// </summary>
    private void SpawnHeadlights()
    {
        if (!_sceneName.Contains("truck")) return;
        Scene activeScene = SceneManager.GetActiveScene();
        GameObject[] roots = activeScene.GetRootGameObjects();
        foreach (GameObject root in roots)
        {
            FindAndSetupTruckHeadlights(root.transform);
        }
    }

    /// <summary>
    /// Walks the whole hierarchy depth first, adding a pair of spot lights under each object named
    /// exactly "cab" or "truck", ignoring case.
    /// </summary>
    private void FindAndSetupTruckHeadlights(Transform t)
    {
        if (t == null) return;
        string name = t.name.ToLower();
        if (name == "cab" || name == "truck")
        {
            // A left headlight already present marks the object as done, so running again does not
            // add another pair.
            if (t.Find("WeatherHeadlightL") == null)
            {
                CreateHeadlight(t, new Vector3(-1.1f, 0.8f, 2.8f), "WeatherHeadlightL");
                CreateHeadlight(t, new Vector3(1.1f, 0.8f, 2.8f), "WeatherHeadlightR");
            }
        }
        for (int i = 0; i < t.childCount; i++)
        {
            FindAndSetupTruckHeadlights(t.GetChild(i));
        }
    }

    /// <summary>
    /// Creates a spot light child at a local offset, pitched 15 degrees about its local x axis,
    /// with intensity 18, range 50 and a 50 degree cone; it has no hide flags and lives in the
    /// scene hierarchy.
    /// </summary>
    private void CreateHeadlight(Transform parent, Vector3 localPos, string name)
    {
        GameObject hlGo           = new GameObject(name);
        _headlights.Add(hlGo);
        hlGo.transform.SetParent(parent, false);
        hlGo.transform.localPosition = localPos;
        hlGo.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);
        Light hl = hlGo.AddComponent<Light>();
        hl.type      = LightType.Spot;
        hl.color     = Color.white;
        hl.intensity = 18.0f;
        hl.range     = 50.0f;
        hl.spotAngle = 50f;
    }

    /// <summary>
    /// Creates two non-spatial audio sources on one hidden host: a looping weather bed at volume
    /// 0.45 for rain or snow when the WAV loads, and a source for thunder one-shots. Lighthouse
    /// scenes and clear weather get no audio at all.
    /// </summary>
    private void SetupAudio()
    {
        if (_type == WeatherType.Clear || _isLighthouse) return;

        _audioHost = new GameObject("WeatherAudioHost") { hideFlags = HideFlags.HideAndDontSave };
        _weatherAudioSource = _audioHost.AddComponent<AudioSource>();
        _thunderAudioSource = _audioHost.AddComponent<AudioSource>();
        _weatherAudioSource.spatialBlend = 0f;
        _thunderAudioSource.spatialBlend = 0f;

        string modsPath = Path.Combine(Application.dataPath, "..", "Mods");

        if (_type != WeatherType.Ash)
        {
            string loopFile = _type == WeatherType.Snow ? "snowloop.wav" : "rainloop.wav";
            string loopPath = Path.Combine(modsPath, loopFile);
            _weatherClip = LoadWavFromFile(loopPath);
            if (_weatherClip != null)
            {
                _weatherAudioSource.clip   = _weatherClip;
                _weatherAudioSource.loop   = true;
                _weatherAudioSource.volume = 0.45f;
                _weatherAudioSource.Play();
            }
        }

        // Thunder clips are collected in two passes, fixed names first and then any top-level WAV
        // with "thunder" in its name; the case-insensitive path set stops a file found by both
        // passes from loading twice.
        _thunderClips.Clear();
            
        HashSet<string> uniqueFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
        string[] namedFiles = new[] { "thunder 1.wav", "thunder 2.wav", "thunder1.wav", "thunder2.wav", "thunder.wav" };
        foreach (var filename in namedFiles)
        {
            string candidate = Path.Combine(modsPath, filename);
            if (File.Exists(candidate) && uniqueFiles.Add(candidate))
            {
                AudioClip clip = LoadWavFromFile(candidate);
                if (clip != null) _thunderClips.Add(clip);
            }
        }
            
        // A failure while listing the folder is swallowed, keeping whatever the named pass loaded.
        if (Directory.Exists(modsPath))
        {
            try
            {
                string[] allWavs = Directory.GetFiles(modsPath, "*thunder*.wav", SearchOption.TopDirectoryOnly);
                foreach (var file in allWavs)
                {
                    if (uniqueFiles.Add(file))
                    {
                        AudioClip clip = LoadWavFromFile(file);
                        if (clip != null) _thunderClips.Add(clip);
                    }
                }
            }
            catch (Exception) {}
        }

        MelonLogger.Msg($"[WeatherGB] Loaded {_thunderClips.Count} thunder sound effect(s).");
    }

    /// <summary>
    /// Picks a one-shot volume from the clip name, which is the file name without extension: a name
    /// containing "2" plays at 0.42 to 0.48, else one containing "1" at 1.0 to 1.15, else 0.8 to
    /// 0.9. "2" is tested first, so a name holding both digits is quiet.
    /// </summary>
    private float GetThunderVolume(AudioClip clip)
    {
        if (clip == null) return 1.0f;
            
        string name = clip.name.ToLower();
        if (name.Contains("2"))
        {
            return UnityEngine.Random.Range(0.42f, 0.48f);
        }
        else if (name.Contains("1"))
        {
            return UnityEngine.Random.Range(1.0f, 1.15f);
        }
        else
        {
            return UnityEngine.Random.Range(0.80f, 0.90f);
        }
    }

    /// <summary>
    /// Decodes a RIFF WAVE file into a hidden AudioClip: it walks the chunks to find "fmt " and
    /// "data", converts each sample to a float in -1..1, and returns null for any layout or format
    /// it does not handle; exceptions are logged as warnings.
    /// </summary>
    private AudioClip LoadWavFromFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return null;

        try
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            // 44 bytes is the smallest canonical header, a 12-byte RIFF header plus the fmt and
            // data chunk headers.
            if (bytes.Length < 44) return null;

            if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F' ||
                bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
                return null;

            int pos = 12;
            int fmtDataStart = -1;
            int dataStart = -1;
            uint dataSize = 0;

            // Each chunk is a 4-byte id and a 4-byte little-endian size followed by its data.
            while (pos + 8 <= bytes.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                uint chunkSize = BitConverter.ToUInt32(bytes, pos + 4);

                if (chunkId == "fmt ")
                {
                    fmtDataStart = pos + 8;
                }
                else if (chunkId == "data")
                {
                    dataStart = pos + 8;
                    dataSize = chunkSize;
                }

                pos += 8 + (int)chunkSize;
                // Chunks with an odd size are followed by one pad byte, so the next header starts
                // on an even offset.
                if ((chunkSize & 1) != 0) pos += 1;

                // The walk stops once both chunks are found and the read position has passed the
                // data chunk's end.
                if (fmtDataStart != -1 && dataStart != -1 && pos >= dataStart + (int)dataSize)
                    break;
            }

            if (fmtDataStart == -1 || dataStart == -1)
                return null;

            ushort audioFormat = BitConverter.ToUInt16(bytes, fmtDataStart);
            ushort numChannels = BitConverter.ToUInt16(bytes, fmtDataStart + 2);
            uint sampleRate    = BitConverter.ToUInt32(bytes, fmtDataStart + 4);
            ushort bitsPerSample = BitConverter.ToUInt16(bytes, fmtDataStart + 14);

            // For the extensible format, the real format code is the first two bytes of the
            // subformat at offset 24 of the fmt data.
            if (audioFormat == 0xFFFE && fmtDataStart + 26 <= bytes.Length)
            {
                audioFormat = BitConverter.ToUInt16(bytes, fmtDataStart + 24);
            }

            int bytesPerSample = bitsPerSample / 8;
            if (bytesPerSample <= 0 || numChannels == 0 || sampleRate == 0)
                return null;

            // A data chunk claiming more bytes than the file holds is cut to what is actually
            // there.
            if (dataStart + dataSize > bytes.Length)
                dataSize = (uint)Math.Max(0, bytes.Length - dataStart);

            // Samples count across all channels and frames per channel: 16-bit stereo data of
            // 176400 bytes gives 88200 samples and 44100 frames, one second at 44100 Hz.
            int sampleCount = (int)dataSize / bytesPerSample;
            int frameCount = sampleCount / numChannels;
            if (frameCount <= 0) return null;

            float[] floats = new float[sampleCount];
            int offset = dataStart;

            if (audioFormat == 1) // 1 = PCM
            {
                if (bitsPerSample == 8)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        // 8-bit PCM is unsigned around 128, so byte 0 becomes -1.0 and 128 becomes
                        // 0.
                        floats[i] = (bytes[offset] - 128) * (1f / 128f);
                        offset += 1;
                    }
                }
                else if (bitsPerSample == 16)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        // 16-bit little-endian signed: bytes 0x00, 0x80 give -32768, which scales
                        // to -1.0.
                        short val = (short)(bytes[offset] | (bytes[offset + 1] << 8));
                        floats[i] = val * (1f / 32768f);
                        offset += 2;
                    }
                }
                else if (bitsPerSample == 24)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        int val = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);
                        // 24-bit samples are sign-extended into 32 bits when their top bit is set
                        // before scaling by 2^23.
                        if ((val & 0x00800000) != 0) val |= unchecked((int)0xFF000000);
                        floats[i] = val * (1f / 8388608f);
                        offset += 3;
                    }
                }
                else if (bitsPerSample == 32)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        int val = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
                        floats[i] = val * (1f / 2147483648f);
                        offset += 4;
                    }
                }
                else return null;
            }
            else if (audioFormat == 3 && bitsPerSample == 32) // 3 = IEEE Float
            {
                for (int i = 0; i < sampleCount; i++)
                {
                    // 32-bit float samples are read directly and clamped to -1..1.
                    floats[i] = Mathf.Clamp(BitConverter.ToSingle(bytes, offset), -1f, 1f);
                    offset += 4;
                }
            }
            else return null;

            // The clip length is given in frames per channel, and SetData takes the interleaved
            // samples.
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), frameCount, numChannels, (int)sampleRate, false);
            clip.hideFlags = HideFlags.HideAndDontSave;
            clip.SetData(floats, 0);
            return clip;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[WeatherGB] Failed loading audio '" + filePath + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates one camera-facing fog quad using the shared fog material, scaled 22 to 42 units and
    /// placed near the camera.
    /// </summary>
    private GameObject CreateFogBillow()
    {
        GameObject f = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive's collider is removed so fog quads are never hit by rain probes or other
        // physics.
        UnityEngine.Object.Destroy(f.GetComponent<Collider>());
        MeshRenderer mr = f.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            mr.sharedMaterial    = _fogMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows    = false;
        }
        f.transform.localScale = Vector3.one * UnityEngine.Random.Range(22f, 42f);
        ResetFogPosition(f);
        return f;
    }

    private void DestroyGameObject(GameObject go)
    {
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Starts a splash at a hit point for rain only, and never in girders scenes, where drops still
    /// fade out but leave no splash.
    /// </summary>
    private void TriggerSplash(Vector3 hitPoint, Vector3 hitNormal)
    {
        if (_type != WeatherType.Rain || _isGirders) return;

        // The slot is taken by reference so the changes below are written into the array, not into
        // a copy.
        ref SplashInstance splash = ref _splashCircularBuffer[_nextSplashIndex];
        if (splash.GameObject == null)
        {
            GameObject sGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(sGo.GetComponent<Collider>());
            splash.Renderer = sGo.GetComponent<MeshRenderer>();
            if (splash.Renderer != null)
            {
                splash.Renderer.sharedMaterial    = _splashMaterial;
                splash.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                splash.Renderer.receiveShadows    = false;
            }
            splash.GameObject = sGo;
            splash.Transform  = sGo.transform;
        }

        splash.IsActive        = true;
        splash.GameObject.SetActive(true);
        // The splash is lifted 0.04 along the surface normal so it sits just off the surface, then
        // turned to face along the normal with a random spin around it.
        splash.BasePosition    = hitPoint + hitNormal * 0.04f;
        splash.Transform.position = splash.BasePosition;
        splash.Transform.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), hitNormal) *
                                    Quaternion.FromToRotation(Vector3.forward, hitNormal);
        // Every splash starts at 0.08 scale and grows to StartScale over its life in Update.
        splash.Transform.localScale = Vector3.one * 0.08f;
        splash.StartScale           = Vector3.one * UnityEngine.Random.Range(0.85f, 1.25f);
        splash.Life                 = RAIN_DEATH_DURATION;
        splash.MaxLife              = RAIN_DEATH_DURATION;

        // Advances the ring even when the slot was busy, so a splash still playing in that slot is
        // restarted at the new spot.
        _nextSplashIndex = (_nextSplashIndex + 1) % MAX_SPLASHES;
    }

    /// <summary>
    /// Places a fog quad randomly within 40 units horizontally and -5 to 15 units vertically of the
    /// camera, with a random yaw; it does nothing while there is no camera.
    /// </summary>
    private void ResetFogPosition(GameObject f)
    {
        if (_mainCameraTransform == null) return;
        Vector3 camPos = _mainCameraTransform.position;
        f.transform.position = camPos + new Vector3(
            UnityEngine.Random.Range(-40f, 40f),
            UnityEngine.Random.Range(-5f,  15f),
            UnityEngine.Random.Range(-40f, 40f));
        f.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
    }

    /// <summary>
    /// Moves a particle to a new random spot in the box around boxCenter and clears its collision
    /// and fade state; only Position and collision fields change, so Speed, Size and sway values
    /// stay.
    /// </summary>
    private void ResetParticleSimulation(ref ParticleSimData p, Vector3 boxCenter, bool isStartup = false)
    {
        float xOff = UnityEngine.Random.Range(-BOX_W, BOX_W);
        float zOff = UnityEngine.Random.Range(-BOX_W, BOX_W);
        // Horizontal offsets closer than 4 units to the box centre are redrawn; for example (3, 2)
        // has squared length 13, below 16, and is rejected.
        while ((xOff * xOff + zOff * zOff) < 16f)
        {
            xOff = UnityEngine.Random.Range(-BOX_W, BOX_W);
            zOff = UnityEngine.Random.Range(-BOX_W, BOX_W);
        }
        // Startup spreads heights over the whole box; later respawns start within 4 units of the
        // top.
        float yOff = isStartup ? UnityEngine.Random.Range(BOX_H_DOWN, BOX_H_UP) : BOX_H_UP + UnityEngine.Random.Range(-4f, 4f);
        p.Position             = boxCenter + new Vector3(xOff, yOff, zOff);
        // Until a probe finds a surface, a drop only stops at the box floor.
        p.CollisionY           = boxCenter.y + BOX_H_DOWN;
        p.HasCollisionPoint    = false;
        p.CollisionNormal      = Vector3.up;
        p.DeathTimer           = 0f;
    }

    /// <summary>
    /// Casts down from origin and returns the nearest hit; all non-trigger colliders count, but
    /// trigger colliders only when their object name mentions water, ocean, sea or liquid. No hit
    /// gives the origin point and an upward normal.
    /// </summary>
    private bool FindSurfaceBelow(Vector3 origin, float maxDist, out Vector3 point, out Vector3 normal)
    {
        int numHits = Physics.RaycastNonAlloc(origin, Vector3.down, _raycastBuffer, maxDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        float closest = float.MaxValue;
        int hitIndex = -1;

        for (int i = 0; i < numHits; i++)
        {
            RaycastHit h = _raycastBuffer[i];
            if (h.collider == null) continue;
            if (h.collider.isTrigger)
            {
                string cName = h.collider.gameObject.name.ToLower();
                if (!cName.Contains("water") && !cName.Contains("ocean") && !cName.Contains("sea") && !cName.Contains("liquid"))
                    continue;
            }
            // RaycastNonAlloc does not return hits in distance order, so the nearest one is picked
            // by comparing distances.
            if (h.distance < closest)
            {
                closest = h.distance;
                hitIndex = i;
            }
        }

        if (hitIndex != -1)
        {
            point = _raycastBuffer[hitIndex].point;
            normal = _raycastBuffer[hitIndex].normal;
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.up;
        return false;
    }

    /// <summary>
    /// Flash brightness over time in seconds: rises to 1 by 0.04, holds until 0.10, dips to 0.45 at
    /// 0.14, recovers to 0.95 at 0.18, then falls quadratically to 0 at FLASH_DURATION. At 0.69 the
    /// remaining fraction is 0.5, giving 0.25.
    /// </summary>
    private static float ThunderCurve(float t)
    {
        if (t <= 0f) return 0f;
        if (t < 0.04f) return t / 0.04f;
        if (t < 0.10f) return 1f;
        if (t < 0.14f) return Mathf.Lerp(1f, 0.45f, (t - 0.10f) / 0.04f);
        if (t < 0.18f) return Mathf.Lerp(0.45f, 0.95f, (t - 0.14f) / 0.04f);
        if (t < FLASH_DURATION) { float d = 1f - (t - 0.18f) / (FLASH_DURATION - 0.18f); return d * d; }
        return 0f;
    }

    /// <summary>
    /// Advances the effect by dt seconds; does nothing for clear weather or after Destroy, because
    /// both leave _simData null.
    /// </summary>
    public void Update(float dt)
    {
        if (_type == WeatherType.Clear || _simData == null) return;

        // The camera is looked up again while missing, for example if it did not exist at
        // construction.
        if (_mainCamera == null)
        {
            _mainCamera = Camera.main;
            _mainCameraTransform = _mainCamera != null ? _mainCamera.transform : null;
        }
        if (_mainCameraTransform == null) return;

        Vector3 camPos   = _mainCameraTransform.position;
        Quaternion camRot = _mainCameraTransform.rotation;
        Vector3 camRight = _mainCameraTransform.right;
        Vector3 camUp    = _mainCameraTransform.up;
        Vector3 camFwd   = _mainCameraTransform.forward;

        // The box follows the camera: its centre is 15 units along the current view direction.
        Vector3 boxCenter = camPos + camFwd * 15f;

        float time = Time.time;

        int rayAttempts = 0;
        // At most 64 probes per frame, so the 1900 drops queued at startup take 30 frames; drops
        // still waiting fall to the box floor and respawn without a splash.
        while (_raycastQueue.Count > 0 && rayAttempts < MAX_RAYCASTS_PER_FRAME)
        {
            int pIndex = _raycastQueue.Dequeue();
            ref ParticleSimData p = ref _simData[pIndex];
            // A respawned drop always has HasCollisionPoint cleared, so every dequeued drop gets a
            // long probe of up to 200 units.
            if (!p.HasCollisionPoint)
            {
                Vector3 latPoint, latNormal;
                if (FindSurfaceBelow(p.Position, 200f, out latPoint, out latNormal))
                {
                    p.HasCollisionPoint = true;
                    p.CollisionPoint    = latPoint;
                    p.CollisionNormal   = latNormal;
                    p.CollisionY        = latPoint.y;
                }
                else
                {
                    // With no surface below, the drop falls through to the box floor, measured
                    // from the current box centre.
                    p.HasCollisionPoint = false;
                    p.CollisionNormal   = Vector3.up;
                    p.CollisionY        = boxCenter.y + BOX_H_DOWN;
                }
            }
            rayAttempts++;
        }

        float rX = camRight.x, rY = camRight.y, rZ = camRight.z;
        float uX = camUp.x,    uY = camUp.y,    uZ = camUp.z;
        float fX = camFwd.x,   fY = camFwd.y,   fZ = camFwd.z;

        // Rain slants toward the camera's right, 4.5 units per 39 down; the streak shape uses this
        // fixed slant while positions drift by a varying amount.
        Vector3 rainDir = new Vector3(rX * 4.5f, -_rainSpeed, rZ * 4.5f);
        Vector3 rainDirNorm = rainDir.normalized;
        // The streak's width runs across both the fall direction and the view direction, so its
        // flat face turns toward the camera.
        Vector3 trailRight = Vector3.Cross(rainDirNorm, camFwd).normalized;
        float trX = trailRight.x, trY = trailRight.y, trZ = trailRight.z;
        float rdX = rainDirNorm.x, rdY = rainDirNorm.y, rdZ = rainDirNorm.z;
        
        // A slow shared gust, the same for every drop in the frame.
        float rainWind = Mathf.Sin(time * 0.8f);

        bool isRainType = (_type == WeatherType.Rain);
        bool isSnowType = (_type == WeatherType.Snow);

        for (int i = 0; i < _particleCount; i++)
        {
            ref ParticleSimData p = ref _simData[i];
            Vector3 pos = p.Position;
            float visualAlpha = 1.0f;
            bool isDeathAnim = false;

            // A fading drop stays at its death spot; alpha and drawn size both scale by the
            // remaining fraction, so at half the 0.32 s it is half as opaque and half as large.
            if (isRainType && p.DeathTimer > 0f)
            {
                p.DeathTimer -= dt;
                if (p.DeathTimer > 0f)
                {
                    float animT = p.DeathTimer / RAIN_DEATH_DURATION;
                    visualAlpha = animT;
                    pos = p.DeathPosition;
                    isDeathAnim = true;

                    int off = i * _vertsPerParticle;
                    float a = 0.95f * animT;
                    Color c = new Color(1f, 1f, 1f, a);
                    _colors[off] = c; _colors[off + 1] = c; _colors[off + 2] = c; _colors[off + 3] = c;
                }
                else
                {
                    // When the fade ends the drop respawns near the top, is queued for a new probe
                    // and gets full alpha back.
                    ResetParticleSimulation(ref p, boxCenter, isStartup: false);
                    _raycastQueue.Enqueue(i);
                    pos = p.Position;

                    int off = i * _vertsPerParticle;
                    Color c = new Color(1f, 1f, 1f, 0.95f);
                    _colors[off] = c; _colors[off + 1] = c; _colors[off + 2] = c; _colors[off + 3] = c;
                }
            }

            // Motion is frame-rate independent: every step below is multiplied by p.Speed * dt.
            if (!isDeathAnim)
            {
                float speedDt = p.Speed * dt;

                // Snow sways on both horizontal axes with summed sines and cosines at the
                // particle's own frequencies and phases, falling 3.2 units per second times Speed.
                if (isSnowType)
                {
                    float sX = Mathf.Sin(time * p.SwayFreqX + p.SwayPhaseX) * 1.5f +
                               Mathf.Sin(time * p.SwayFreqX * 2.1f + p.SwayPhaseX * 1.3f) * 0.6f +
                               Mathf.Sin(time * p.SwayFreqX * 0.4f + p.SwayPhaseX * 0.7f) * 2.0f;
                    float sZ = Mathf.Cos(time * p.SwayFreqZ + p.SwayPhaseZ) * 1.5f +
                               Mathf.Cos(time * p.SwayFreqZ * 1.8f + p.SwayPhaseZ * 0.7f) * 0.8f;
                    pos.x  += sX * speedDt;
                    pos.z  += sZ * speedDt;
                    pos.y  -= 3.2f * speedDt;
                }
                else if (isRainType)
                {
                    // Rain falls 39 units per second times Speed and drifts along the camera's
                    // right vector by 3.5 plus a sway that varies with time and height.
                    float xSway = Mathf.Sin(time * 0.4f + pos.y * 0.04f) * 1.2f + rainWind * 0.5f;
                    float driftVal = (3.5f + xSway) * speedDt;
                    pos.y -= _rainSpeed * speedDt;
                    pos.x += driftVal * rX;
                    pos.y += driftVal * rY;
                    pos.z += driftVal * rZ;
                }
                else // Ash
                {
                    // Ash drifts on slow sines keyed by SinOffset and falls 1.6 units per second
                    // times Speed, half the snow rate.
                    float xSway = Mathf.Sin(time * 0.4f + p.SinOffset) * 1.2f +
                                  Mathf.Sin(time * 0.9f + p.SinOffset * 1.5f) * 0.5f;
                    float zSway = Mathf.Cos(time * 0.5f + p.SinOffset * 0.8f) * 1.0f;
                    pos.x += xSway * speedDt;
                    pos.z += zSway * speedDt;
                    pos.y -= 1.6f * speedDt;
                }

                float relX = pos.x - boxCenter.x;
                float relY = pos.y - boxCenter.y;
                float relZ = pos.z - boxCenter.z;

                // Positions are tested against the box around the current camera, so turning or
                // moving the camera recycles particles left outside it.
                bool outsideBox = relX < -BOX_W || relX > BOX_W ||
                                  relZ < -BOX_W || relZ > BOX_W ||
                                  relY < BOX_H_DOWN || relY > BOX_H_UP;

                bool isColliding = false;
                // Reaching CollisionY triggers a short probe from 1.5 above the drop down 3.5,
                // confirming a surface where the drop is now, since it has drifted since the long
                // probe.
                if (isRainType && p.HasCollisionPoint && pos.y <= p.CollisionY)
                {
                    Vector3 latPoint, latNormal;
                    // A confirmed hit spawns a splash and starts the fade 0.22 above the surface;
                    // the drop's Position is not updated, because the fade uses DeathPosition
                    // until respawn.
                    if (FindSurfaceBelow(pos + Vector3.up * 1.5f, 3.5f, out latPoint, out latNormal))
                    {
                        TriggerSplash(latPoint, latNormal);
                        p.DeathPosition = latPoint + latNormal * RAIN_DEATH_LIFT;
                        p.DeathTimer    = RAIN_DEATH_DURATION;
                        pos = p.DeathPosition;
                        isColliding = true;
                    }
                    else
                    {
                        // No surface here, so the drop keeps falling and will only stop at the box
                        // floor.
                        p.HasCollisionPoint = false;
                        p.CollisionY        = boxCenter.y + BOX_H_DOWN;
                    }
                }

                if (!isColliding)
                {
                    // Leaving the box respawns the particle at once; rain drops are requeued for a
                    // probe and get full alpha back.
                    if (outsideBox)
                    {
                        ResetParticleSimulation(ref p, boxCenter, isStartup: false);
                        if (isRainType) _raycastQueue.Enqueue(i);
                        pos = p.Position;
                        if (isRainType)
                        {
                            int off = i * _vertsPerParticle;
                            Color bright = new Color(1f, 1f, 1f, 0.95f);
                            _colors[off] = bright; _colors[off + 1] = bright; _colors[off + 2] = bright; _colors[off + 3] = bright;
                        }
                    }
                    else
                    {
                        p.Position = pos;
                    }
                }
            }

            // Vertices are stored relative to the camera and the mesh object is moved to the
            // camera below, which keeps vertex values small and precise far from the world origin.
            int i4 = i * _vertsPerParticle;
            float wx = pos.x - camPos.x;
            float wy = pos.y - camPos.y;
            float wz = pos.z - camPos.z;

            // A rain quad spans thickness across trailRight and length along the fall direction,
            // both as half-extents: Size 1 and Speed 1 give a streak 0.9 long and 0.11 wide.
            if (isRainType)
            {
                float size      = p.Size * visualAlpha;
                float thickness = _rainThickness * size;
                float length    = p.Speed * _rainLongness * size;

                float rX2 = trX * thickness;
                float rY2 = trY * thickness;
                float rZ2 = trZ * thickness;

                float dX2 = rdX * length;
                float dY2 = rdY * length;
                float dZ2 = rdZ * length;

                // Vertices 0 and 1 sit on the trailing upper end where the texture tapers, 2 and 3
                // on the leading lower end with the rounded, opaque cap.
                _vertices[i4  ].Set(wx - rX2 - dX2, wy - rY2 - dY2, wz - rZ2 - dZ2);
                _vertices[i4+1].Set(wx + rX2 - dX2, wy + rY2 - dY2, wz + rZ2 - dZ2);
                _vertices[i4+2].Set(wx - rX2 + dX2, wy - rY2 + dY2, wz - rZ2 + dZ2);
                _vertices[i4+3].Set(wx + rX2 + dX2, wy + rY2 + dY2, wz + rZ2 + dZ2);
            }
            else
            {
                // Snow and ash use two squares of side Size, one in the camera's right-up plane
                // and one in its forward-up plane, so the flake keeps some area seen at any angle.
                float half = p.Size * 0.5f;
                float hrx  = half * rX, hry  = half * rY, hrz  = half * rZ;
                float hux  = half * uX, huy  = half * uY, huz  = half * uZ;
                float hfx  = half * fX, hfy  = half * fY, hfz  = half * fZ;

                _vertices[i4  ].Set(wx-hrx-hux, wy-hry-huy, wz-hrz-huz);
                _vertices[i4+1].Set(wx+hrx-hux, wy+hry-huy, wz+hrz-huz);
                _vertices[i4+2].Set(wx-hrx+hux, wy-hry+huy, wz-hrz+huz);
                _vertices[i4+3].Set(wx+hrx+hux, wy+hry+huy, wz+hrz+huz);

                _vertices[i4+4].Set(wx-hfx-hux, wy-hfy-huy, wz-hfz-huz);
                _vertices[i4+5].Set(wx+hfx-hux, wy+hfy-huy, wz+hfz-huz);
                _vertices[i4+6].Set(wx-hfx+hux, wy-hfy+huy, wz-hfz+huz);
                _vertices[i4+7].Set(wx+hfx+hux, wy+hfy+huy, wz+hfz+huz);
            }
        }

        // Only rain changes vertex colours during play, so only rain uploads them.
        _particleMesh.SetVertices(_vertices);
        if (isRainType)
        {
            _particleMesh.SetColors(_colors);
        }

        // Moving the mesh object to the camera turns the camera-relative vertices back into world
        // positions.
        _particleMeshGo.transform.position = camPos;

        // Animates active splashes: they rise and settle, grow and fade over their life, then are
        // deactivated for reuse.
        for (int si = 0; si < MAX_SPLASHES; si++)
        {
            ref SplashInstance spl = ref _splashCircularBuffer[si];
            if (spl.IsActive)
            {
                spl.Life -= dt;
                if (spl.Life <= 0f)
                {
                    spl.IsActive = false;
                    spl.GameObject.SetActive(false);
                }
                else
                {
                    // spT runs from 0 to 1 over the life; at 0.5 the splash is raised 0.06,
                    // halfway to its full scale, and alpha is SmoothStep(0.78, 0, 0.5) = 0.39.
                    float spT   = 1f - (spl.Life / spl.MaxLife);
                    float popY  = Mathf.Sin(spT * Mathf.PI) * 0.06f;
                    spl.Transform.position   = spl.BasePosition + new Vector3(0f, popY, 0f);
                    spl.Transform.localScale = Vector3.Lerp(Vector3.one * 0.08f, spl.StartScale, spT);

                    if (spl.Renderer != null)
                    {
                        float alp = Mathf.SmoothStep(0.78f, 0f, spT);
                        Color tc  = new Color(1f, 1f, 1f, alp);
                        // One shared property block supplies each splash's alpha without changing
                        // the shared splash material.
                        _splashPropertyBlock.SetColor(_colorPropID, tc);
                        _splashPropertyBlock.SetColor(_altColorPropID, tc);
                        spl.Renderer.SetPropertyBlock(_splashPropertyBlock);
                    }
                }
            }
        }

        // Fog quads drift along +x with a slight vertical bob and turn to the camera's rotation
        // each frame so they always face it.
        int fc = _fogBillows.Length;
        for (int fi = 0; fi < fc; fi++)
        {
            ref FogData bl = ref _fogBillows[fi];
            if (bl.Transform == null) continue;
            
            Vector3 fPos = bl.Transform.position;
            fPos.x += bl.Speed * dt;
            fPos.y += Mathf.Sin(time * 0.5f + bl.Phase) * 0.05f * dt;
            bl.Transform.position = fPos;
            bl.Transform.rotation = camRot;

            Vector3 toBillow = fPos - camPos;
            // 3600 is 60 squared: a quad more than 60 units from the camera is placed near it
            // again.
            if (toBillow.sqrMagnitude > 3600f) ResetFogPosition(bl.Transform.gameObject);
        }

        if (isRainType)
        {
            // Lightning runs for rain only; a flash starts once the scheduled time passes and no
            // flash is playing.
            if (!_thunderActive && Time.time >= _nextThunderTime)
            {
                // Each directional light keeps its own pre-flash level, so every light returns to
                // its own intensity after the flash.
                _preFlashIntensities.Clear();
                foreach (Light l in _directionalLights) _preFlashIntensities.Add(l != null ? l.intensity : 1f);
                _preFlashAmbient = RenderSettings.ambientLight;
                _thunderActive   = true;
                _thunderStartTime = Time.time;

                if (_thunderAudioSource != null && _thunderClips.Count > 0)
                {
                    // A random clip plays with a random pitch of 0.9 to 1.1 and the volume chosen
                    // from its name.
                    AudioClip tClip = _thunderClips[UnityEngine.Random.Range(0, _thunderClips.Count)];
                    _thunderAudioSource.pitch = UnityEngine.Random.Range(0.90f, 1.10f);
                    float vol = GetThunderVolume(tClip);
                    _thunderAudioSource.PlayOneShot(tClip, vol);
                }
            }

            // Each frame of a flash adds 7 times ThunderCurve to the light and blends ambient
            // toward white; at the curve's peak of 1 the light gains 7.
            if (_thunderActive)
            {
                float elapsed = Time.time - _thunderStartTime;
                float t0      = ThunderCurve(elapsed);
                float boost   = 7f * t0;
                Color newAmb  = Color.Lerp(_preFlashAmbient, Color.white, t0);
                SetLighting(boost, newAmb);

                // After FLASH_DURATION the pre-flash values are set back and the next strike is
                // scheduled 14 to 28 seconds later.
                if (elapsed >= FLASH_DURATION)
                {
                    SetLighting(0f, _preFlashAmbient);
                    _thunderActive   = false;
                    _nextThunderTime = Time.time + UnityEngine.Random.Range(14f, 28f);
                }
            }
        }
    }

    /// <summary>
    /// Sets every recorded directional light to its pre-flash intensity plus a boost and replaces
    /// the ambient colour.
    /// </summary>
    private void SetLighting(float boost, Color ambient)
    {
        int count = _directionalLights.Count;
        for (int i = 0; i < count; i++)
        {
            Light l = _directionalLights[i];
            if (l != null) l.intensity = _preFlashIntensities[i] + boost;
        }
        RenderSettings.ambientLight = ambient;
    }

    /// <summary>
    /// Releases everything the controller created and restores recorded scene values; clearing
    /// _simData first makes any later Update return at once.
    /// </summary>
    public void Destroy()
    {
        _simData = null;
        if (_particleMeshGo != null) { UnityEngine.Object.Destroy(_particleMeshGo); _particleMeshGo = null; }
        if (_particleMesh != null) { UnityEngine.Object.Destroy(_particleMesh); _particleMesh = null; }

        if (_fogBillows != null)
        {
            for (int i = 0; i < _fogBillows.Length; i++)
            {
                if (_fogBillows[i].Transform != null) DestroyGameObject(_fogBillows[i].Transform.gameObject);
            }
            _fogBillows = null;
        }

        if (_splashCircularBuffer != null)
        {
            for (int i = 0; i < MAX_SPLASHES; i++)
            {
                if (_splashCircularBuffer[i].GameObject != null) DestroyGameObject(_splashCircularBuffer[i].GameObject);
            }
            _splashCircularBuffer = null;
        }

        if (_softCircleTex != null) { UnityEngine.Object.Destroy(_softCircleTex); _softCircleTex = null; }
        if (_rainStreakTex != null) { UnityEngine.Object.Destroy(_rainStreakTex); _rainStreakTex = null; }
        if (_snowflakeTex  != null) { UnityEngine.Object.Destroy(_snowflakeTex);  _snowflakeTex  = null; }

        if (_particleMaterial != null) { UnityEngine.Object.Destroy(_particleMaterial); _particleMaterial = null; }
        if (_splashMaterial != null) { UnityEngine.Object.Destroy(_splashMaterial); _splashMaterial = null; }
        if (_fogMaterial != null) { UnityEngine.Object.Destroy(_fogMaterial); _fogMaterial = null; }

        // Each light gets its own first-seen intensity, colour and shadow strength back, which
        // also undoes any flash still in progress.
        foreach (var kvp in _originalIntensities)
        {
            if (kvp.Key != null)
            {
                kvp.Key.intensity = kvp.Value;
                if (_originalColors.TryGetValue(kvp.Key, out var c)) kvp.Key.color = c;
                if (_originalShadowStrength.TryGetValue(kvp.Key, out var ss)) kvp.Key.shadowStrength = ss;
            }
        }

        // Water materials that still exist get all their properties and keywords back from their
        // copies.
        foreach (var kvp in _originalWaterMaterials)
        {
            if (kvp.Key != null) kvp.Key.CopyPropertiesFromMaterial(kvp.Value);
            UnityEngine.Object.Destroy(kvp.Value);
        }
        _originalWaterMaterials.Clear();

        // Each store is restored and emptied; clearing _modifiedMaterials lets a later controller
        // record fresh originals.
        RestoreFloatProperties(_originalBumpScales, "_BumpScale");
        RestoreFloatProperties(_originalNormalScales, "_NormalScale");
        RestoreFloatProperties(_originalDetailNormalScales, "_DetailNormalMapScale");
        RestoreFloatProperties(_originalGlossiness, "_Glossiness");
        RestoreFloatProperties(_originalSmoothness, "_Smoothness");
        RestoreFloatProperties(_originalGlossMapScale, "_GlossMapScale");
        RestoreFloatProperties(_originalMetallic, "_Metallic");
        RestoreFloatProperties(_originalRoughness, "_Roughness");
        _modifiedMaterials.Clear();

        // Ambient and fog settings return to the values captured by FindDirectionalLights.
        RenderSettings.ambientMode = _originalAmbientMode;
        RenderSettings.ambientLight = _originalAmbientColor;
        RenderSettings.ambientIntensity = _originalAmbientIntensity;
        RenderSettings.reflectionIntensity = _originalReflectionIntensity;
        RenderSettings.fog = _originalFog;
        RenderSettings.fogMode = _originalFogMode;
        RenderSettings.fogColor = _originalFogColor;
        RenderSettings.fogDensity = _originalFogDensity;
        
        RestoreGameFogGlobals();

        foreach (GameObject hl in _headlights) { if (hl != null) UnityEngine.Object.Destroy(hl); }
        _headlights.Clear();

        // Both sources are stopped before the host object is destroyed.
        if (_audioHost != null)
        {
            if (_weatherAudioSource != null) _weatherAudioSource.Stop();
            if (_thunderAudioSource != null) _thunderAudioSource.Stop();
            UnityEngine.Object.Destroy(_audioHost); _audioHost = null;
        }
        // Clips are destroyed explicitly because they were created with HideAndDontSave.
        if (_weatherClip != null) { UnityEngine.Object.Destroy(_weatherClip); _weatherClip = null; }
        for (int i = 0; i < _thunderClips.Count; i++)
        {
            if (_thunderClips[i] != null) UnityEngine.Object.Destroy(_thunderClips[i]);
        }
        _thunderClips.Clear();
    }
}

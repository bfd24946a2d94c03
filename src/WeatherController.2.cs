/*
 * Runs one weather session for the active scene. The constructor reads the scene name to classify
 * the map and caches the light, render, fog and material values it will change. For type None it
 * then only restyles lighting; for other types it also builds a camera-following particle mesh, a
 * splash pool, fog quads, a lightning bolt, audio and truck headlights. Update takes the frame
 * delta and does the per-frame work: it drains a capped queue of downward raycasts that give rain
 * drops a landing height, moves every particle, rewrites the shared vertex buffers, animates
 * splashes and fog, and starts and fades thunder strikes. Lighting comes from a weighted random
 * per-map preset where one exists, otherwise from fixed day, evening, dusk, indoor or crane
 * setups. Destroy tears down the created objects and writes the cached originals back.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace WeatherGB
{
    /// <summary>
    /// The scene flags and the map key are set once in the constructor from the scene active at
    /// that moment, so a different scene needs a new instance to be classified again.
    /// </summary>
    public class WeatherController
    {
        // ---- Rain collision ----
        // Each rain drop does one downward raycast. Fire rate is capped so vanilla
        // never gets flooded with raycasts (even with 2k particles).
        private const int MAX_RAYCASTS_PER_FRAME = 64;

        // Particle box around the point in front of the camera. Drops that leave it
        // are recycled back to the top.
        private const float BOX_W        = 55f;   // half-extent, horizontal
        /// <summary>
        /// The box is centred 15 units ahead of the camera and spans from 85 below to 45 above that
        /// centre, 130 units in all. A drop whose offset leaves that height range, or whose X or Z
        /// offset passes ±BOX_W, is recycled.
        /// </summary>
        private const float BOX_H_DOWN   = -85f;  // how far below the box centre we look
        private const float BOX_H_UP     =  45f;  // how far above the box centre we look

        /// <summary>
        /// _type selects the particle shape, the vertices per particle, the sprite, the fog tint,
        /// and whether splashes and automatic thunder happen. None skips every particle-side
        /// object.
        /// </summary>
        private readonly WeatherType _type;
        private readonly TimeOfDay _timeOfDay;
        /// <summary>
        /// Each flag is a substring test on the lowercased scene name, so the word can appear
        /// anywhere in the name.
        /// </summary>
        private readonly bool _isGirders;
        private readonly bool _isLighthouse;
        private readonly bool _isCrane;
        private readonly bool _isTrawler;
        /// <summary>
        /// _isIndoor sends lighting down the indoor path before any map preset is tried, both in
        /// the constructor and in ApplyTimeOfDayLighting.
        /// </summary>
        private readonly bool _isIndoor;
        private readonly bool _isSubway;

        /// <summary>
        /// Lowercased scene name. Later lighting code tests it with Contains for maps that have no
        /// flag of their own, such as wheel, train, truck, tower, elevator and menu.
        /// </summary>
        private readonly string _sceneName;
        /// <summary>
        /// Chooses one preset table (blimp, roof, lighthouse, trawler, wheel or buoy). It is null
        /// for other maps, which then get the fixed time-of-day setups.
        /// </summary>
        private string _mapKey;

        // Rain "death" animation: instead of popping out of existence, a drop that
        // has found a surface sits just above its splash point while it shrinks and
        // fades. After that it is recycled back to the top of the box.
        private const float RAIN_DEATH_DURATION = 0.32f; // seconds of the death fade
        /// <summary>
        /// The same 0.32 s is also used as the splash life in TriggerSplash, so a drop's fade and
        /// its splash ring end together.
        /// </summary>
        private const float RAIN_DEATH_LIFT     = 0.22f; // units above the surface while dying

        // ---- Flash, lighting, material and post-processing tunables ----
        private const float FLASH_DURATION = 1.2f;
        /// <summary>
        /// Interior surface tweaks move gloss, metal and roughness 30% of the way from each
        /// material's cached original toward the target. The outdoor weathering pass uses its own
        /// 0.75 instead.
        /// </summary>
        private const float MATERIAL_BLEND = 0.3f;
        /// <summary>
        /// Shadow strengths go through Mathf.Clamp01 in ApplyShadowStrength. Night and indoor
        /// values stay just under full strength.
        /// </summary>
        private const float SHADOW_DAY = 1f;
        private const float SHADOW_EVENING = 1f;
        private const float SHADOW_NIGHT = 0.95f;
        private const float SHADOW_INDOOR = 0.95f;
        /// <summary>
        /// Floor for QualitySettings.shadowDistance while weather is applied; a larger stock
        /// distance is kept as is.
        /// </summary>
        private const float MIN_SHADOW_DISTANCE = 120f;
        /// <summary>
        /// Evening multiplier on sun intensity. It applies both to preset values and to the fixed
        /// evening setup: a preset 0.8 becomes 2.28, and the fixed 0.65 becomes about 1.85.
        /// </summary>
        private const float EVENING_SUN_BOOST = 2.85f;
        /// <summary>
        /// Weight of a favored evening preset against 1 for every other preset. Roof evening has
        /// two presets, so City Sunset is picked 12 times in 13.
        /// </summary>
        private const float FAVORED_VARIANT_WEIGHT = 12f;
        /// <summary>
        /// AO values are written by reflection into any post-processing component or MonoBehaviour
        /// whose type name mentions occlusion.
        /// </summary>
        private const float AO_INTENSITY = 3.75f;
        private const float AO_RADIUS = 0.16f;
        private const float AO_DIRECT_LIGHTING_STRENGTH = 1f;
        /// <summary>
        /// Targets for colour grading, bloom, vignette, chromatic aberration and grain.
        /// ApplyPrettyEffect writes them to components whose type names match.
        /// </summary>
        private const float PRETTY_EXPOSURE = 0.07f;
        private const float PRETTY_CONTRAST = 0.34f;
        private const float PRETTY_SATURATION = 0.18f;
        private const float PRETTY_BLOOM_INTENSITY = 0.42f;
        private const float PRETTY_BLOOM_THRESHOLD = 1.08f;
        private const float PRETTY_BLOOM_SCATTER = 0.66f;
        private const float PRETTY_VIGNETTE = 0.36f;
        private const float PRETTY_VIGNETTE_SMOOTHNESS = 0.42f;
        private const float PRETTY_CHROMATIC = 0.16f;
        private const float PRETTY_GRAIN = 0.045f;

        // Shader property IDs, cached once so the per-frame property block never
        // re-runs Shader.PropertyToID. Materials may use either naming convention.
        private static readonly int _colorPropID    = Shader.PropertyToID("_Color");
        private static readonly int _altColorPropID = Shader.PropertyToID("_BaseColor");
        // Particle / fog / splash / bolt materials never assign _BaseMap, so their
        // main texture lives in _MainTex (Sprites/Default convention).
        private static readonly int _mainTexPropID    = Shader.PropertyToID("_MainTex");
        private static readonly int _altMainTexPropID = Shader.PropertyToID("_BaseMap");

        // The game's own sky/fog shader globals.
        private static readonly int idSkyColorProp = Shader.PropertyToID("_SkyColor");
        /// <summary>
        /// These globals are read once by CacheGameFogGlobals before anything writes them, set
        /// through SetGameFog, and written back by RestoreGameFogGlobals.
        /// </summary>
        private static readonly int idFogColorProp = Shader.PropertyToID("_FogColor");
        private static readonly int idFogLightScatterIntensityProp = Shader.PropertyToID("_FogLightScatterIntensity");
        private static readonly int idSkyFogElevationProp = Shader.PropertyToID("_SkyFogElevation");
        private static readonly int idSkyFogMaxDepthProp = Shader.PropertyToID("_SkyFogMaxDepth");
        private static readonly int idGroundFogElevationProp = Shader.PropertyToID("_GroundFogElevation");
        private static readonly int idGroundFogMaxDepthProp = Shader.PropertyToID("_GroundFogMaxDepth");

        /// <summary>
        /// Key directional light chosen by PickSun. Only this light is re-rotated each frame unless
        /// ROTATE_ALL_DIRECTIONALS is true.
        /// </summary>
        private Light _sunLight;
        /// <summary>
        /// Holds the jittered and clamped rotation from ApplySunRotation; MaintainSunRotation
        /// reapplies it every frame.
        /// </summary>
        private Quaternion _sunWorldRot;
        /// <summary>
        /// Set once a rotation has been applied; cleared in Destroy before the original rotations
        /// are written back.
        /// </summary>
        private bool _sunRotLocked;
        /// <summary>
        /// While this is false, only the key sun is rotated. Intensity and colour changes still
        /// reach every directional light.
        /// </summary>
        private static readonly bool ROTATE_ALL_DIRECTIONALS = false;
        // Slight per-visit variance so successive visits don't always match to the
        // degree. Random range plus-or-minus this many degrees.
        private const float SUN_JITTER_PITCH = 4f;
        /// <summary>
        /// For example, a preset pitch of 10 lands between 6 and 14 degrees, and a yaw of 245 lands
        /// between 233 and 257.
        /// </summary>
        private const float SUN_JITTER_YAW = 12f;

        // Buoy beacon. Stock range/intensity is too small to read at night, so it's
        // boosted and forced on.
        private Light _buoyBeacon;
        /// <summary>
        /// Beacon originals, captured by FindBuoyBeacon and written back in Destroy.
        /// </summary>
        private float _origBeaconRange;
        private float _origBeaconIntensity;
        private bool _origBeaconEnabled;
        /// <summary>
        /// Beacon range while weather is applied, at every time of day. The night and evening
        /// intensities are floors, so a brighter stock beacon keeps its own value.
        /// </summary>
        private const float BEACON_RANGE = 202f;
        private const float BEACON_EVENING_INTENSITY = 3f;
        private const float BEACON_NIGHT_INTENSITY = 6f;

        // ---- Snow/rain simulation data ----
        private ParticleSimData[] _simData;
        /// <summary>
        /// Holds nine drifting fog quads for rain and ash, and none for snow. A slot stays default,
        /// with a null Transform, if its quad could not be made.
        /// </summary>
        private FogData[] _fogBillows;

        // Unity mesh containing a dynamic batch of custom-sized billboard particles
        private GameObject _particleMeshGo;
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Mesh _particleMesh;
        /// <summary>
        /// Particle i owns the entries from i*_vertsPerParticle onward in these arrays. UVs and
        /// triangles are written once; Update rewrites positions every frame and, for rain only,
        /// the colors.
        /// </summary>
        private Vector3[] _vertices;
        private Vector2[] _uvs;
        private Color[] _colors;
        private int[] _triangles;

        // Disk cache of the shader name that worked last time
        private string _cachedShaderName = "Sprites/Default";
        /// <summary>
        /// Path of Cache.dat, or null if the cache folder could not be set up, in which case
        /// SaveShaderToDiskCache does nothing. The cached name starts as the first fallback and is
        /// replaced by any 'Shader:' line in that file.
        /// </summary>
        private string _cacheFilePath;
        /// <summary>
        /// 4 for rain (one streak quad); 8 for snow and ash (two crossed quads). Must be set before
        /// InitializeDynamicMesh sizes the buffers.
        /// </summary>
        private int _vertsPerParticle;

        // Splashes
        /// <summary>
        /// Fixed-size circular buffer of splash particles, reused instead of allocated.
        /// </summary>
        private SplashInstance[] _splashCircularBuffer;
        /// <summary>
        /// Wraps at MAX_SPLASHES, so the 33rd splash reuses the slot of the 1st, even if that
        /// splash is still fading.
        /// </summary>
        private int _nextSplashIndex = 0;
        private const int MAX_SPLASHES = 32;

        // Cached reference to main camera to avoid repeated Camera.main lookups
        private Camera _mainCamera;
        /// <summary>
        /// Re-read from Camera.main in Update while the camera is null. FireLightning re-parents
        /// the bolt when the camera's transform changes.
        /// </summary>
        private Transform _mainCameraTransform;

        // Shared textures & materials
        private Texture2D _softCircleTex;
        private Texture2D _rainStreakTex;
        private Texture2D _snowflakeTex;
        /// <summary>
        /// All three materials use the one shader returned by FindSafeShader. They are created
        /// hide-and-don't-save and destroyed in Destroy.
        /// </summary>
        private Material _particleMaterial;
        private Material _splashMaterial;
        private Material _fogMaterial;
        /// <summary>
        /// One block is refilled and passed to each active splash renderer every frame, instead of
        /// one block per splash.
        /// </summary>
        private MaterialPropertyBlock _splashPropertyBlock;

        // ---- Lightning ----
        // The bolt is a CAMERA-PARENTED mesh: a flash of jagged plasma that branches
        // into several forks, each ribbon tapering toward its tips. Two layered
        // channels give the soft violet-blue corona plus a razor-bright core.
        //
        // The plasma is answered by an ACTUAL light: a point light moves to the strike
        // and its energy pulses in sync, so surfaces glow during the discharge.
        private GameObject    _boltGo;           // weather_lightning, child of camera
        private MeshFilter    _boltFilter;
        private MeshRenderer  _boltRenderer;
        private Mesh          _boltMesh;
        private Material      _boltMat;
        private Light         _boltLight;        // point_light: the plasma light
        private Texture2D     _boltLineTex;      // 32x4 horizontal light profile
        /// <summary>
        /// Accumulates frame time toward the next re-jitter; reset to 0 on every strike.
        /// </summary>
        private float         _boltAnimTimer;
        /// <summary>
        /// Makes SetBoltIntensity log only the first visible curve value for this instance.
        /// </summary>
        private bool          _boltIntensityLogged;

        // Intra-stroke regeneration cadence.
        private const float BOLT_ANIM_INTERVAL = 0.06f; // 16.7 fps

        // Corona and core colours of the plasma.
        private static readonly Color BOLT_GLOW = new Color(0.4f, 0.58f, 1f); // cool corona
        private static readonly Color BOLT_CORE = new Color(0.97f, 0.99f, 1f); // hot white core

        // Working list for the live skeleton.
        private readonly List<BoltSkeleton> _boltSkeletons = new List<BoltSkeleton>();
        // One strike's single combined mesh — readonly lists, so Clear()+Add()
        // reuses their grown buffers instead of allocating.
        private readonly List<Vector3> _gv   = new List<Vector3>(4096);
        private readonly List<Vector2> _guv  = new List<Vector2>(4096);
        private readonly List<Color>   _gcol = new List<Color>(4096);
        private readonly List<int>     _gtri = new List<int>(8192);
        // Fractal subdivision ping-pong buffers and a free pool for polylines that are
        // still referenced by _activePolys, so regeneration allocates nothing per frame.
        private readonly List<Vector3> _fractA = new List<Vector3>(64);
        private readonly List<Vector3> _fractB = new List<Vector3>(64);
        private readonly List<List<Vector3>> _freePolys = new List<List<Vector3>>();
        /// <summary>
        /// Every list handed out by GetPoly is tracked here until ReleasePolys clears it and moves
        /// it to _freePolys.
        /// </summary>
        private readonly List<List<Vector3>> _activePolys = new List<List<Vector3>>(64);

        // ---- Lights / atmosphere originals ----
        private readonly List<Light> _directionalLights = new List<Light>();
        /// <summary>
        /// Per-light originals keyed by the Light. They are written on the first sight of a light,
        /// and Destroy writes them back onto every key that still exists.
        /// </summary>
        private readonly Dictionary<Light, Quaternion> _originalRotations = new Dictionary<Light, Quaternion>();
        private readonly Dictionary<Light, float> _originalIntensities = new Dictionary<Light, float>();
        private readonly Dictionary<Light, Color> _originalColors = new Dictionary<Light, Color>();
        private readonly Dictionary<Light, float> _originalShadowStrength = new Dictionary<Light, float>();
        private readonly Dictionary<Light, LightShadows> _originalShadowType = new Dictionary<Light, LightShadows>();
        /// <summary>
        /// Ends up holding the intensity of the last directional light that FindDirectionalLights
        /// cached.
        /// </summary>
        private float _originalLightIntensity = 1.1f;
        /// <summary>
        /// These defaults are overwritten from the live settings in FindDirectionalLights before
        /// any lighting is changed.
        /// </summary>
        private float _originalShadowDistance = 150f;
        private float _originalAmbientIntensity = 1f;
        private float _originalReflectionIntensity = 1f;
        private Color _originalAmbientColor;
        private AmbientMode _originalAmbientMode;
        private bool _originalFog;
        private FogMode _originalFogMode;
        private Color _originalFogColor;
        private float _originalFogDensity;
        /// <summary>
        /// Makes FindDirectionalLights run once, and gates the shadow-distance restore in Destroy.
        /// </summary>
        private bool _lightsCached;
        /// <summary>
        /// Marks materials already touched by either surface pass, so each material is changed at
        /// most once per instance.
        /// </summary>
        private readonly HashSet<Material> _modifiedMaterials = new HashSet<Material>();
        /// <summary>
        /// Water originals are full material copies. Destroy replays each one with
        /// CopyPropertiesFromMaterial and then destroys the copy.
        /// </summary>
        private readonly Dictionary<Material, Material> _originalWaterMaterials = new Dictionary<Material, Material>();
        // Originals for the interior + surface material tweaks. Cached per material
        // on first touch so Destroy can restore everything.
        private readonly Dictionary<Material, float> _originalBumpScales = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalNormalScales = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalDetailNormalScales = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalGlossiness = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalSmoothness = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalGlossMapScale = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalMetallic = new Dictionary<Material, float>();
        private readonly Dictionary<Material, float> _originalRoughness = new Dictionary<Material, float>();

        // Game-level fog globals, cached so Destroy restores them.
        private Color _origGameSkyColor;
        private Color _origGameFogColor;
        private float _origGameScatter;
        private float _origGameSkyFogElevation;
        private float _origGameSkyFogMaxDepth;
        private float _origGameGroundFogElevation;
        private float _origGameGroundFogMaxDepth;

        // Pre-flash values captured at flash start so a second strike landing during
        // the fade doesn't capture the already-elevated lighting as the new baseline.
        private readonly List<float> _preFlashIntensities = new List<float>();
        /// <summary>
        /// _preFlashIntensities lines up index for index with _directionalLights. SetLighting reads
        /// entry i for light i, so both lists must have the same length.
        /// </summary>
        private Color _preFlashAmbient = Color.white;

        // ---- Thunder ----
        private bool _thunderActive;
        /// <summary>
        /// Reset on every strike, so a strike landing during a fade restarts the flash curve from
        /// zero.
        /// </summary>
        private float _thunderStartTime;
        /// <summary>
        /// Time of the next automatic rain strike. It is pushed 14 to 28 s ahead on each strike,
        /// and again when a flash ends.
        /// </summary>
        private float _nextThunderTime;
        /// <summary>
        /// Clips loaded from the Mods folder; one is picked at random for each strike.
        /// </summary>
        private readonly List<AudioClip> _thunderClips = new List<AudioClip>();
        private GameObject _audioHost;
        /// <summary>
        /// Headlights spawned on truck maps. They are parented into the scene and destroyed in
        /// Destroy.
        /// </summary>
        private readonly List<GameObject> _headlights = new List<GameObject>();
        private AudioSource _weatherAudioSource;
        private AudioSource _thunderAudioSource;
        private AudioClip _weatherClip;

        // ---- Tunables ----
        private readonly float _rainSpeed = 40f;
        /// <summary>
        /// Rain falls at 40 units per second times each drop's 0.91 to 1.13 speed factor. Thickness
        /// and length are half-extents scaled by drop size: at size 1 and speed 1 a streak is 0.11
        /// units wide and 0.9 long.
        /// </summary>
        private readonly float _rainThickness = 0.055f;
        private readonly float _rainLongness = 0.45f;
        /// <summary>
        /// With 2100 particles, rain uses 2100 × 4 = 8400 vertices; snow or ash uses 2100 × 8 =
        /// 16800.
        /// </summary>
        private readonly int _particleCount = 2100;

        // FIFO queue of particle indices waiting for a terrain/building raycast. Each
        // rain drop is enqueued when it recycles to the top; if nothing below is a valid
        // surface its HasCollisionPoint stays false.
        // A bounded queue (one entry per particle) avoids an O(N) List.RemoveAt(0) shift.
        private readonly Queue<int> _raycastQueue = new Queue<int>();

        // Pre-sized scratch buffer for the non-allocating Physics.RaycastNonAlloc.
        private readonly RaycastHit[] _raycastBuffer = new RaycastHit[8];

        /// <summary>
        /// Order matters here. Lights and fog globals are cached before any lighting or fog is
        /// written, and the shared materials exist before the particle mesh and fog quads that use
        /// them.
        /// </summary>
        public WeatherController(WeatherType type, TimeOfDay tod)
        {
            _type = type; _timeOfDay = tod;
            // The first automatic strike comes 12 to 25 s after construction; later gaps are 14 to
            // 28 s.
            _nextThunderTime = Time.time + UnityEngine.Random.Range(12f, 25f);
            _mainCamera = Camera.main;
            // With no camera, both fields stay null and Update retries Camera.main every frame.
            _mainCameraTransform = (_mainCamera != null) ? _mainCamera.transform : null;

            // Every scene test below runs on this lowercased name, so matching is a
            // case-insensitive substring search.
            string lower = SceneManager.GetActiveScene().name.ToLower();
            _sceneName = lower;
            _isGirders = lower.Contains("girders");
            _isLighthouse = lower.Contains("lighthouse");
            _isCrane = lower.Contains("crane");
            _isTrawler = lower.Contains("trawler");
            _isSubway = lower.Contains("subway");
            // Indoor means any of these words anywhere in the name, or a subway scene.
            _isIndoor = lower.Contains("incinerator") || lower.Contains("chute") || lower.Contains("grind")
                     || lower.Contains("meat")        || lower.Contains("vent")  || lower.Contains("fan")
                     || lower.Contains("ring")        || _isSubway               || lower.Contains("aquarium");
            _mapKey = DetectMapKey(lower);

            // Rain uses one 4-vertex streak quad per particle; snow and ash use two crossed quads.
            _vertsPerParticle = (_type == WeatherType.Rain) ? 4 : 8;

            // Caches every directional light's originals (restored in Destroy) and
            // picks the key sun. The buoy beacon search runs its own scan.
            FindDirectionalLights();
            // Only the buoy map looks for a beacon. The search runs before ApplyTimeOfDayLighting,
            // which applies the boost.
            if (_mapKey == "buoy") FindBuoyBeacon();

            // Must run before any SetGameFog call, so that Destroy restores the game's own values.
            CacheGameFogGlobals();

            // Lighting-only path: no particles, materials, lightning or audio are built, and
            // _simData stays null.
            if (_type == WeatherType.None)
            {
                // Subway: drop the scene's reflection probes, strengthen normal maps
                // without touching surface gloss, and keep its own lighting.
                if (_isSubway)
                {
                    // Subway also skips ApplyAtmosphericSettings and all time-of-day lighting,
                    // keeping the scene's own lights.
                    RemoveSubwayReflectionProbes();
                    ApplyInteriorMaterialTweaks(1.2f, false);
                    EnhancePostProcessing();
                    return;
                }
                // Sets flat ambient, the post-processing boost and the AO globals before the
                // indoor or time-of-day lighting.
                ApplyAtmosphericSettings();
                if (_isIndoor)
                {
                    // Indoor: dim warm lighting, normal maps set to 1.6, surfaces blended 30%
                    // toward satin, then return without any time-of-day lighting.
                    ApplyIndoorLighting(1f);
                    ApplyInteriorMaterialTweaks(1.6f, true);
                    return;
                }
                ApplyTimeOfDayLighting();
            }
            else
            {
                // Loads the cached shader name before SetupSharedMaterials calls FindSafeShader.
                InitializeDiskCache();

                // Needed by SetupSharedMaterials, which binds it to the splash and fog materials.
                _softCircleTex = CreateSoftCircleTexture();
                _splashPropertyBlock = new MaterialPropertyBlock();

                // The particle, splash and fog materials must exist before InitializeDynamicMesh
                // and CreateFogBillow assign them.
                SetupSharedMaterials();
                // Builds the hidden, camera-parented bolt. If this fails, strikes still run the
                // lighting flash and audio but draw no bolt.
                InitLightning();
                // Water and roof-like surfaces are changed before the atmosphere and time-of-day
                // lighting.
                ApplyOutdoorSceneTweaks();
                ApplyAtmosphericSettings();
                // Lighthouse scenes get no audio host, so they have no loop and no thunder sound.
                SetupAudio();

                InitializeDynamicMesh();

                // Each particle gets fixed random traits here; only its position and collision
                // fields change later.
                _simData = new ParticleSimData[_particleCount];

                // Same box centre that Update uses: 15 units along the camera's forward, or the
                // world origin if there is no camera.
                Vector3 boxCenter = (_mainCamera != null) ? _mainCameraTransform.position + _mainCameraTransform.forward * 15f : Vector3.zero;
                for (int i = 0; i < _particleCount; i++)
                {
                    _simData[i] = new ParticleSimData
                    {
                        Speed = UnityEngine.Random.Range(0.91f, 1.13f),
                        SinOffset = UnityEngine.Random.Range(0f, 100f),
                        Size = _type == WeatherType.Snow ? UnityEngine.Random.Range(0.16f, 0.32f) :
                               _type == WeatherType.Rain ? UnityEngine.Random.Range(0.85f, 1.25f) : UnityEngine.Random.Range(0.08f, 0.18f),
                        SwayPhaseX = UnityEngine.Random.Range(0f, 100f),
                        SwayPhaseZ = UnityEngine.Random.Range(0f, 100f),
                        SwayFreqX = UnityEngine.Random.Range(0.8f, 1.5f),
                        SwayFreqZ = UnityEngine.Random.Range(0.8f, 1.5f),
                        RollRotation = UnityEngine.Random.Range(0f, 360f),
                        DeathTimer = 0f
                    };

                    // Startup placement uses the full height range, so the first frame is already
                    // filled instead of every drop starting at the top.
                    ResetParticleSimulation(ref _simData[i], boxCenter, true);

                    if (_type == WeatherType.Rain)
                    {
                        // Every rain drop is queued for its first landing raycast. At 64 casts per
                        // frame, the 2100 entries take 33 frames (2100 / 64 = 32.8); until a
                        // drop's cast runs, it falls to the box floor.
                        _raycastQueue.Enqueue(i);
                    }
                }

                // Slots start empty; TriggerSplash creates each slot's quad on first use.
                _splashCircularBuffer = new SplashInstance[MAX_SPLASHES];
                for (int i = 0; i < MAX_SPLASHES; i++)
                {
                    _splashCircularBuffer[i] = new SplashInstance();
                }

                // Snow gets no fog billows; rain and ash get nine.
                int billowCount = _type == WeatherType.Snow ? 0 : 9;
                _fogBillows = new FogData[billowCount];
                for (int i = 0; i < billowCount; i++)
                {
                    GameObject b = CreateFogBillow();
                    // A failed quad leaves a default FogData whose null Transform is skipped by
                    // Update and Destroy.
                    if (b != null)
                    {
                        _fogBillows[i] = new FogData
                        {
                            Transform = b.transform,
                            Speed = UnityEngine.Random.Range(0.3f, 0.6f),
                            Phase = UnityEngine.Random.Range(0f, 10f)
                        };
                    }
                }

                // Does nothing unless the scene name contains "truck".
                SpawnHeadlights();
                // Lighting is applied last, after every scene tweak, so its values are the final
                // ones.
                ApplyTimeOfDayLighting();
            }
        }

        /// <summary>
        /// Creates UserData/WeatherGB beside the game's data folder and reads any cached shader
        /// name from it. Every I/O failure is swallowed and leaves the default name in place.
        /// </summary>
        private void InitializeDiskCache()
        {
            try
            {
                string cacheDir = Path.Combine(Application.dataPath, "..", "UserData", "WeatherGB");
                if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);
                _cacheFilePath = Path.Combine(cacheDir, "Cache.dat");

                if (File.Exists(_cacheFilePath))
                {
                    string[] lines = File.ReadAllLines(_cacheFilePath);
                    // Substring(7) drops the "Shader:" prefix. When several such lines exist, the
                    // last one wins.
                    foreach (string line in lines) if (line.StartsWith("Shader:")) _cachedShaderName = line.Substring(7).Trim();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites the whole file with one shader line and one save-time line; failures are
        /// ignored.
        /// </summary>
        private void SaveShaderToDiskCache(string shaderName)
        {
            try
            {
                if (string.IsNullOrEmpty(_cacheFilePath)) return;
                File.WriteAllText(_cacheFilePath, $"Shader:{shaderName}\nSavedAt:{DateTime.UtcNow}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tries the cached name first, then the fixed fallbacks in order. The first fallback found
        /// is remembered and saved to disk. The final lookup can return null.
        /// </summary>
        private Shader FindSafeShader()
        {
            Shader s = Shader.Find(_cachedShaderName);
            if (s != null) return s;

            string[] names = { "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent" };
            foreach (var n in names)
            {
                Shader fb = Shader.Find(n);
                if (fb != null && fb.name != "")
                {
                    // Remembering the found name means later calls in this instance, such as
                    // CreateBoltMaterial, hit it on the first Shader.Find.
                    _cachedShaderName = fb.name;
                    SaveShaderToDiskCache(fb.name);
                    return fb;
                }
            }
            return Shader.Find("Internal-Colored");
        }

        /// <summary>
        /// Picks the particle sprite by type (the streak for rain, the soft flake for snow and ash)
        /// and builds the three shared materials on one shader.
        /// </summary>
        private void SetupSharedMaterials()
        {
            Shader safeShader = FindSafeShader();

            // Generate sprite texture
            Texture2D spriteTex;
            if (_type == WeatherType.Rain)
            {
                _rainStreakTex = CreateRainStreakTexture();
                spriteTex = _rainStreakTex;
            }
            else
            {
                _snowflakeTex = CreateSnowflakeTexture();
                spriteTex = _snowflakeTex;
            }

            _particleMaterial = new Material(safeShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _particleMaterial.SetTexture(_mainTexPropID, spriteTex);
            _particleMaterial.SetTexture(_altMainTexPropID, spriteTex);

            _splashMaterial = new Material(safeShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _splashMaterial.SetTexture(_mainTexPropID, _softCircleTex);
            _splashMaterial.SetTexture(_altMainTexPropID, _softCircleTex);

            _fogMaterial = new Material(safeShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Fog tint priority: snow first, then night, then evening, then rain by day, then ash
            // by day. Alpha stays between 0.12 and 0.18, so the billows stay faint.
            Color fogCol = _type == WeatherType.Snow ? new Color(0.9f, 0.82f, 0.85f, 0.12f) :
                           (_timeOfDay == TimeOfDay.Night ? new Color(0.02f, 0.03f, 0.08f, 0.18f) :
                           (_timeOfDay == TimeOfDay.Evening ? new Color(0.42f, 0.3f, 0.18f, 0.12f) :
                           (_type == WeatherType.Rain ? new Color(0.08f, 0.12f, 0.22f, 0.12f) : new Color(0.12f, 0.08f, 0.06f, 0.12f))));
            _fogMaterial.SetTexture(_mainTexPropID, _softCircleTex);
            _fogMaterial.SetTexture(_altMainTexPropID, _softCircleTex);
            _fogMaterial.SetColor(_colorPropID, fogCol);
            _fogMaterial.SetColor(_altColorPropID, fogCol);
        }

        /// <summary>
        /// Builds a 32×32 white disc. Alpha falls from 1 at the centre to 0 at radius 16 along a
        /// 1.8 power curve; 8 px from the centre gives 0.5^1.8 ≈ 0.29, and the corners are 0.
        /// </summary>
        private Texture2D CreateSoftCircleTexture()
        {
            int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            float center = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    float alpha = Mathf.Clamp01(1f - (dist / center));
                    alpha = Mathf.Pow(alpha, 1.8f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a 16×128 white streak. Across X, alpha follows an elliptical profile whose
        /// half-width depends on the row's taper; along Y, brightness scales with sqrt(fy), so rows
        /// near V=1 are brightest.
        /// </summary>
        private Texture2D CreateRainStreakTexture()
        {
            int w = 16, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < h; y++)
            {
                float fy = y / (h - 1f);
                float taper;
                // The top 18% of rows round off with a quarter-circle cap, the bottom 45% narrow
                // with a 0.55 power, and the middle keeps full width. At fy = 0.25 the taper is
                // (0.25/0.45)^0.55 ≈ 0.72, giving a half-width of about 0.33.
                if (fy > 0.82f)
                {
                    float t = (fy - 0.82f) / 0.18f;
                    taper = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                }
                else if (fy < 0.45f)
                {
                    taper = Mathf.Pow(fy / 0.45f, 0.55f);
                }
                else
                {
                    taper = 1f;
                }
                // Makes the low end of the streak faint: alpha scales by 0.5 at a quarter of the
                // height and by 1 at the top row.
                float flare = Mathf.Pow(fy, 0.5f);
                float hw = taper * 0.45f;
                for (int x = 0; x < w; x++)
                {
                    // fx is the distance from the column centre, in 0..0.5. Inside the half-width,
                    // alpha follows sqrt(1 − r²), where r is the distance as a fraction of the
                    // half-width.
                    float fx = Mathf.Abs((x / (w - 1f)) - 0.5f);
                    float a = 0f;
                    // The hw test skips rows whose taper is 0, which are the very first and last
                    // rows, leaving them fully clear.
                    if (fx < hw && hw > 0.0001f)
                    {
                        float r = fx / hw;
                        a = Mathf.Sqrt(Mathf.Max(0f, 1f - r * r)) * flare;
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a 32×32 round flake: linear falloff raised to 1.4, then multiplied by
        /// SmoothStep(0, 0.15, alpha), so alphas below 0.15 drop toward zero faster and the rim
        /// ends sooner.
        /// </summary>
        private Texture2D CreateSnowflakeTexture()
        {
            int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };
            // (size − 1) / 2 = 15.5 puts the centre between pixels, so the disc is symmetric
            // across all 32 columns and rows.
            float center = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1f - dist);
                    alpha = Mathf.Pow(alpha, 1.4f);
                    alpha *= Mathf.SmoothStep(0f, 0.15f, alpha);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            return tex;
        }

        // Builds the single mesh all rain drops or snowflakes are packed into, plus the
        // MeshFilter/MeshRenderer that draw it as one mesh. U/V and triangles are filled
        // once here and never rewritten; only the vertex positions and colors change per
        // frame. Called once at startup once _vertsPerParticle and _particleCount are set.
        private void InitializeDynamicMesh()
        {
            _particleMeshGo = new GameObject("WeatherMeshSystem")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _meshFilter = _particleMeshGo.AddComponent<MeshFilter>();
            _meshRenderer = _particleMeshGo.AddComponent<MeshRenderer>();
            // Needs _particleMaterial, so SetupSharedMaterials must already have run.
            _meshRenderer.sharedMaterial = _particleMaterial;
            _meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _meshRenderer.receiveShadows = false;

            _particleMesh = new Mesh { name = "DynamicWeatherMesh", hideFlags = HideFlags.HideAndDontSave };
            // Hints to Unity that this mesh's vertex data is rewritten every frame.
            _particleMesh.MarkDynamic();

            int totalVertices = _particleCount * _vertsPerParticle;
            int quadsPerParticle = _vertsPerParticle / 4; // 1 for rain, 2 for snow
            // Six indices per quad: the 2100 rain quads need 12600 indices, and the 4200 snow or
            // ash quads need 25200.
            int totalTriangles = _particleCount * quadsPerParticle * 6;

            _vertices = new Vector3[totalVertices];
            _uvs = new Vector2[totalVertices];
            _colors = new Color[totalVertices];
            _triangles = new int[totalTriangles];

            // Ash gets a semi-transparent orange. Rain's 0.95 alpha matches the value Update
            // writes back after a death fade.
            Color particleColor = _type == WeatherType.Snow ? new Color(1f, 1f, 1f, 0.92f) :
                                  _type == WeatherType.Rain ? new Color(1f, 1f, 1f, 0.95f) : new Color(0.95f, 0.48f, 0.12f, 0.65f);

            int totalQuads = _particleCount * quadsPerParticle;
            for (int q = 0; q < totalQuads; q++)
            {
                // Quad q owns vertices 4q to 4q+3 and indices 6q to 6q+5. A snow particle i
                // therefore owns quads 2i and 2i+1, which matches Update's i*8 vertex base.
                int vi = q * 4;
                int ti = q * 6;

                // U/V are fixed for every drop, so they're filled once here.
                _uvs[vi] = new Vector2(0, 0);
                _uvs[vi + 1] = new Vector2(1, 0);
                _uvs[vi + 2] = new Vector2(0, 1);
                _uvs[vi + 3] = new Vector2(1, 1);
                _colors[vi] = particleColor;
                _colors[vi + 1] = particleColor;
                _colors[vi + 2] = particleColor;
                _colors[vi + 3] = particleColor;
                // Triangles (0,2,1) and (2,3,1) split the quad. Update places vertex 0 at
                // −side/−up, 1 at +side/−up, 2 at −side/+up and 3 at +side/+up, so the fixed UVs
                // line up with those corners.
                _triangles[ti] = vi;
                _triangles[ti + 1] = vi + 2;
                _triangles[ti + 2] = vi + 1;
                _triangles[ti + 3] = vi + 2;
                _triangles[ti + 4] = vi + 3;
                _triangles[ti + 5] = vi + 1;
            }

            _particleMesh.SetVertices(_vertices);
            _particleMesh.SetUVs(0, _uvs);
            _particleMesh.SetColors(_colors);
            _particleMesh.SetTriangles(_triangles, 0);

            // Vertices are camera-relative and the object moves with the camera, so a huge fixed
            // bounds keeps the mesh from being culled without recomputing bounds each frame.
            _particleMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 60000f);
            _meshFilter.sharedMesh = _particleMesh;
        }


        // Creates the lightning mesh, material, point light and supporting textures.
        // Must run once at startup before any lightning strike can be triggered.
        // Anchors _boltGo to the main camera, uses _boltLineTex as the bright-spine /
        // half-transparent-edge profile across the rendered bolt quad.
        private void InitLightning()
        {
            try
            {
                // The constructor may have found no camera, so there is one more lookup here
                // before giving up.
                if (_mainCamera == null)
                {
                    _mainCamera = Camera.main;
                    _mainCameraTransform = (_mainCamera != null) ? _mainCamera.transform : null;
                }
                if (_mainCamera == null || _mainCameraTransform == null)
                {
                    MelonLogger.Error("[WeatherGB] InitLightning: no camera.");
                    return;
                }

                // The texture is built first because CreateBoltMaterial binds it.
                _boltLineTex = CreateBoltLineTexture();

                _boltGo = new GameObject("WeatherLightning");
                _boltGo.layer = 0;
                _boltFilter = _boltGo.AddComponent<MeshFilter>();
                _boltRenderer = _boltGo.AddComponent<MeshRenderer>();
                _boltRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _boltRenderer.receiveShadows = false;
                _boltRenderer.lightProbeUsage = LightProbeUsage.Off;
                _boltRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _boltRenderer.allowOcclusionWhenDynamic = false;
                _boltRenderer.enabled = true;

                _boltMat = CreateBoltMaterial();
                // On this failure _boltGo exists but has no mesh. FireLightning then returns early
                // because _boltMesh is null.
                if (_boltMat == null)
                {
                    MelonLogger.Error("[WeatherGB] InitLightning: no material.");
                    return;
                }
                _boltRenderer.sharedMaterial = _boltMat;

                _boltMesh = new Mesh { name = "LightningMesh", hideFlags = HideFlags.HideAndDontSave };
                _boltMesh.MarkDynamic();
                // Placeholder bounds until the first upload recalculates them from the ribbon
                // vertices.
                _boltMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 8000f);
                _boltFilter.sharedMesh = _boltMesh;

                // Plasma glow that answers the bolt. Child of _boltGo so it rides the
                // same camera-parented frame and a single SetActive hides the whole
                // signature.
                try
                {
                    GameObject lightGo = new GameObject("LightningLight");
                    lightGo.layer = 0;
                    lightGo.transform.SetParent(_boltGo.transform, false);
                    _boltLight = lightGo.AddComponent<Light>();
                    _boltLight.type = LightType.Point;
                    _boltLight.color = new Color(0.55f, 0.8f, 1f);
                    // Starts dark. SetBoltIntensity raises it to at most 8, following the flash
                    // curve.
                    _boltLight.range = 320f;
                    _boltLight.intensity = 0f;
                    _boltLight.shadows = LightShadows.None;
                }
                catch (Exception) { }

                // A zeroed local transform makes the bolt's vertex space the camera's own: +Z
                // straight ahead, +X right, +Y up. FireLightning builds its coordinates in this
                // space.
                _boltGo.transform.SetParent(_mainCameraTransform, false);
                _boltGo.transform.localPosition = Vector3.zero;
                _boltGo.transform.localRotation = Quaternion.identity;
                _boltGo.transform.localScale = Vector3.one;
                // Hidden until FireLightning; UpdateThunderFade hides it again when the flash
                // ends.
                _boltGo.SetActive(false);

                MelonLogger.Msg($"[WeatherGB] InitLightning: done. shader='{_boltMat.shader.name}'");
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[WeatherGB] InitLightning FAILED: {ex}");
            }
        }

        /// <summary>
        /// Uses the same shader search as the particles. The texture and the white tint are set
        /// only under property names the shader actually has. Returns null on any failure.
        /// </summary>
        private Material CreateBoltMaterial()
        {
            try
            {
                Shader shader = FindSafeShader();
                if (shader == null)
                {
                    MelonLogger.Error("[WeatherGB] CreateBoltMaterial: no shader.");
                    return null;
                }

                Material mat = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };

                if (_boltLineTex != null)
                {
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _boltLineTex);
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", _boltLineTex);
                }

                if (mat.HasProperty("_Color"))     mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);

                // 3000 is the start of Unity's transparent queue, so the bolt draws after opaque
                // geometry.
                mat.renderQueue = 3000;
                MelonLogger.Msg("[WeatherGB] CreateBoltMaterial: using '" + shader.name + "'");
                return mat;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[WeatherGB] CreateBoltMaterial FAILED: {ex}");
                return null;
            }
        }

        // 32x4 horizontal profile for the bolt quad: a bright razor spine at the centre
        // (U=0.5) plus a soft half-transparent corona that tapers out toward U=0 / U=1.
        private Texture2D CreateBoltLineTexture()
        {
            int w = 32, h = 4;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dist = Mathf.Abs((x / (w - 1f)) - 0.5f) * 2f; // 0 at centre, 1 at edges
                    float spine = Mathf.Pow(Mathf.Max(0f, 1f - dist), 7f);
                    float halo = Mathf.Pow(Mathf.Max(0f, 1f - dist), 1.3f) * 0.4f;
                    float a = Mathf.Clamp01(spine + halo);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            return tex;
        }

        // Builds one strike: a trunk with 3-5 forks, grown as a jagged polyline. Each
        // fractal's jitter scales with its own segment length. The whole skeleton is then
        // emitted as a single combined mesh, and the plasma light is driven by SetBoltIntensity.
        private void FireLightning()
        {
            try
            {
                // Returns early when InitLightning did not finish. The caller's lighting flash and
                // thunder audio still run.
                if (_boltGo == null || _mainCamera == null || _boltMesh == null) return;

                // Re-attach to the camera if it was swapped. Also keeps the child plasma
                // light camera-local.
                if (_mainCameraTransform != _mainCamera.transform)
                {
                    // Adopts the new camera transform before re-parenting, so the check above
                    // passes on later strikes.
                    _mainCameraTransform = _mainCamera.transform;
                    _boltGo.transform.SetParent(_mainCameraTransform, false);
                    _boltGo.transform.localPosition = Vector3.zero;
                    _boltGo.transform.localRotation = Quaternion.identity;
                    _boltGo.transform.localScale = Vector3.one;
                }

                // Strike directly in front of the camera, converted to the half-extents
                // of the view frustum at that distance. Anchoring the bolt and its light
                // to the camera itself is what guarantees the flash reads from any angle.
                float dist = UnityEngine.Random.Range(45f, 68f);
                // Frustum half-height at the strike distance. For example, dist 50 with a 60°
                // field of view gives 50 × tan 30° ≈ 28.9, and a 16:9 aspect makes halfW ≈ 51.3.
                float halfH = dist * Mathf.Tan(_mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float halfW = halfH *_mainCamera.aspect;

                _boltSkeletons.Clear();
                // Top X lies within 62% of the half-width, plus ±2 units of noise. Top Y is 10% to
                // 45% above the frame edge plus 10 units, so the trunk enters from above the
                // visible frame.
                float topX = UnityEngine.Random.Range(-0.62f, 0.62f) * halfW + UnityEngine.Random.Range(-2f, 2f);
                float topY = halfH * UnityEngine.Random.Range(1.10f, 1.45f) + 10f;
                // The bottom ends 55% to 100% of the half-height below centre, minus 2 units. Its
                // depth differs from the top's by up to ±3 units.
                float botY = -halfH * UnityEngine.Random.Range(0.55f, 1.00f) - 2f;
                float botX = topX + UnityEngine.Random.Range(-halfW * 0.16f, halfW * 0.16f); // trunk can curl
                BoltSkeleton skeleton = new BoltSkeleton
                {
                    top = new Vector3(topX, topY, dist),
                    bot = new Vector3(botX, botY, dist + UnityEngine.Random.Range(-3f, 3f)),
                    dist = dist,
                    widthPx = UnityEngine.Random.Range(11f, 15f),
                    rough = UnityEngine.Random.Range(0.16f, 0.23f),
                    depth = 5,
                };

                // 3-5 forks, each rooted on the trunk at its own height.
                int forkCount = UnityEngine.Random.Range(3, 6);
                // Random.Range with ints excludes the upper bound, so Range(3, 6) gives 3 to 5
                // forks.
                for (int i = 0; i < forkCount; i++)
                {
                    // Forks longer than 40% of the trunk's length may carry up to two sub-forks;
                    // shorter forks get none.
                    float lenF = UnityEngine.Random.Range(0.22f, 0.55f);
                    // Arguments in order: position along the trunk (10% to 62%), angle (24° to
                    // 52°), length factor, width (34% to 55% of the trunk's), alpha 0.8, roughness
                    // (0.22 to 0.30), depth 4, and the sub-fork limit.
                    skeleton.branches.Add(MakeBranch(
                        UnityEngine.Random.Range(0.10f, 0.62f),
                        UnityEngine.Random.Range(24f, 52f),
                        lenF,
                        skeleton.widthPx * UnityEngine.Random.Range(0.34f, 0.55f),
                        0.8f,
                        UnityEngine.Random.Range(0.22f, 0.30f),
                        4,
                        lenF > 0.4f ? 2 : 0));
                }

                _boltSkeletons.Add(skeleton);

                // Plasma light sits at the bolt's midpoint, in camera-local space,
                // pulled a touch toward-camera so it clears every surface.
                Vector3 mid = (skeleton.top + skeleton.bot) * 0.5f;
                // The light sits at the midpoint with its depth scaled by 0.85; a midpoint 55
                // units ahead puts the light about 46.75 units ahead.
                if (_boltLight != null)
                    _boltLight.transform.localPosition = new Vector3(mid.x, mid.y, mid.z * 0.85f);

                // The first build uses full crackle and full alpha. UpdateThunderFade re-jitters
                // the bolt every BOLT_ANIM_INTERVAL after this.
                _boltAnimTimer = 0f;
                _boltRenderer.enabled = true;
                _boltGo.SetActive(true);
                RegenerateBolt(1f, 1f);
                MelonLogger.Msg($"[WeatherGB] FireLightning: 1 bolt, dist={dist:F1}, forks={forkCount}");
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[WeatherGB] FireLightning FAILED: {ex}");
            }
        }

        // Builds a branch fork from its specification.
        // Children can themselves carry their own child branches up to 'childCount'.
        private BranchSkeleton MakeBranch(float t, float angle, float lenF, float widthPx,
                                          float alphaMul, float rough, int depth, int childCount)
        {
            BranchSkeleton result = new BranchSkeleton
            {
                t = t,
                angleDeg = angle,
                side = UnityEngine.Random.value < 0.5f ? -1f : 1f,   // each fork in a hemisphere
                lenFactor = lenF,
                widthPx = widthPx,
                alphaMul = alphaMul,
                rough = rough,
                depth = depth,
            };
            // With childCount 2, the sub-fork count is 0, 1 or 2, each equally likely. Children
            // are built with childCount 0, so nesting stops one level below a fork.
            int subForkCount = childCount > 0
                ? UnityEngine.Random.Range(0, childCount + 1)
                : 0;
            for (int i = 0; i < subForkCount; i++)
            {
                // Each child is 60% as wide, 70% as bright, 0.05 rougher, and one level shallower,
                // but never below depth 2.
                result.children.Add(MakeBranch(
                    UnityEngine.Random.Range(0.25f, 0.8f),   // sub-forks spawn along the parent branch
                    UnityEngine.Random.Range(28f, 60f),
                    UnityEngine.Random.Range(0.25f, 0.55f),
                    widthPx * 0.6f, alphaMul * 0.7f,
                    rough + 0.05f,
                    Mathf.Max(2, depth - 1), 0));
            }
            return result;
        }

        // Re-jitters every skeleton and rebuilds the combined mesh. Called once when
        // the strike fires and at a fixed cadence during the flash.
        private void RegenerateBolt(float crackle, float curve)
        {
            try
            {
                // Reset intra-strike combined buffers.
                _gv.Clear();
                // All four buffers are cleared together so the vertex, UV, colour and index lists
                // stay in step.
                _guv.Clear();
                _gcol.Clear();
                _gtri.Clear();

                // Returns every polyline handed out on the last build. The previous mesh already
                // holds array copies of those points.
                ReleasePolys(); // Return all subdivision lists to pool.

                for (int si = 0; si < _boltSkeletons.Count; si++)
                {
                    BoltSkeleton skel = _boltSkeletons[si];
                    // Trunk jitter scales with its length. A 70-unit trunk with roughness 0.2 and
                    // crackle 1 starts at ±14 units, and the amplitude shrinks by 0.55 per level.
                    float trunkLen = Vector3.Distance(skel.top, skel.bot);
                    List<Vector3> trunk = GetPoly();
                    // Depth 5 yields 2^5 + 1 = 33 trunk points.
                    Fractal(skel.top, skel.bot, trunkLen * skel.rough * crackle, skel.depth, trunk);

                    // Emit trunk ribbon
                    EmitChannel(trunk, skel.widthPx, skel.dist, 1.0f, curve);

                    // Emit recursive fork branches off trunk
                    for (int b = 0; b < skel.branches.Count; b++)
                    {
                        // Forks attach to this build's jittered trunk, so they stay on it as its
                        // shape changes between re-jitters.
                        BuildBranch(trunk, trunkLen, skel.branches[b], skel.dist, crackle, curve);
                    }
                }

                // All ribbons from all skeletons go into the one bolt mesh.
                UploadBoltMesh();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[WeatherGB] RegenerateBolt FAILED: {ex}");
                // Polylines handed out before the failure go back to the pool, so the next build
                // starts from a complete free list.
                ReleasePolys();
            }
        }

        // Forks a polyline from an existing parent ribbon at parent index t along parent.
        private void BuildBranch(List<Vector3> parent, float parentLen, BranchSkeleton br,
                                 float dist, float crackle, float curve)
        {
            // A fork point needs a neighbour on each side, which takes at least 3 points.
            int n = parent.Count;
            if (n < 3) return;
            // The fork index is kept off both ends so that ti − 1 and ti + 1 exist. For example,
            // 33 points and t = 0.3 give round(9.6) = 10.
            int ti = Mathf.Clamp(Mathf.RoundToInt(br.t * (n - 1)), 1, n - 2);
            Vector3 start = parent[ti];
            // A central difference gives the local travel direction. Degenerate cases fall back to
            // the previous segment, then to straight down.
            Vector3 travel = parent[ti + 1] - parent[ti - 1];
            if (travel.sqrMagnitude < 0.00001f) travel = parent[ti] - parent[ti - 1];
            if (travel.sqrMagnitude < 0.00001f) travel = Vector3.down;
            travel.Normalize();
            // Rotating about camera-local +Z, the view axis, turns the fork within the screen
            // plane, to the side chosen in MakeBranch.
            Vector3 dir = Quaternion.AngleAxis(br.side * br.angleDeg, Vector3.forward) * travel;
            // Fork length is a fraction of the parent's straight-line length; 0.4 × 70 gives 28
            // units.
            Vector3 end = start + dir * (parentLen * br.lenFactor);

            List<Vector3> poly = GetPoly();
            Fractal(start, end, parentLen * br.lenFactor * br.rough * crackle, br.depth, poly);
            EmitChannel(poly, br.widthPx, dist, br.alphaMul, curve); // alphaMul tapers fork
            float branchLen = Vector3.Distance(start, end);
            // Children fork from this branch's own list. Later Fractal calls write only their own
            // destination list, so this one stays intact while the children read it.
            for (int i = 0; i < br.children.Count; i++)
                BuildBranch(poly, branchLen, br.children[i], dist, crackle, curve);
        }

        // Iterative midpoint-displacement subdivision. At each depth the segment is
        // split at its midpoint and offset along the two axes perpendicular to travel;
        // the offset amplitude shrinks each depth so large structure reads before fine
        // detail. It ping-pongs between two lists so nothing is allocated
        // per frame, and all endpoints are hit exactly.
        private void Fractal(Vector3 a, Vector3 b, float jitter, int depth, List<Vector3> dest)
        {
            // _fractA and _fractB are shared scratch lists, so the result is copied into dest
            // before the next call can overwrite them.
            List<Vector3> subdivideFrom = _fractA, subdivideTo = _fractB;
            subdivideFrom.Clear();
            subdivideFrom.Add(a);
            subdivideFrom.Add(b);
            float amp = jitter;
            // Each level doubles the number of segments: n points become 2n − 1, so depth d gives
            // 2^d + 1 points.
            for (int d = 0; d < depth; d++)
            {
                subdivideTo.Clear();
                for (int i = 0; i < subdivideFrom.Count - 1; i++)
                {
                    Vector3 p = subdivideFrom[i], q = subdivideFrom[i + 1];
                    subdivideTo.Add(p);
                    Vector3 mid = (p + q) * 0.5f;
                    Vector3 along = q - p;
                    float len = along.magnitude;
                    Vector3 travel = len > 0.0001f ? along / len : Vector3.down;
                    // right lies in the screen plane, perpendicular to both the travel direction
                    // and the view axis, so most of the jitter is sideways on screen. chop adds up
                    // to 22% of the amplitude in depth.
                    Vector3 right = Vector3.Cross(travel, Vector3.forward);
                    // Travel along the view axis gives a zero cross product, so world right is
                    // used instead.
                    if (right.sqrMagnitude < 0.0001f) right = Vector3.right; else right.Normalize();
                    Vector3 chop = Vector3.Cross(travel, right).normalized; // third axis for true 3D
                    mid += right * UnityEngine.Random.Range(-amp, amp) + chop * UnityEngine.Random.Range(-amp * 0.22f, amp * 0.22f);
                    subdivideTo.Add(mid);
                }
                // The last endpoint is appended once per level, so a and b stay exactly at the two
                // ends.
                subdivideTo.Add(subdivideFrom[subdivideFrom.Count - 1]);
                var tmp = subdivideFrom;
                subdivideFrom = subdivideTo;
                subdivideTo = tmp;
                // Level d uses jitter × 0.55^d; by level 4 the amplitude is about 9% of the first
                // level's.
                amp *= 0.55f;
            }
            dest.Clear();
            dest.AddRange(subdivideFrom);
        }

        /// <summary>
        /// Each polyline becomes two ribbons. A 13 px trunk gets a 33.8 px glow ribbon at 42% alpha
        /// and a 7.8 px core at full alpha.
        /// </summary>
        private void EmitChannel(List<Vector3> pts, float baseWidthPx, float dist, float alphaMul, float curve)
        {
            // Two channels, same geometry at different weights: a wide cool glow and
            // a razor-bright core. 0.42 keeps the corona from washing the core out.
            AddRibbon(pts, baseWidthPx * 2.6f, dist, BOLT_GLOW, alphaMul * 0.42f, curve);
            AddRibbon(pts, baseWidthPx * 0.60f, dist, BOLT_CORE, alphaMul * 1.00f, curve);
        }

        /// <summary>
        /// Builds a camera-facing strip along the polyline. Width is held constant in
        /// screen pixels via the units-per-pixel at distance. U runs across the strip
        /// (U=0 edge, U=0.5 centre, U=1 edge).
        /// </summary>
        private void AddRibbon(List<Vector3> pts, float widthPx, float dist, Color color, float alphaMul, float curve)
        {
            // A ribbon needs at least two points; shorter lists add nothing.
            int count = pts.Count;
            if (count < 2) return;

            // Converts pixel width into world units at the strike distance. For example, 7.8 px at
            // dist 50 with a 60° FOV on a 1080-pixel-high view is 7.8 × 0.0535 ≈ 0.42 units, a
            // half-width of 0.21.
            float unitsPerPixel = UnitsPerPixel(dist);
            float halfW = widthPx * 0.5f * unitsPerPixel;

            // This ribbon's indices start after every vertex already in the combined buffers.
            int vbase = _gv.Count;

            for (int i = 0; i < count; i++)
            {
                Vector3 p = pts[i];
                Vector3 tangent;
                // The end points use one-sided differences; interior points use a central
                // difference.
                if (i == 0) tangent = pts[1] - pts[0];
                else if (i == count - 1) tangent = pts[i] - pts[i - 1];
                else tangent = pts[i + 1] - pts[i - 1];
                if (tangent.sqrMagnitude < 0.00001f) tangent = Vector3.down;
                tangent.Normalize();

                // perp lies in the screen plane at right angles to the tangent, so the strip faces
                // the camera.
                Vector3 perp = Vector3.Cross(tangent, Vector3.forward);
                if (perp.sqrMagnitude < 0.00001f) perp = Vector3.right; else perp.Normalize();

                // u runs 0 to 1 along the polyline and becomes the texture's V. The profile
                // texture varies only in U, which runs across the strip.
                float u = (float)i / (count - 1);
                // Taper near the tips so the ribbon dies where the side fork tapers.
                float taper = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(u, 1 - u) / 0.10f));
                // Full width runs from u 0.1 to 0.9. At u ≈ 0.03 the ramp input is 0.3, and
                // SmoothStep gives about 0.22.
                float halfThis = halfW * taper;
                // Alpha combines branch brightness, tip taper and the flash curve, so the bolt
                // fades through vertex colour alone.
                float a = alphaMul * taper * curve;

                _gv.Add(p - perp * halfThis);
                _gv.Add(p + perp * halfThis);
                _guv.Add(new Vector2(0f, u));
                _guv.Add(new Vector2(1f, u));
                _gcol.Add(new Color(color.r, color.g, color.b, a));
                _gcol.Add(new Color(color.r, color.g, color.b, a));
            }

            // Two triangles per step between consecutive vertex pairs; n points give (n − 1) × 6
            // indices.
            for (int i = 0; i < count - 1; i++)
            {
                int v0 = vbase + i * 2;
                _gtri.Add(v0);
                _gtri.Add(v0 + 2);
                _gtri.Add(v0 + 1);
                _gtri.Add(v0 + 2);
                _gtri.Add(v0 + 3);
                _gtri.Add(v0 + 1);
            }
        }

        /// <summary>
        /// World units per screen pixel at dist: the frustum height 2·dist·tan(fov/2) divided by
        /// the pixel height. Without a camera it assumes 1080 px and 60°. For example, dist 50 at
        /// 60° and 1080 px gives about 0.0535.
        /// </summary>
        private float UnitsPerPixel(float dist)
        {
            int h = _mainCamera != null ? Mathf.Max(1, _mainCamera.pixelHeight) : 1080;
            float fov = _mainCamera != null ? _mainCamera.fieldOfView : 60f;
            return 2f * dist * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) / h;
        }

        /// <summary>
        /// Finalizes the combined vertex stream into the rendering mesh.
        /// </summary>
        private void UploadBoltMesh()
        {
            if (_boltMesh == null) return;
            // Clearing first means a shorter vertex list never meets a longer old index list
            // during the upload.
            _boltMesh.Clear();
            if (_gv.Count > 0)
            {
                _boltMesh.SetVertices(_gv.ToArray());
                _boltMesh.SetUVs(0, _guv.ToArray());
                _boltMesh.SetColors(_gcol.ToArray());
                _boltMesh.SetTriangles(_gtri.ToArray(), 0);
                // Bounds come from the real vertices, so culling follows the bolt's actual extent.
                _boltMesh.RecalculateBounds();
            }
            else
            {
                _boltMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 8000f);
            }
        }

        // Free-list of subdivision polylines so regeneration allocates nothing per
        // frame. Handed-out polylines stay alive until ReleasePolys.
        private List<Vector3> GetPoly()
        {
            // Pops the last free list, or makes one with room for 32 points. Either way the list
            // is cleared and tracked as active.
            int count = _freePolys.Count;
            var poly = count > 0 ? _freePolys[count - 1] : new List<Vector3>(32);
            if (count > 0) _freePolys.RemoveAt(count - 1);
            poly.Clear();
            _activePolys.Add(poly);
            return poly;
        }
        /// <summary>
        /// Called before each rebuild, so lists from the previous build are reused rather than
        /// allocated again.
        /// </summary>
        private void ReleasePolys()
        {
            for (int i = 0; i < _activePolys.Count; i++)
            {
                _activePolys[i].Clear();
                _freePolys.Add(_activePolys[i]);
            }
            _activePolys.Clear();
        }

        // Drives the plasma light with the thunder curve. One call per frame, so the
        // glow dies together with the bolt.
        private void SetBoltIntensity(float k)
        {
            // k is the flash curve. Clamped to 0..1, it maps to a light intensity of 0 to 8; for
            // example, 0.25 gives 2.
            try
            {
                // The material stays opaque white; the fade is carried by the
                // ribbon vertex alpha.
                if (_boltMat != null)
                {
                    if (_boltMat.HasProperty("_Color"))     _boltMat.SetColor("_Color", Color.white);
                    if (_boltMat.HasProperty("_BaseColor")) _boltMat.SetColor("_BaseColor", Color.white);
                }
                if (_boltLight != null)
                {
                    // The glow tapers to nothing with the plasma.
                    _boltLight.intensity = Mathf.Clamp01(k) * 8f;
                }
                // The first call with a visible curve logs once; later calls are silent.
                if (!_boltIntensityLogged && k > 0.01f)
                {
                    _boltIntensityLogged = true;
                    MelonLogger.Msg($"[WeatherGB] SetBoltIntensity: curve={k:F2}");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[WeatherGB] SetBoltIntensity FAILED: {ex}");
            }
        }

        // ---- Lighting ----
        private void CacheGameFogGlobals()
        {
            // Reads the current shader globals once in the constructor, before anything writes
            // them.
            _origGameSkyColor = Shader.GetGlobalColor(idSkyColorProp);
            _origGameFogColor = Shader.GetGlobalColor(idFogColorProp);
            _origGameScatter = Shader.GetGlobalFloat(idFogLightScatterIntensityProp);
            _origGameSkyFogElevation = Shader.GetGlobalFloat(idSkyFogElevationProp);
            _origGameSkyFogMaxDepth = Shader.GetGlobalFloat(idSkyFogMaxDepthProp);
            _origGameGroundFogElevation = Shader.GetGlobalFloat(idGroundFogElevationProp);
            _origGameGroundFogMaxDepth = Shader.GetGlobalFloat(idGroundFogMaxDepthProp);
        }

        /// <summary>
        /// Elevations and max depths are floored at 0.001, and scatter is clamped to 0..1. Ground
        /// fog elevation passes through unchanged, so negative values are allowed.
        /// </summary>
        private static void SetGameFog(Color skyColor, Color fogColor,
                                       float scatter, float skyFogElevation, float skyFogMaxDepth,
                                       float groundFogElevation, float groundFogMaxDepth)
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
        /// Writes the cached values back as they were read, with no clamping.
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

        private void FindDirectionalLights()
        {
            if (_lightsCached)
            {
                return;
            }

            // Scans every loaded Light once; non-directional lights are ignored here.
            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || light.type != LightType.Directional)
                {
                    continue;
                }

                if (!_directionalLights.Contains(light))
                {
                    _directionalLights.Add(light);
                }

                // Each light's originals are recorded only on first sight, and Destroy writes them
                // back.
                if (!_originalIntensities.ContainsKey(light))
                {
                    _originalIntensities[light] = light.intensity;
                    _originalColors[light] = light.color;
                    _originalShadowStrength[light] = light.shadowStrength;
                    _originalShadowType[light] = light.shadows;
                    _originalRotations[light] = light.transform.rotation;
                    _originalLightIntensity = light.intensity;
                }
            }

            _sunLight = PickSun();
            if (_sunLight != null)
            {
                MelonLogger.Msg("[WeatherGB] Sun light: '" + _sunLight.name + "'");
            }

            // Render and quality settings are captured here, before the constructor applies any
            // lighting.
            _originalShadowDistance = QualitySettings.shadowDistance;
            _originalAmbientColor = RenderSettings.ambientLight;
            _originalAmbientIntensity = RenderSettings.ambientIntensity;
            _originalReflectionIntensity = RenderSettings.reflectionIntensity;
            _originalAmbientMode = RenderSettings.ambientMode;
            _originalFog = RenderSettings.fog;
            _originalFogMode = RenderSettings.fogMode;
            _originalFogColor = RenderSettings.fogColor;
            _originalFogDensity = RenderSettings.fogDensity;
            _lightsCached = true;
        }

        // Destroys every reflection probe in the subway scene.
        private void RemoveSubwayReflectionProbes()
        {
            // Subway only.
            ReflectionProbe[] reflProbes = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>();
            int removed = 0;
            for (int i = 0; i < reflProbes.Length; i++)
            {
                if (reflProbes[i] == null) continue;
                // Destroys the probe component, not its GameObject, and nothing here re-creates
                // it.
                UnityEngine.Object.Destroy(reflProbes[i]);
                removed++;
            }
            MelonLogger.Msg($"[WeatherGB] Subway: removed {removed} reflection probe(s).");
        }

        // Maps sometimes carry several directional lights; the one named like a sun
        // is the key light, otherwise the brightest one.
        private Light PickSun()
        {
            // A light whose name contains "sun" or "city_directional" wins outright; the first
            // such light in list order is used.
            for (int i = 0; i < _directionalLights.Count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                string n = L.name.ToLower();
                if (n.Contains("city_directional") || n.Contains("sun"))
                    return L;
            }
            Light best = null; float bestI = -1f;
            for (int i = 0; i < _directionalLights.Count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                // Strict > keeps the earlier light on a tie. Returns null when the list is empty
                // or every entry is null.
                if (L.intensity > bestI) { bestI = L.intensity; best = L; }
            }
            return best;
        }

        // Per-visit jitter shifts the key light direction by a few degrees so
        // successive visits differ; pitch is clamped so the sun stays in a sane arc.
        private void ApplySunRotation(float pitch, float yaw)
        {
            // Jitter is added before the clamp. For example, a preset pitch of 7 jittered by −4
            // gives 3, which is clamped to 4; roll is always 0.
            pitch += UnityEngine.Random.Range(-SUN_JITTER_PITCH, SUN_JITTER_PITCH);
            yaw += UnityEngine.Random.Range(-SUN_JITTER_YAW, SUN_JITTER_YAW);

            // Clamp into the valid solar arc.
            _sunWorldRot = Quaternion.Euler(Mathf.Clamp(pitch, 4f, 88f), yaw, 0f);

            // With this off, only the key sun receives the rotation below.
            if (ROTATE_ALL_DIRECTIONALS)
            {
                for (int i = 0; i < _directionalLights.Count; i++)
                {
                    if (_directionalLights[i] != null)
                        _directionalLights[i].transform.rotation = _sunWorldRot;
                }
                _sunRotLocked = _sunLight != null;
                return;
            }

            // Simple path: rotate the one key directional into the world rotation.
            if (_sunLight != null)
            {
                _sunLight.transform.rotation = _sunWorldRot;
                _sunRotLocked = true;
            }
        }

        /// <summary>
        /// Called at the top of every Update.
        /// </summary>
        private void MaintainSunRotation()
        {
            // Lock the single key sun so the game can't tilt it back.
            if (_sunRotLocked && _sunLight != null)
                _sunLight.transform.rotation = _sunWorldRot;
        }

        // ---- Buoy beacon ----
        // The beacon is the first non-directional light whose parent is named like a
        // beacon. Its original values are cached so Destroy can restore them.
        private void FindBuoyBeacon()
        {
            // Scans every loaded light; directional lights are skipped.
            Light[] all = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < all.Length; i++)
            {
                Light L = all[i];
                if (L == null || L.type == LightType.Directional) continue;
                Transform par = L.transform.parent;
                // Only the first matching light is used, and the search stops there.
                if (par != null && par.name.ToLower().Contains("beacon"))
                {
                    _buoyBeacon = L;
                    _origBeaconRange = L.range;
                    _origBeaconIntensity = L.intensity;
                    _origBeaconEnabled = L.enabled;
                    MelonLogger.Msg($"[WeatherGB] Buoy beacon found (range {L.range:F0}, intensity {L.intensity:F1}).");
                    return;
                }
            }
            MelonLogger.Warning("[WeatherGB] Buoy beacon light not found.");
        }

        private void ApplyBuoyBeacon()
        {
            if (_buoyBeacon == null) return;
            // Forced on with range 202 at every time of day; only the intensity depends on the
            // time.
            _buoyBeacon.enabled = true;
            _buoyBeacon.range = BEACON_RANGE;
            // Night and evening use Max, so a stock intensity of 8 stays 8 at night.
            if (_timeOfDay == TimeOfDay.Night)
                _buoyBeacon.intensity = Mathf.Max(_origBeaconIntensity, BEACON_NIGHT_INTENSITY);
            else if (_timeOfDay == TimeOfDay.Evening)
                _buoyBeacon.intensity = Mathf.Max(_origBeaconIntensity, BEACON_EVENING_INTENSITY);
            else
                _buoyBeacon.intensity = _origBeaconIntensity; // Day: stock dim beacon unchanged
        }

        private void ApplyShadowStrength(float strength)
        {
            for (int i = 0; i < _directionalLights.Count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                // The same strength goes to every directional light.
                L.shadowStrength = Mathf.Clamp01(strength);
                if (L.shadows == LightShadows.None)
                {
                    L.shadows = LightShadows.Soft; // brings key shadows back; scene baked ones unaffected
                }
            }
            // For example, a stock distance of 80 is raised to 120, while 150 stays 150.
            QualitySettings.shadowDistance = Mathf.Max(_originalShadowDistance, MIN_SHADOW_DISTANCE);
        }

        // ---- Named lighting presets ----
        private static LightPreset LP(string name, string sun, float sunI, float shadow, string amb, float refl, string fog, float fogDens, FogMode mode, string sky, float scatter, float skyDepth, float groundDepth, float pitch, float yaw)
        {
            // Positional factory for the preset tables; the colours are parsed from hex strings by
            // HexToColor. Sky and ground fog elevations are not stored here, because ApplyPreset
            // fixes them.
            return new LightPreset
            {
                Name = name, SunColor = HexToColor(sun), SunIntensity = sunI, Shadow = shadow,
                Ambient = HexToColor(amb), Reflection = refl, FogColor = HexToColor(fog), FogDensity = fogDens,
                Mode = mode, SkyColor = HexToColor(sky), Scatter = scatter,
                SkyFogMaxDepth = skyDepth, GroundFogMaxDepth = groundDepth,
                SunPitch = pitch, SunYaw = yaw
            };
        }

        private void ApplyPreset(LightPreset p)
        {
            // p is a struct passed by value, so the evening boost changes only this call's copy:
            // 0.8 × 2.85 = 2.28.
            if (_timeOfDay == TimeOfDay.Evening) p.SunIntensity *= EVENING_SUN_BOOST;
            for (int i = 0; i < _directionalLights.Count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                // Every directional light gets the preset's intensity and colour, not only the key
                // sun.
                L.intensity = p.SunIntensity;
                L.color = p.SunColor;
            }
            ApplyShadowStrength(p.Shadow);
            // Shadow strength and sun direction come from the preset; the rotation also gets the
            // per-visit jitter.
            ApplySunRotation(p.SunPitch, p.SunYaw);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = p.Ambient;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = p.Reflection;
            // A density of 0 turns Unity fog off and leaves the previous mode, colour and density
            // untouched.
            bool fog = p.FogDensity > 0f;
            RenderSettings.fog = fog;
            if (fog)
            {
                RenderSettings.fogMode = p.Mode;
                RenderSettings.fogColor = p.FogColor;
                RenderSettings.fogDensity = p.FogDensity;
            }
            // Game fog elevations are fixed at 500 for the sky and −5 for the ground. The preset
            // supplies the colours, scatter and max depths.
            SetGameFog(p.SkyColor, p.FogColor, p.Scatter, 500f, p.SkyFogMaxDepth, -5f, p.GroundFogMaxDepth);
        }

        /// <summary>
        /// The first match wins in this order, so a name containing both "blimp" and "roof" maps to
        /// blimp. Names with none of the words return null.
        /// </summary>
        private static string DetectMapKey(string n)
        {
            if (n.Contains("blimp"))
                return "blimp";
            if (n.Contains("roof"))
                return "roof";
            if (n.Contains("lighthouse"))
                return "lighthouse";
            if (n.Contains("trawler"))
                return "trawler";
            if (n.Contains("wheel"))
                return "wheel";
            if (n.Contains("buoy"))
                return "buoy";
            return null;
        }

        private bool TryApplyMapPreset()
        {
            // Returns false when the map has no table, so the caller falls through to the fixed
            // lighting.
            if (_mapKey == null) return false;
            LightPreset[] presets = GetMapPresets(_mapKey, _timeOfDay);
            if (presets == null || presets.Length == 0) return false;

            // Green-looking presets are filtered out. If every preset is filtered, nothing is
            // applied and false is returned.
            List<LightPreset> pool = new List<LightPreset>(presets.Length);
            for (int i = 0; i < presets.Length; i++)
            {
                if (!IsGreenLightingPreset(presets[i]))
                {
                    pool.Add(presets[i]);
                }
            }
            if (pool.Count == 0) return false;

            float totalWeight = 0f;
            for (int i = 0; i < pool.Count; i++) totalWeight += GetPresetWeight(pool[i]);
            // Weighted pick: the roll falls in 0..total, and the first preset whose running weight
            // reaches it is chosen. For example, roof evening weights of 12 and 1 give a total of
            // 13, and any roll up to 12 picks City Sunset.
            float roll = UnityEngine.Random.Range(0f, totalWeight);
            float cumulative = 0f;
            LightPreset picked = pool[0];
            for (int i = 0; i < pool.Count; i++)
            {
                cumulative += GetPresetWeight(pool[i]);
                if (roll <= cumulative)
                {
                    picked = pool[i];
                    break;
                }
            }

            ApplyPreset(picked);
            MelonLogger.Msg($"[WeatherGB] Lighting variant: {_mapKey} / {_timeOfDay} / '{picked.Name}' " +
                            $"(sun pitch {picked.SunPitch:F0}, yaw {picked.SunYaw:F0}, weighted)");
            return true;
        }

        // Weighted preset selection: a few favored evening variants on the roof and
        // wheel maps are picked far more often.
        private float GetPresetWeight(LightPreset p)
        {
            // Every preset weighs 1 except the two favored names on roof and wheel maps in the
            // evening.
            float w = 1f;
            if (_timeOfDay == TimeOfDay.Evening)
            {
                if (_mapKey == "roof" || _mapKey == "wheel")
                {
                    if (p.Name == "City Sunset" || p.Name == "Golden Evening Haze")
                        w *= FAVORED_VARIANT_WEIGHT;
                }
            }
            return w;
        }

        // Presets that imply green lighting (green names or green-dominant colors)
        // are excluded from the random pick.
        private static bool IsGreenLightingPreset(LightPreset p)
        {
            // A null name is treated as empty, so only the colours decide.
            string n = p.Name != null ? p.Name.ToLowerInvariant() : "";
            if (n.Contains("green") || n.Contains("emerald") || n.Contains("moss") ||
                n.Contains("toxic") || n.Contains("slime") || n.Contains("radioactive"))
                return true;
            // Any one of the four colours being greenish is enough to exclude the preset.
            return IsGreenish(p.FogColor) || IsGreenish(p.SkyColor) || IsGreenish(p.SunColor) || IsGreenish(p.Ambient);
        }

        private static bool IsGreenish(Color c)
        {
            // Green must exceed 0.22 and beat both red and blue by at least 5%. (0.30, 0.40, 0.35)
            // passes; (0.30, 0.40, 0.39) fails because 0.40 < 0.39 × 1.05 ≈ 0.41.
            return c.g > 0.22f && c.g > c.r * 1.05f && c.g > c.b * 1.05f;
        }

        /// <summary>
        /// Each call builds a fresh array. Unknown keys return null, which TryApplyMapPreset treats
        /// as "no preset".
        /// </summary>
        private static LightPreset[] GetMapPresets(string key, TimeOfDay tod)
        {
            switch (key)
            {
                case "blimp": return BlimpPresets(tod);
                case "roof": return RoofPresets(tod);
                case "lighthouse": return LighthousePresets(tod);
                case "trawler": return TrawlerPresets(tod);
                case "wheel": return WheelPresets(tod);
                case "buoy": return BuoyPresets(tod);
                default: return null;
            }
        }

        /// <summary>
        /// LP arguments in order: name, sun colour, sun intensity, shadow strength, ambient,
        /// reflection intensity, fog colour, fog density, fog mode, sky colour, scatter, sky fog
        /// max depth, ground fog max depth, sun pitch and sun yaw.
        /// </summary>
        private static LightPreset[] BlimpPresets(TimeOfDay tod)
        {
            FogMode fm = FogMode.ExponentialSquared;
            // Day and Evening return their own sets; any other time of day gets the last set.
            if (tod == TimeOfDay.Day)
            {
                return new[]
                {
                    LP("Clear Sky", "#fff4dc", 1.35f, 1f, "#a0b4d2", 1f, "#bcd2ee", 0f, fm, "#6fa8e8", 0.15f, 800f, 20f, 62f, 35f),
                    LP("Cloud Sea", "#f2f4f8", 1f, .9f, "#b8c2d0", 0.9f, "#dfe6ef", 0.01f, fm, "#cfd9e6", 0.45f, 500f, 40f, 76f, 140f),
                    LP("Golden Haze", "#ffe2a8", 1.30f, 1f, "#b0a898", 0.9f, "#f0dcb4", 0.005f, fm, "#d9c79a", 0.35f, 600f, 30f, 32f, 250f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                return new[]
                {
                    LP("Sunset Blaze", "#ff8a3c", 0.75f, 1f, "#4a2a30", 0.6f, "#8a4a48", 0.009f, fm, "#ff9b6a", 0.55f, 550f, 30f, 10f, 280f),
                    LP("Pink Horizon", "#ffa0a0", 0.6f, 1f, "#4d3248", 0.55f, "#7a4c70", 0.01f, fm, "#e58aa8", 0.5f, 550f, 30f, 15f, 70f),
                };
            }
            return new[]
            {
                LP("Moonlit Blue", "#9fb8ff", .42f, .95f, "#2a3358", .35f, "#1e2644", 0.01f, fm, "#1c2448", 0.35f, 400f, 30f, 48f, 200f),
                LP("Storm Dark", "#7d8aa8", .3f, 1f, "#1e2236", .22f, "#12162a", 0.014f, fm, "#10131f", .3f, 400f, 30f, 70f, 330f),
                LP("Violet Twilight", "#c08cff", .40f, .95f, "#352a5c", .3f, "#2c2050", 0.012f, fm, "#3a2a66", 0.4f, 400f, 30f, 28f, 110f),
            };
        }

        private static LightPreset[] RoofPresets(TimeOfDay tod)
        {
            FogMode fm = FogMode.ExponentialSquared;
            if (tod == TimeOfDay.Day)
            {
                return new[]
                {
                    LP("Bright Noon", "#fff6e0", 1.40f, 1f, "#a0b4d0", 1f, "#b8cce6", 0f, fm, "#6aa4e8", 0.15f, 800f, 20f, 68f, 20f),
                    LP("Smoggy Haze", "#ffe8c0", 1.10f, .95f, "#b4aa9a", .9f, "#c2b49a", 0.008f, fm, "#c6b89a", 0.4f, 600f, 30f, 40f, 300f),
                    LP("Overcast Grey", "#e8ecf2", .9f, .90f, "#aab2bf", .8f, "#b8c0cc", 0.009f, fm, "#b4bcc8", .35f, 600f, 30f, 78f, 180f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                // City Sunset appears in both the roof and wheel evening tables with identical
                // values, and GetPresetWeight favours it on both maps.
                return new[]
                {
                    LP("City Sunset", "#ffc36a", .8f, 1f, "#6b5330", .62f, "#d9b65d", 0.0095f, fm, "#ffd48c", .58f, 560f, 30f, 12f, 245f),
                    LP("Amber Smog", "#ffb060", .6f, 1f, "#523a30", .55f, "#7c5a40", 0.011f, fm, "#d89050", .5f, 500f, 30f, 18f, 120f),
                };
            }
            return new[]
            {
                LP("City Night", "#ffb890", .38f, .95f, "#2e2a4c", .3f, "#2a2440", 0.012f, fm, "#221c3a", .4f, 400f, 30f, 45f, 150f),
                LP("Deep Blue Moon", "#a8c0ff", .42f, .95f, "#28325a", .35f, "#1c2444", 0.01f, fm, "#182040", .35f, 400f, 30f, 58f, 330f),
                LP("Neon Glow", "#ff78d0", .36f, .95f, "#3a2652", .3f, "#3a1f52", 0.013f, fm, "#3a1e5a", .4f, 400f, 30f, 25f, 60f),
            };
        }

        private static LightPreset[] LighthousePresets(TimeOfDay tod)
        {
            // Among the preset tables, only the lighthouse evening presets use plain exponential
            // fog; the rest use exponential squared.
            FogMode exp = FogMode.Exponential; FogMode fm = FogMode.ExponentialSquared;
            if (tod == TimeOfDay.Day)
            {
                return new[]
                {
                    LP("Clear Coastal", "#fff8e6", 2f, 1f, "#c3cfdf", 1f, "#a8bcd4", 0.006f, fm, "#c3d4e6", 0.2f, 800f, 20f, 58f, 200f),
                    LP("Grey Overcast", "#dfe5ec", 1.4f, .9f, "#aab4c2", .8f, "#98a6b8", 0.011f, fm, "#a6b2c2", .35f, 600f, 30f, 72f, 90f),
                    LP("Sea Fog Morning", "#fff0d8", 1.2f, .9f, "#b8c4d0", .8f, "#cfd8e0", 0.016f, fm, "#d8e0e8", .5f, 500f, 40f, 22f, 60f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                return new[]
                {
                    LP("Sunset", "#ffa159", .6f, 1f, "#5d3440", .55f, "#3b3b62", 0.014f, exp, "#8b5f78", .55f, 550f, 30f, 9f, 260f),
                    LP("Crimson Storm", "#ff6a48", .5f, 1f, "#48262e", .45f, "#4a2a44", 0.016f, exp, "#9a4c58", .55f, 500f, 30f, 14f, 310f),
                };
            }
            return new[]
            {
                LP("Dusk Violet", "#ffbdad", .22f, .95f, "#1c1a30", .22f, "#47335c", 0.012f, fm, "#4d3861", .4f, 400f, 30f, 18f, 240f),
                LP("Moonlit Sea", "#a8c4ff", .4f, .95f, "#263256", .35f, "#1a2848", 0.01f, fm, "#142040", .35f, 400f, 30f, 52f, 120f),
                LP("Pitch Storm", "#8090b0", .28f, 1f, "#1a1e30", .2f, "#0e1222", 0.016f, fm, "#0c0f1a", .3f, 400f, 30f, 68f, 20f),
            };
        }

        private static LightPreset[] TrawlerPresets(TimeOfDay tod)
        {
            FogMode fm = FogMode.ExponentialSquared;
            if (tod == TimeOfDay.Day)
            {
                return new[]
                {
                    LP("Bright Sea", "#fff6e0", 1.40f, 1f, "#a8c0dc", 1f, "#c0d8ea", 0.008f, fm, "#8cc0ec", 0.25f, 700f, 30f, 60f, 160f),
                    LP("Overcast Grey", "#e2e8ee", 1f, .9f, "#a8b4c0", .8f, "#aab8c6", 0.014f, fm, "#b0bcc8", .4f, 500f, 40f, 75f, 40f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                return new[]
                {
                    LP("Sunset Sea", "#ff9350", .7f, 1f, "#4e3040", .55f, "#6a4658", 0.01f, fm, "#f09068", .55f, 550f, 30f, 10f, 90f),
                    LP("Cold Amber", "#ffb878", .55f, 1f, "#404458", .5f, "#56607a", 0.012f, fm, "#c08a70", .5f, 500f, 30f, 17f, 220f),
                };
            }
            // Cyan Mist uses sun intensity 1.2, fog density 0.02, scatter 1 and ground depth 60,
            // the same numbers as ApplyTrawlerNightLighting.
            return new[]
            {
                LP("Cyan Mist", "#e5faff", 1.2f, .85f, "#b8e0fa", .95f, "#e5faff", 0.02f, fm, "#f2ffff", 1f, 400f, 60f, 55f, 30f),
                LP("Moonlit Deep", "#9cb8f0", .40f, .95f, "#22304f", .3f, "#16223c", 0.011f, fm, "#101a32", .35f, 400f, 30f, 40f, 300f),
                LP("Stormy Teal", "#6fa8a8", .32f, 1f, "#182c30", .25f, "#0f2226", 0.016f, fm, "#0c1c20", .3f, 400f, 30f, 66f, 170f),
            };
        }

        private static LightPreset[] WheelPresets(TimeOfDay tod)
        {
            FogMode fm = FogMode.ExponentialSquared;
            if (tod == TimeOfDay.Day)
            {
                // Misty uses the same fog density 0.02, scatter 1 and ground depth 60 as
                // ApplyTrawlerStyleFog at a multiplier of 1.
                return new[]
                {
                    LP("Misty", "#fff5e0", 1.2f, 1f, "#b4c0d8", .95f, "#e5faff", 0.02f, fm, "#f2ffff", 1f, 400f, 60f, 50f, 100f),
                    LP("Sunny Fair", "#fff2d0", 1.4f, 1f, "#a4b8d8", 1f, "#bcd0ec", 0f, fm, "#6aa8ec", 0.15f, 800f, 20f, 66f, 330f),
                    LP("Hazy Gold", "#ffdc98", 1.25f, 1f, "#b8aa98", .9f, "#ecd4a0", 0.006f, fm, "#e0c890", .35f, 600f, 30f, 30f, 210f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                return new[]
                {
                    LP("City Sunset", "#ffc36a", .8f, 1f, "#6b5330", .62f, "#d9b65d", 0.0095f, fm, "#ffd48c", .58f, 560f, 30f, 12f, 245f),
                    LP("Carnival Sunset", "#ff8040", .75f, 1f, "#50303a", .6f, "#86465a", 0.009f, fm, "#ff8c66", .55f, 550f, 30f, 10f, 40f),
                    LP("Pink Dusk", "#ff98b8", .6f, 1f, "#4c2e4c", .55f, "#7a4678", 0.01f, fm, "#e080b0", .5f, 550f, 30f, 16f, 200f),
                };
            }
            return new[]
            {
                LP("Purple Fair Night", "#ffb6d0", .36f, .95f, "#2e2650", .3f, "#2e2050", 0.012f, fm, "#2c2056", .4f, 400f, 30f, 42f, 260f),
                LP("Deep Blue", "#a0baff", .4f, .95f, "#26305a", .35f, "#1a2244", 0.01f, fm, "#141c40", .35f, 400f, 30f, 60f, 80f),
                LP("Carnival Glow", "#ffc888", .4f, .95f, "#382a40", .3f, "#341f3c", 0.012f, fm, "#2a1a38", .4f, 400f, 30f, 26f, 170f),
            };
        }

        private static LightPreset[] BuoyPresets(TimeOfDay tod)
        {
            FogMode fm = FogMode.ExponentialSquared;
            if (tod == TimeOfDay.Day)
            {
                return new[]
                {
                    LP("Polar Glare", "#f4faff", 1.5f, 1f, "#b4c8e0", 1f, "#e0eefa", 0.007f, fm, "#b4d4f4", .3f, 800f, 30f, 35f, 150f),
                    LP("Flat Grey", "#dde4ec", 1f, .9f, "#aab6c4", .8f, "#b8c4d0", 0.014f, fm, "#b8c4d0", .4f, 500f, 40f, 70f, 250f),
                    LP("Pink Polar", "#ffe0e0", 1.2f, 1f, "#bcaec4", .9f, "#f0d8e0", 0.01f, fm, "#e8c8d8", .4f, 600f, 30f, 14f, 30f),
                };
            }
            if (tod == TimeOfDay.Evening)
            {
                return new[]
                {
                    LP("Polar Twilight", "#ff9ab0", .6f, 1f, "#48385c", .5f, "#6a4c80", 0.011f, fm, "#c480b0", .5f, 550f, 30f, 7f, 300f),
                    LP("Amber Low Sun", "#ffb070", 0.65f, 1f, "#4a4058", .5f, "#706078", 0.01f, fm, "#e8a078", .5f, 550f, 30f, 12f, 100f),
                };
            }
            // All three buoy night presets use a sun intensity of 0.1 and a reflection intensity
            // of 0.1.
            return new[]
            {
                LP("Grey Overcast Night", "#9aa4b4", .1f, .95f, "#1a1b1e", .1f, "#1a1a1a", 0.012f, fm, "#141416", .3f, 400f, 30f, 55f, 200f),
                LP("Dim Moon", "#b8c0cc", .1f, .95f, "#17181a", .1f, "#1c1c1d", 0.012f, fm, "#131315", .3f, 400f, 30f, 35f, 320f),
                LP("Whiteout Blizzard", "#a0a8b0", .1f, .90f, "#1c1c1e", .1f, "#202022", .02f, fm, "#18181a", .3f, 300f, 40f, 70f, 60f),
            };
        }

        private void ApplyTrawlerStyleFog(float densityMultiplier)
        {
            // A non-positive multiplier falls back to 1.
            if (densityMultiplier <= 0f)
            {
                densityMultiplier = 1f;
            }

            Color fogColor = new Color(0.9f, 0.98f, 1f);
            // Fog density and ground fog depth scale with the multiplier: 0.32 gives 0.0064 and
            // 19.2.
            float density = 0.02f * densityMultiplier;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = density;
            SetGameFog(new Color(0.95f, 1f, 1f), fogColor, 1f, 500f, 400f, -10f, 60f * densityMultiplier);
        }

        private void ApplyDayLighting()
        {
            int count = _directionalLights.Count;
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                // Each light keeps its cached stock intensity (1 if uncached) but gets a warm
                // tint.
                L.intensity = _originalIntensities.ContainsKey(L) ? _originalIntensities[L] : 1f;
                L.color = new Color(1f, 0.96f, 0.88f);
            }
            ApplyShadowStrength(SHADOW_DAY);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.62f, 0.68f, 0.8f);
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = 1f;
            // Unity fog is off by default here; the scene-name branches below may turn it back on.
            RenderSettings.fog = false;
            SetGameFog(new Color(0.65f, 0.78f, 0.95f), new Color(0.75f, 0.85f, 0.98f), 0.15f, 500f, 800f, -5f, 20f);

            // Wheel, Train and Tower get dense trawler-style day fog; Truck gets a
            // lighter 0.32 of it. Other maps keep clear day air.
            if (_sceneName.Contains("wheel") || _sceneName.Contains("train"))
            {
                ApplyTrawlerStyleFog(1.0f);
            }
            else if (_sceneName.Contains("truck"))
            {
                ApplyTrawlerStyleFog(0.32f);
            }
            else if (_sceneName.Contains("tower"))
            {
                ApplyTrawlerStyleFog(1.0f);
            }
        }

        private void ApplyEveningLighting()
        {
            int count = _directionalLights.Count;
            // 0.65 × 2.85 ≈ 1.85, applied to every directional light.
            float intensity = 0.65f * EVENING_SUN_BOOST;
            Color sunColor = new Color(1f, 0.58f, 0.26f);
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                L.intensity = intensity;
                L.color = sunColor;
            }
            ApplyShadowStrength(SHADOW_EVENING);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.27f, 0.24f);
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = 0.7f;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.54f, 0.39f, 0.31f);
            RenderSettings.fogDensity = 0.008f;
            SetGameFog(new Color(1f, 0.7f, 0.5f), new Color(0.6f, 0.44f, 0.34f),
                       0.58f, 500f, 600f, -5f, 30f);
        }

        private void ApplyDuskLighting(float brightness)
        {
            // brightness scales the sun intensity, ambient and reflection; a non-positive value
            // means 1. For example, 1.9 gives an intensity of 0.38 and a reflection of 0.418.
            if (brightness <= 0f) brightness = 1f;
            Color sunColor = new Color(1f, 0.74f, 0.68f);
            float intensity = 0.2f * brightness;
            Color ambient = new Color(0.11f, 0.1f, 0.19f) * brightness;
            // Fog colour and density do not scale with brightness.
            Color fog = new Color(0.28f, 0.2f, 0.36f);

            int count = _directionalLights.Count;
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                L.intensity = intensity;
                L.color = sunColor;
            }
            ApplyShadowStrength(SHADOW_NIGHT);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = Mathf.Clamp01(0.22f * brightness);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fog;
            RenderSettings.fogDensity = 0.012f;
            SetGameFog(new Color(0.3f, 0.22f, 0.38f), new Color(0.32f, 0.22f, 0.38f),
                       0.4f, 500f, 400f, -5f, 30f);
        }

        /// <summary>
        /// Trawler nights use this bright, pale, dense-fog setup instead of the dusk path, with
        /// shadow strength 0.85.
        /// </summary>
        private void ApplyTrawlerNightLighting()
        {
            Color sunColor = new Color(0.9f, 0.98f, 1f);
            float intensity = 1.2f;
            Color ambient = new Color(0.72f, 0.88f, 0.98f);
            Color fog = new Color(0.9f, 0.98f, 1f);

            int count = _directionalLights.Count;
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                L.intensity = intensity;
                L.color = sunColor;
            }
            ApplyShadowStrength(0.85f);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = 0.95f;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fog;
            RenderSettings.fogDensity = 0.02f;
            SetGameFog(new Color(0.95f, 1f, 1f), new Color(0.9f, 0.98f, 1f), 1f, 500f, 400f, -10f, 60f);
        }

        private void ApplyIndoorLighting(float brightness)
        {
            // brightness scales the sun, ambient and reflection; a non-positive value means 1.
            if (brightness <= 0f) brightness = 1f;
            int count = _directionalLights.Count;
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                if (L == null) continue;
                L.intensity = 0.35f * brightness;
                L.color = new Color(0.95f, 0.88f, 0.78f);
            }
            ApplyShadowStrength(SHADOW_INDOOR);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.16f, 0.15f, 0.18f) * brightness;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = Mathf.Clamp01(0.25f * brightness);
            RenderSettings.fog = false;
            // Game fog gets zero scatter, minimum depths and a ground elevation of −1000, while
            // Unity fog is off.
            SetGameFog(new Color(0.02f, 0.02f, 0.03f), new Color(0.04f, 0.04f, 0.06f),
                       0f, 500f, 0.001f, -1000f, 0.001f);
        }

        private void ApplyNightLighting()
        {
            // Scene-name checks run in this order and the first match sets the dusk brightness.
            // Unmatched scenes get 1.35.
            if (_isTrawler)
            {
                ApplyTrawlerNightLighting();
                return;
            }
            if (_sceneName.Contains("crane"))
            {
                ApplyDuskLighting(1.0f);
                return;
            }
            if (_sceneName.Contains("lighthouse"))
            {
                ApplyDuskLighting(1.0f);
                return;
            }
            if (_sceneName.Contains("tower"))
            {
                ApplyDuskLighting(1.0f);
                return;
            }
            if (_sceneName.Contains("elevator"))
            {
                ApplyDuskLighting(1.5f);
                return;
            }
            if (_sceneName.Contains("roof"))
            {
                ApplyDuskLighting(1.9f);
                return;
            }
            if (_sceneName.Contains("train"))
            {
                ApplyDuskLighting(1.6f);
                return;
            }
            if (_sceneName.Contains("blimp"))
            {
                ApplyDuskLighting(1.3f);
                return;
            }
            if (_sceneName.Contains("menu") || _sceneName.Contains("customization"))
            {
                ApplyDuskLighting(1.25f);
                return;
            }
            // Default duskier lighting fallback
            ApplyDuskLighting(1.35f);
        }

        // Crane lighting by time: dusk for evening and night, stock day plus day fog.
        private void ApplyCraneLighting()
        {
            // Evening and night both use dusk at brightness 1.
            if (_timeOfDay == TimeOfDay.Evening)
            {
                ApplyDuskLighting(1.0f);
                return;
            }
            if (_timeOfDay == TimeOfDay.Day)
            {
                ApplyDayLighting();
                // The day fog is written after ApplyDayLighting, which had turned Unity fog off.
                ApplyCraneDayFog();
                return;
            }
            ApplyDuskLighting(1.0f);
        }

        private void ApplyCraneDayFog()
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.55f, 0.7f, 0.88f);
            RenderSettings.fogDensity = 0.008f;
            SetGameFog(new Color(0.68f, 0.82f, 0.96f), new Color(0.6f, 0.76f, 0.92f),
                       0.3f, 500f, 700f, -5f, 30f);
        }

        private void ApplyTimeOfDayLighting()
        {
            // Priority: indoor first, then a map preset, then crane, then the plain time-of-day
            // setup.
            if (_isIndoor)
            {
                ApplyIndoorLighting(1f);
                return;
            }
            // The beacon boost runs before preset selection, so it applies whichever preset wins.
            if (_mapKey == "buoy")
                ApplyBuoyBeacon();
            if (TryApplyMapPreset())
                return;
            if (_isCrane)
            {
                ApplyCraneLighting();
                return;
            }
            if (_timeOfDay == TimeOfDay.Day)
                ApplyDayLighting();
            else if (_timeOfDay == TimeOfDay.Evening)
                ApplyEveningLighting();
            else if (_timeOfDay == TimeOfDay.Night)
                ApplyNightLighting();
        }

        // ---- Material / surface helpers ----
        private static Color HexToColor(string hex)
        {
            // The leading '#' is optional, only the first six hex digits are read, and alpha is
            // always 1. For example, "ff8000" gives (1, 0.502, 0). Short or non-hex input gives
            // white.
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
        /// Case-insensitive substring test on the renderer's GameObject name.
        /// </summary>
        private static bool IsActorRenderer(string rName)
        {
            // Player characters are skipped so their materials are never
            // changed by the surface tweaks.
            return rName.IndexOf("Actor", StringComparison.OrdinalIgnoreCase)  >= 0 ||
                   rName.IndexOf("Ragdoll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   rName.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   rName.IndexOf("Costume", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Whether a material is wired with a normal (bump) map. A detail normal map
        // has its strength in _DetailNormalMapScale and is scaled separately.
        private static bool HasNormalMap(Material mat)
        {
            // True only when a normal texture is actually assigned, not just when the property
            // exists.
            if (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null) return true;
            if (mat.HasProperty("_NormalMap") && mat.GetTexture("_NormalMap") != null) return true;
            return false;
        }

        private static bool HasDetailNormalMap(Material mat)
        {
            return mat.HasProperty("_DetailNormalMap") && mat.GetTexture("_DetailNormalMap") != null;
        }

        // Blend a float property toward a target, caching the original on first touch so
        // it can be restored.
        private void BlendFloatProperty(Material mat, string prop, float target, float blend, Dictionary<Material, float> store)
        {
            // Materials without the property are skipped, and nothing is cached for them.
            if (!mat.HasProperty(prop)) return;
            // Blending always starts from the cached original, so repeated calls don't compound.
            // For example, an original of 0.8 with target 0.35 and blend 0.3 gives 0.665.
            if (!store.TryGetValue(mat, out float orig))
            {
                orig = mat.GetFloat(prop);
                store[mat] = orig;
            }
            mat.SetFloat(prop, Mathf.Lerp(orig, target, blend));
        }

        private void RestoreFloatProperties(Dictionary<Material, float> store, string prop)
        {
            foreach (var kv in store)
            {
                // Destroyed materials compare equal to null and are skipped; the store is emptied
                // afterwards.
                if (kv.Key != null && kv.Key.HasProperty(prop)) kv.Key.SetFloat(prop, kv.Value);
            }
            store.Clear();
        }

        // Sets the normal-map strength on every interior material and, optionally,
        // blends its surface 30% toward a satin finish. The original values are
        // cached on first touch and restored by Destroy.
        private void ApplyInteriorMaterialTweaks(float normalStrength, bool applySurfaceTweaks = true)
        {
            // Only MeshRenderers are visited. Shared materials are edited in place, so every
            // renderer using a material sees the change.
            MeshRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer mr = renderers[i];
                if (mr == null || mr.gameObject == null) continue;
                if (IsActorRenderer(mr.gameObject.name)) continue;
                Il2CppReferenceArray<Material> mats = mr.sharedMaterials;
                if (mats == null) continue;
                foreach (Material mat in mats)
                {
                    if (mat == null) continue;
                    // HashSet.Add returns false for a material already seen, including one the
                    // outdoor pass touched first.
                    if (!_modifiedMaterials.Add(mat)) continue; // already tweaked
                    // Normal strength is set outright, not blended: 1.6 indoors and 1.2 on the
                    // subway.
                    if (HasNormalMap(mat))
                    {
                        if (mat.HasProperty("_BumpScale"))
                        {
                            // Each original is stored before the first write, so Destroy can
                            // restore it.
                            if (!_originalBumpScales.ContainsKey(mat)) _originalBumpScales[mat] = mat.GetFloat("_BumpScale");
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
                    // The subway stops here, with only its normal maps changed.
                    if (!applySurfaceTweaks) continue;
                    const float TARGET_SMOOTH = 0.35f;
                    const float TARGET_METAL = 0.05f;
                    const float TARGET_ROUGH = 0.65f;
                    BlendFloatProperty(mat, "_Glossiness",   TARGET_SMOOTH, MATERIAL_BLEND, _originalGlossiness);
                    BlendFloatProperty(mat, "_Smoothness",   TARGET_SMOOTH, MATERIAL_BLEND, _originalSmoothness);
                    BlendFloatProperty(mat, "_GlossMapScale",TARGET_SMOOTH, MATERIAL_BLEND, _originalGlossMapScale);
                    BlendFloatProperty(mat, "_Metallic",     TARGET_METAL,  MATERIAL_BLEND, _originalMetallic);
                    BlendFloatProperty(mat, "_Roughness",    TARGET_ROUGH,  MATERIAL_BLEND, _originalRoughness);
                }
            }
        }

        // Outdoor: wet/dry surfaces and bright water. Sea/water materials get a strong
        // emission and white foam; on roof-like maps other surfaces are blended toward
        // the weather's smoothness.
        private void ApplyOutdoorSceneTweaks()
        {
            // Roof-like covers roof, trawler and lighthouse scenes; only these get surface
            // weathering.
            bool roofLike = _sceneName.Contains("roof") || _sceneName.Contains("trawler")
                        || _sceneName.Contains("lighthouse");

            // Target smoothness: snow 0.05, ash 0.20, rain 0.96. The roughness target is 1 minus
            // this.
            float smooth;
            if (_type == WeatherType.Snow) smooth = 0.05f;
            else if (_type == WeatherType.Ash) smooth = 0.20f;
            else smooth = 0.96f;

            // Rain adds a little metallic; snow and ash push metallic toward 0.
            float metal = _type == WeatherType.Rain ? 0.2f : 0f;

            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || renderer.gameObject == null) continue;
                string rName = renderer.gameObject.name;
                Il2CppReferenceArray<Material> mats = renderer.sharedMaterials;
                if (mats == null) continue;

                // TryCast returns null for renderers that aren't mesh renderers. Only mesh
                // renderers are weathered, while water is handled on any renderer.
                bool isMeshRenderer = renderer.TryCast<MeshRenderer>() != null;

                foreach (Material mat in mats)
                {
                    if (mat == null) continue;

                    string mName = mat.name.ToLower();
                    // "sea" counts unless the name also contains "seat".
                    bool isWater = mName.Contains("water") || mName.Contains("ocean") || mName.Contains("foam")
                                   || (mName.Contains("sea") && !mName.Contains("seat"));

                    if (isWater)
                    {
                        // Cache original values so unapply can restore them exactly.
                        if (!_originalWaterMaterials.ContainsKey(mat)) _originalWaterMaterials[mat] = new Material(mat);

                        // Emission is switched on so that the emission colour set below shows.
                        mat.EnableKeyword("_EMISSION");

                        // Trawler water glows cyan at (0.48, 1.36, 1.6); everywhere else it is
                        // white scaled by 1.25.
                        Color emission = _isTrawler ? new Color(0.3f, 0.85f, 1f) * 1.6f : Color.white * 1.25f;
                        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission);

                        if (mat.HasProperty("_FoamColor"))       mat.SetColor("_FoamColor", Color.white);
                        if (mat.HasProperty("_EdgeColor"))       mat.SetColor("_EdgeColor", Color.white);
                        if (mat.HasProperty("_RimColor"))        mat.SetColor("_RimColor", Color.white);
                        if (mat.HasProperty("_IntersectionColor")) mat.SetColor("_IntersectionColor", Color.white);
                        if (mat.HasProperty("_Foam"))            mat.SetFloat("_Foam", 1f);
                        if (mat.HasProperty("_FoamAmount"))      mat.SetFloat("_FoamAmount", 0.65f);
                        // Water skips the weathering below, even on roof-like maps.
                        continue;
                    }

                    // non-water materials outdoor surface weathering
                    if (roofLike && isMeshRenderer && !IsActorRenderer(rName))
                    {
                        // The marker set is shared with the interior pass, so a material is
                        // weathered at most once.
                        if (_modifiedMaterials.Add(mat))
                        {
                            // A 75% blend toward the weather target. Under rain, a smoothness of
                            // 0.2 becomes 0.2 + 0.76 × 0.75 = 0.77.
                            BlendFloatProperty(mat, "_Glossiness",   smooth, 0.75f, _originalGlossiness);
                            BlendFloatProperty(mat, "_Smoothness",   smooth, 0.75f, _originalSmoothness);
                            BlendFloatProperty(mat, "_GlossMapScale",smooth, 0.75f, _originalGlossMapScale);
                            BlendFloatProperty(mat, "_Metallic",     metal,  0.75f, _originalMetallic);
                            BlendFloatProperty(mat, "_Roughness",    1f - smooth, 0.75f, _originalRoughness);
                            mat.EnableKeyword("_GLOSSYREFLECTIONS_ON");
                            mat.EnableKeyword("_SPECULARHIGHLIGHTS_ON");
                        }
                    }
                }
            }
        }

        private void ApplyAtmosphericSettings()
        {
            // Flat ambient mode is set here; the lighting setups choose the colour later.
            RenderSettings.ambientMode = AmbientMode.Flat;
            EnhancePostProcessing();
            // Fixed AO boosts written as shader globals. Shaders that don't read these names are
            // unaffected.
            int aoProp = Shader.PropertyToID("_AmbientOcclusion");
            int aoStr  = Shader.PropertyToID("_AmbientOcclusionStrength");
            int occStr = Shader.PropertyToID("_OcclusionStrength");
            int aoInt  = Shader.PropertyToID("_AOIntensity");
            Shader.SetGlobalFloat(aoProp, 1.45f);
            Shader.SetGlobalFloat(aoStr,  1.45f);
            Shader.SetGlobalFloat(occStr, 1.35f);
            Shader.SetGlobalFloat(aoInt,  1.45f);
        }

        private void EnhancePostProcessing()
        {
            // Post-processing bump: stronger AO, color grading, bloom, vignette,
            // chromatic aberration and grain, on the scene Volumes' profile
            // components and on any matching effect MonoBehaviours.
            try
            {
                // First pass: the shared profile of every Volume, whose component list is found by
                // reflection.
                Volume[] volumes = UnityEngine.Object.FindObjectsOfType<Volume>();
                if (volumes != null)
                {
                    foreach (Volume v in volumes)
                    {
                        if (v == null) continue;
                        // sharedProfile is the profile asset itself, so edits reach every Volume
                        // that uses it.
                        object profileObj = v.sharedProfile;
                        if (profileObj == null) continue;
                        System.Collections.IEnumerable components = GetProfileComponents(profileObj);
                        if (components == null) continue;
                        foreach (object comp in components)
                        {
                            if (comp == null) continue;
                            ApplyPrettyEffect(comp);
                        }
                    }
                }

                // Second pass: any MonoBehaviour whose type name suggests an effect.
                // ApplyPrettyEffect repeats the name test to choose its branch.
                MonoBehaviour[] monos = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
                if (monos != null)
                {
                    foreach (MonoBehaviour m in monos)
                    {
                        if (m == null) continue;
                        string tn = m.GetType().Name;
                        if (tn.IndexOf("AmbientOcclusion", StringComparison.OrdinalIgnoreCase) >= 0
                         || tn.IndexOf("SSAO", StringComparison.OrdinalIgnoreCase)            >= 0
                         || tn.IndexOf("Occlusion", StringComparison.OrdinalIgnoreCase)       >= 0
                         || tn.IndexOf("ColorAdjustments", StringComparison.OrdinalIgnoreCase)>= 0
                         || tn.IndexOf("ColorGrading", StringComparison.OrdinalIgnoreCase)    >= 0
                         || tn.IndexOf("Bloom", StringComparison.OrdinalIgnoreCase)           >= 0
                         || tn.IndexOf("Vignette", StringComparison.OrdinalIgnoreCase)        >= 0
                         || tn.IndexOf("ChromaticAberration", StringComparison.OrdinalIgnoreCase) >= 0
                         || tn.IndexOf("Grain", StringComparison.OrdinalIgnoreCase)           >= 0)
                        {
                            ApplyPrettyEffect(m);
                        }
                    }
                }
            }
            catch (Exception) { /* never let a post-processing tweak break the run */ }
        }

        private void ApplyPrettyEffect(object effect)
        {
            if (effect == null) return;
            // Branches are tested in order and each returns, so a type name matching several keys
            // uses the first. "Occlusion" alone is enough to select the AO branch.
            string tn = effect.GetType().Name;
            if (tn.IndexOf("AmbientOcclusion", StringComparison.OrdinalIgnoreCase) >= 0
             || tn.IndexOf("SSAO", StringComparison.OrdinalIgnoreCase) >= 0
             || tn.IndexOf("Occlusion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Each value goes through both setters: SetVolumeParameter for wrapped parameter
                // objects, SetDirectProperty for plain members. Whichever shape the member has
                // takes the value.
                TrySetActive(effect);
                SetVolumeParameter(effect, "intensity", AO_INTENSITY);
                SetDirectProperty(effect, "intensity", AO_INTENSITY);
                SetVolumeParameter(effect, "aoIntensity", AO_INTENSITY);
                SetDirectProperty(effect, "aoIntensity", AO_INTENSITY);
                SetVolumeParameter(effect, "radius", AO_RADIUS);
                SetDirectProperty(effect, "radius", AO_RADIUS);
                SetVolumeParameter(effect, "aoRadius", AO_RADIUS);
                SetDirectProperty(effect, "aoRadius", AO_RADIUS);
                SetVolumeParameter(effect, "directLightingStrength", AO_DIRECT_LIGHTING_STRENGTH);
                SetDirectProperty(effect, "directLightingStrength", AO_DIRECT_LIGHTING_STRENGTH);
                SetVolumeParameter(effect, "ambientOnly", false);
                SetDirectProperty(effect, "ambientOnly", false);
                SetVolumeParameter(effect, "maxDepth", 0.55f);
                SetDirectProperty(effect, "maxDepth", 0.55f);
                return;
            }
            if (tn.IndexOf("ColorAdjustments", StringComparison.OrdinalIgnoreCase) >= 0
             || tn.IndexOf("ColorGrading", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TrySetActive(effect);
                SetVolumeParameter(effect, "postExposure", PRETTY_EXPOSURE);
                SetDirectProperty(effect, "postExposure", PRETTY_EXPOSURE);
                SetVolumeParameter(effect, "contrast", PRETTY_CONTRAST);
                SetDirectProperty(effect, "contrast", PRETTY_CONTRAST);
                SetVolumeParameter(effect, "saturation", PRETTY_SATURATION);
                SetDirectProperty(effect, "saturation", PRETTY_SATURATION);
                SetVolumeParameter(effect, "hueShift", 0f);
                SetDirectProperty(effect, "hueShift", 0f);
                // A faint warm filter: red up 2%, blue down 3%.
                Color filter = new Color(1.02f, 1f, 0.97f, 1f);
                SetVolumeParameter(effect, "colorFilter", filter);
                SetDirectProperty(effect, "colorFilter", filter);
                return;
            }
            if (tn.IndexOf("Bloom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TrySetActive(effect);
                SetVolumeParameter(effect, "intensity", PRETTY_BLOOM_INTENSITY);
                SetDirectProperty(effect, "intensity", PRETTY_BLOOM_INTENSITY);
                SetVolumeParameter(effect, "threshold", PRETTY_BLOOM_THRESHOLD);
                SetDirectProperty(effect, "threshold", PRETTY_BLOOM_THRESHOLD);
                SetVolumeParameter(effect, "scatter", PRETTY_BLOOM_SCATTER);
                SetDirectProperty(effect, "scatter", PRETTY_BLOOM_SCATTER);
                Color bloomTint = new Color(1f, 0.98f, 0.94f, 1f);
                SetVolumeParameter(effect, "tint", bloomTint);
                SetDirectProperty(effect, "tint", bloomTint);
                return;
            }
            if (tn.IndexOf("Vignette", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TrySetActive(effect);
                SetVolumeParameter(effect, "intensity", PRETTY_VIGNETTE);
                SetDirectProperty(effect, "intensity", PRETTY_VIGNETTE);
                SetVolumeParameter(effect, "smoothness", PRETTY_VIGNETTE_SMOOTHNESS);
                SetDirectProperty(effect, "smoothness", PRETTY_VIGNETTE_SMOOTHNESS);
                SetVolumeParameter(effect, "rounded", true);
                SetDirectProperty(effect, "rounded", true);
                return;
            }
            if (tn.IndexOf("ChromaticAberration", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TrySetActive(effect);
                SetVolumeParameter(effect, "intensity", PRETTY_CHROMATIC);
                SetDirectProperty(effect, "intensity", PRETTY_CHROMATIC);
                Vector2 aberrationAmounts = new Vector2(PRETTY_CHROMATIC, PRETTY_CHROMATIC);
                SetVolumeParameter(effect, "intensity", aberrationAmounts);
                SetDirectProperty(effect, "intensity", aberrationAmounts);
                return;
            }
            if (tn.IndexOf("Grain", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TrySetActive(effect);
                SetVolumeParameter(effect, "intensity", PRETTY_GRAIN);
                SetDirectProperty(effect, "intensity", PRETTY_GRAIN);
                return;
            }
        }

        private static readonly BindingFlags _reflectFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // A volume profile exposes its components under several member names depending
        // on the pipeline version; try each until one is readable.
        private static System.Collections.IEnumerable GetProfileComponents(object profile)
        {
            // Fields are tried before properties. The first non-null value is returned if it is
            // enumerable; otherwise the result is null.
            if (profile == null) return null;
            Type type = profile.GetType();
            object value = null;
            string[] names = { "components", "settings", "m_Settings", "_components", "_settings" };
            foreach (string n in names)
            {
                FieldInfo field = type.GetField(n, _reflectFlags);
                if (field != null)
                {
                    value = field.GetValue(profile);
                    if (value != null) break;
                }
            }
            if (value == null)
            {
                foreach (string n in names)
                {
                    PropertyInfo prop = type.GetProperty(n, _reflectFlags);
                    if (prop != null && prop.CanRead)
                    {
                        value = prop.GetValue(profile, null);
                        if (value != null) break;
                    }
                }
            }
            return value as System.Collections.IEnumerable;
        }

        private static void TrySetActive(object component)
        {
            // Sets bool "active" and "enabled" to true where they are writable; exceptions from
            // either setter are ignored.
            if (component == null) return;
            Type type = component.GetType();
            PropertyInfo active = type.GetProperty("active", _reflectFlags);
            if (active != null && active.CanWrite && active.PropertyType == typeof(bool))
            {
                try { active.SetValue(component, true, null); } catch { }
            }
            PropertyInfo enabled = type.GetProperty("enabled", _reflectFlags);
            if (enabled != null && enabled.CanWrite && enabled.PropertyType == typeof(bool))
            {
                try { enabled.SetValue(component, true, null); } catch { }
            }
        }

        // Sets a volume parameter object's "value" and marks it overridden. Returns
        // false if the member is missing or is a plain value rather than a parameter.
        private static bool SetVolumeParameter(object component, string parameterName, object value)
        {
            // Finds the member as a field, then as a property. It writes the member's inner
            // "value" and sets "overrideState" to true, which is what makes a volume parameter
            // take effect.
            if (component == null || string.IsNullOrEmpty(parameterName) || value == null) return false;
            Type type = component.GetType();
            object param = null;
            FieldInfo field = type.GetField(parameterName, _reflectFlags);
            if (field != null) param = field.GetValue(component);
            if (param == null)
            {
                PropertyInfo prop = type.GetProperty(parameterName, _reflectFlags);
                if (prop != null && prop.CanRead) param = prop.GetValue(component, null);
            }
            if (param == null) return false;

            Type paramType = param.GetType();
            // Plain values such as floats, colours or vectors are left to SetDirectProperty, so
            // the two setters don't both write the same member.
            if (IsDirectValueType(paramType)) return false;

            bool set = false;
            FieldInfo valueField = paramType.GetField("value", _reflectFlags);
            if (valueField != null)
            {
                try
                {
                    // The conversion handles, for example, a float supplied for an int parameter.
                    valueField.SetValue(param, ConvertParameterValue(valueField.FieldType, value));
                    set = true;
                }
                catch { return false; }
            }
            else
            {
                PropertyInfo valueProp = paramType.GetProperty("value", _reflectFlags);
                if (valueProp != null && valueProp.CanWrite)
                {
                    try
                    {
                        valueProp.SetValue(param, ConvertParameterValue(valueProp.PropertyType, value), null);
                        set = true;
                    }
                    catch { return false; }
                }
            }
            // Without a writable "value", overrideState is left alone and false is returned.
            if (!set) return false;

            FieldInfo overrideField = paramType.GetField("overrideState", _reflectFlags);
            if (overrideField != null && overrideField.FieldType == typeof(bool))
            {
                try { overrideField.SetValue(param, true); } catch { }
            }
            else
            {
                PropertyInfo overrideProp = paramType.GetProperty("overrideState", _reflectFlags);
                if (overrideProp != null && overrideProp.CanWrite && overrideProp.PropertyType == typeof(bool))
                {
                    try { overrideProp.SetValue(param, true, null); } catch { }
                }
            }
            return true;
        }

        // Writes a plain field or property of the given name.
        private static bool SetDirectProperty(object target, string name, object value)
        {
            // Returns false for a null target, an empty name or a null value.
            if (target == null || string.IsNullOrEmpty(name) || value == null) return false;
            Type type = target.GetType();
            FieldInfo field = type.GetField(name, _reflectFlags);
            // Readonly fields are skipped, and a failed field write falls through to a property of
            // the same name.
            if (field != null && !field.IsInitOnly)
            {
                try
                {
                    field.SetValue(target, ConvertParameterValue(field.FieldType, value));
                    return true;
                }
                catch { }
            }
            PropertyInfo prop = type.GetProperty(name, _reflectFlags);
            if (prop != null && prop.CanWrite)
            {
                try
                {
                    prop.SetValue(target, ConvertParameterValue(prop.PropertyType, value), null);
                    return true;
                }
                catch { }
            }
            return false;
        }

        private static bool IsDirectValueType(Type t)
        {
            // A null type counts as direct, so SetVolumeParameter stops.
            if (t == null) return true;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (t == typeof(Color) || t == typeof(Color32) || t == typeof(Vector2) || t == typeof(Vector3) ||
                t == typeof(Vector4) || t == typeof(Quaternion) || t == typeof(Rect) || t == typeof(Bounds))
                return true;
            return false;
        }

        private static object ConvertParameterValue(Type targetType, object value)
        {
            if (value == null) return null;
            // A value that already fits the target type passes through unchanged.
            if (targetType.IsInstanceOfType(value)) return value;
            if (targetType.IsEnum)
            {
                try
                {
                    // Enums accept an int or a case-insensitive name.
                    if (value is int) return Enum.ToObject(targetType, (int)value);
                    if (value is string) return Enum.Parse(targetType, (string)value, true);
                }
                catch { }
            }
            try
            {
                // Numeric targets use Convert: 0.55f becomes a double, and 0.16f becomes 0 for an
                // int.
                if (targetType == typeof(float)) return Convert.ToSingle(value);
                if (targetType == typeof(int)) return Convert.ToInt32(value);
                if (targetType == typeof(bool)) return Convert.ToBoolean(value);
                if (targetType == typeof(double)) return Convert.ToDouble(value);
            }
            catch { }
            // Any other value is returned as is; if the type doesn't fit, the caller's SetValue
            // throws and its catch absorbs it.
            return value;
        }

        // Truck maps get a pair of spot headlights (WeatherHeadlightL/R) on every
        // object named "cab" or "truck". They live in the scene until Destroy removes
        // them.
        private void SpawnHeadlights()
        {
            if (!_sceneName.Contains("truck"))
                return;
            // Walks every root object of the active scene recursively.
            Scene scene = SceneManager.GetActiveScene();
            foreach (GameObject root in scene.GetRootGameObjects())
                FindAndSetupTruckHeadlights(root.transform);
        }

        private void FindAndSetupTruckHeadlights(Transform t)
        {
            if (t == null)
                return;
            string nm = t.name.ToLower();
            // Exact name match after lowercasing. Children are still searched, so nested cabs get
            // lights too.
            if (nm == "cab" || nm == "truck")
            {
                // An existing WeatherHeadlightL child marks the object as done, so repeated calls
                // don't double up.
                if (t.Find("WeatherHeadlightL") == null)
                {
                    // Placed 1.1 units to either side, 0.8 up and 2.8 forward in the object's
                    // local space.
                    CreateHeadlight(t, new Vector3(-1.1f, 0.8f, 2.8f), "WeatherHeadlightL");
                    CreateHeadlight(t, new Vector3(1.1f, 0.8f, 2.8f), "WeatherHeadlightR");
                }
            }
            for (int i = 0; i < t.childCount; i++)
                FindAndSetupTruckHeadlights(t.GetChild(i));
        }

        private void CreateHeadlight(Transform parent, Vector3 localPos, string name)
        {
            GameObject go = new GameObject(name);
            // Tracked so that Destroy removes it.
            _headlights.Add(go);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // 15° about X pitches the beam downward.
            go.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = Color.white;
            light.intensity = 18f;
            light.range = 50f;
            light.spotAngle = 50f;
        }

        // ---- Audio (rain/snow loop + thunder) ----
        private void SetupAudio()
        {
            // No audio at all for None or lighthouse scenes, so thunder strikes there are silent.
            if (_type == WeatherType.None || _isLighthouse) return;

            _audioHost = new GameObject("WeatherAudioHost")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _weatherAudioSource = _audioHost.AddComponent<AudioSource>();
            _thunderAudioSource = _audioHost.AddComponent<AudioSource>();
            // spatialBlend 0 makes both sources 2D, so volume doesn't depend on where the camera
            // is.
            _weatherAudioSource.spatialBlend = 0f;
            _thunderAudioSource.spatialBlend = 0f;

            // Clips are read from the Mods folder next to the game's data folder.
            string modsDir = Path.Combine(Application.dataPath, "..", "Mods");

            // Ash has no loop; snow and rain each have their own file.
            if (_type != WeatherType.Ash)
            {
                string fileName = _type == WeatherType.Snow ? "snowloop.wav" : "rainloop.wav";
                _weatherClip = LoadWavFromFile(Path.Combine(modsDir, fileName));
                if (_weatherClip != null)
                {
                    _weatherAudioSource.clip = _weatherClip;
                    _weatherAudioSource.loop = true;
                    _weatherAudioSource.volume = 0.45f;
                    _weatherAudioSource.Play();
                }
            }

            _thunderClips.Clear();
            // A case-insensitive path set, so the wildcard scan below skips files already loaded
            // by their fixed names when the path strings match.
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] names = { "thunder 1.wav", "thunder 2.wav", "thunder1.wav", "thunder2.wav", "thunder.wav" };
            foreach (string name in names)
            {
                string path = Path.Combine(modsDir, name);
                // Missing files and paths already loaded are skipped.
                if (!File.Exists(path) || !loaded.Add(path)) continue;
                AudioClip clip = LoadWavFromFile(path);
                if (clip != null) _thunderClips.Add(clip);
            }
            if (Directory.Exists(modsDir))
            {
                try
                {
                    // Adds any other top-level .wav file with "thunder" in its name.
                    string[] extras = Directory.GetFiles(modsDir, "*thunder*.wav", SearchOption.TopDirectoryOnly);
                    foreach (string path in extras)
                    {
                        if (!loaded.Add(path)) continue;
                        AudioClip clip = LoadWavFromFile(path);
                        if (clip != null) _thunderClips.Add(clip);
                    }
                }
                catch (Exception) { /* enumeration is best-effort */ }
            }
            MelonLogger.Msg($"[WeatherGB] Loaded {_thunderClips.Count} thunder sound effect(s).");
        }

        // Per-clip level compensation: clips differ in loudness, so each strike
        // scales back toward a common level.
        private float GetThunderVolume(AudioClip clip)
        {
            if (clip == null) return 1.0f;

            // The name is the file name without its extension. "2" is tested first, so a name
            // containing both digits gets the quiet range; "thunder 2" plays at 0.42 to 0.48.
            string name = clip.name.ToLower();
            if (name.Contains("2")) return UnityEngine.Random.Range(0.42f, 0.48f);
            if (name.Contains("1")) return UnityEngine.Random.Range(1.0f, 1.15f);
            return UnityEngine.Random.Range(0.8f, 0.9f);
        }

        private AudioClip LoadWavFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
            try
            {
                byte[] b = File.ReadAllBytes(filePath);
                // 44 bytes is the smallest canonical header with RIFF, fmt and data chunk headers.
                if (b.Length < 44) return null;
                // Bytes 0-3 must read "RIFF" and bytes 8-11 "WAVE"; the size field in bytes 4-7 is
                // not checked.
                if (b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' ||
                    b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;

                // Walks the chunks from offset 12. Each chunk has a 4-byte id and a 4-byte
                // little-endian size, and odd sizes are followed by one pad byte.
                int pos = 12, fmt = -1, dat = -1;
                uint dataSize = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    uint csz = BitConverter.ToUInt32(b, pos + 4);
                    if (id == "fmt ") fmt = pos + 8;
                    else if (id == "data") { dat = pos + 8; dataSize = csz; }
                    pos += 8 + (int)csz;
                    if ((csz & 1) != 0) pos++;
                    // Stops once both chunks are found and the walk has passed the end of the data
                    // chunk.
                    if (fmt != -1 && dat != -1 && pos >= dat + (int)dataSize) break;
                }
                if (fmt == -1 || dat == -1) return null;

                // fmt fields: format tag at +0, channels at +2, sample rate at +4, bits per sample
                // at +14.
                ushort aFmt = BitConverter.ToUInt16(b, fmt);
                ushort ch = BitConverter.ToUInt16(b, fmt + 2);
                uint rate = BitConverter.ToUInt32(b, fmt + 4);
                ushort bits = BitConverter.ToUInt16(b, fmt + 14);
                // Tag 0xFFFE is WAVE_FORMAT_EXTENSIBLE; its real format tag is at offset +24 of
                // the fmt body.
                if (aFmt == 0xFFFE && fmt + 26 <= b.Length) aFmt = BitConverter.ToUInt16(b, fmt + 24);

                int bytesPerSample = bits / 8;
                if (bytesPerSample <= 0 || ch == 0 || rate == 0) return null;

                // A data chunk that claims more bytes than the file holds is cut to what remains.
                if ((long)dat + dataSize > b.Length) dataSize = (uint)Math.Max(0, b.Length - dat);
                // For example, 16-bit stereo with 176400 data bytes gives 88200 samples and 44100
                // frames.
                int total = (int)((long)dataSize / bytesPerSample);
                int frames = total / ch;
                if (frames <= 0) return null;

                float[] data = new float[total];
                int t = dat;
                // Integer PCM is scaled to about −1..1. 8-bit samples are unsigned around 128;
                // wider sizes are signed little-endian.
                if (aFmt == 1)
                {
                    if (bits == 8)
                        for (int i = 0; i < total; i++) { data[i] = (b[t] - 128) / 128.0f; t += 1; }
                    else if (bits == 16)
                        for (int i = 0; i < total; i++) { short v = (short)(b[t] | (b[t + 1] << 8)); data[i] = v * (1.0f / 32768.0f); t += 2; }
                    else if (bits == 24)
                        for (int i = 0; i < total; i++)
                        {
                            int v = b[t] | (b[t + 1] << 8) | (b[t + 2] << 16);
                            // Sign-extends 24-bit samples whose top bit is set.
                            if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                            data[i] = v * (1.0f / 8388608.0f); t += 3;
                        }
                    else if (bits == 32)
                        for (int i = 0; i < total; i++)
                        {
                            int v = b[t] | (b[t + 1] << 8) | (b[t + 2] << 16) | (b[t + 3] << 24);
                            data[i] = v * (1.0f / 2147483648.0f); t += 4;
                        }
                    else return null;
                }
                else if (aFmt == 3 && bits == 32)
                {
                    // Format 3 is IEEE float; 32-bit samples are clamped to −1..1.
                    for (int i = 0; i < total; i++) { data[i] = Mathf.Clamp(BitConverter.ToSingle(b, t), -1f, 1f); t += 4; }
                }
                else return null;

                // A non-streaming clip named after the file. SetData writes the interleaved
                // samples from offset 0.
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), frames, ch, (int)rate, false);
                clip.hideFlags = HideFlags.HideAndDontSave;
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception ex) { MelonLogger.Warning("[WeatherGB] Failed loading audio '" + filePath + "': " + ex.Message); return null; }
        }

        private GameObject CreateFogBillow()
        {
            GameObject f = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed, so the rain raycasts never land on a billow.
            UnityEngine.Object.Destroy(f.GetComponent<Collider>());
            MeshRenderer mr = f.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.sharedMaterial = _fogMaterial;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            // Uniform scale of 22 to 42 units.
            f.transform.localScale = Vector3.one * UnityEngine.Random.Range(22f, 42f);
            ResetFogPosition(f);
            return f;
        }

        private void DestroyGameObject(GameObject go)
        {
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private void TriggerSplash(Vector3 hitPoint, Vector3 hitNormal)
        {
            // Circular buffer recycling instead of per-splash allocations
            if (_type != WeatherType.Rain || _isGirders) return;

            // ref into the struct array, so the writes below land in the buffer rather than in a
            // copy.
            ref SplashInstance slot = ref _splashCircularBuffer[_nextSplashIndex];
            // First use of a slot creates its quad; later uses reuse it.
            if (slot.GameObject == null)
            {
                GameObject sp = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(sp.GetComponent<Collider>());
                slot.Renderer = sp.GetComponent<MeshRenderer>();
                if (slot.Renderer != null)
                {
                    slot.Renderer.sharedMaterial = _splashMaterial;
                    slot.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                    slot.Renderer.receiveShadows = false;
                }
                slot.GameObject = sp;
                slot.Transform = sp.transform;
            }

            slot.IsActive = true;
            slot.GameObject.SetActive(true);

            // Surface Offset: Offset splashes by +0.04 along the hit normal so they spawn
            // cleanly on top of the surface instead of inside it.
            slot.BasePosition = hitPoint + (hitNormal * 0.04f);
            slot.Transform.position = slot.BasePosition;
            // FromToRotation turns the quad's +Z onto the hit normal, and the outer AngleAxis adds
            // a random spin about that normal.
            slot.Transform.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), hitNormal) * Quaternion.FromToRotation(Vector3.forward, hitNormal);
            // Starts at 0.08 and grows toward StartScale (0.85 to 1.25) as the splash fades in
            // Update.
            slot.Transform.localScale = Vector3.one * 0.08f;
            slot.StartScale = Vector3.one * UnityEngine.Random.Range(0.85f, 1.25f);

            slot.Life = RAIN_DEATH_DURATION;
            slot.MaxLife = RAIN_DEATH_DURATION;

            // Advances even if the next slot is still active, so after slot 31 comes slot 0.
            _nextSplashIndex = (_nextSplashIndex + 1) % MAX_SPLASHES;
        }

        private void ResetFogPosition(GameObject f)
        {
            // Without a camera the billow keeps its current position.
            if (_mainCameraTransform == null) return;
            Vector3 centre = _mainCameraTransform.position;
            // Within ±40 units horizontally and from 5 below to 15 above the camera, at a random
            // yaw. Update overrides the rotation with the camera's on the next frame.
            f.transform.position = centre + new Vector3(
                UnityEngine.Random.Range(-40f, 40f),
                UnityEngine.Random.Range(-5f, 15f),
                UnityEngine.Random.Range(-40f, 40f));
            f.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        }

        private void ResetParticleSimulation(ref ParticleSimData p, Vector3 boxCenter, bool isStartup = false)
        {
            float rx = UnityEngine.Random.Range(-BOX_W, BOX_W);
            float rz = UnityEngine.Random.Range(-BOX_W, BOX_W);
            // Rejection sampling keeps drops out of a radius-4 circle around the box centre (16 =
            // 4²).
            while ((rx * rx + rz * rz) < 16f)
            {
                rx = UnityEngine.Random.Range(-BOX_W, BOX_W);
                rz = UnityEngine.Random.Range(-BOX_W, BOX_W);
            }

            // Startup spreads drops over the whole box height. Respawns land near the top, 41 to
            // 49 units above the centre.
            float ry = isStartup ? UnityEngine.Random.Range(BOX_H_DOWN, BOX_H_UP) : (BOX_H_UP + UnityEngine.Random.Range(-4f, 4f));

            p.Position = boxCenter + new Vector3(rx, ry, rz);
            // Until a raycast says otherwise, the landing height is the box floor.
            p.CollisionY = boxCenter.y + BOX_H_DOWN;
            p.HasCollisionPoint = false;
            p.CollisionNormal = Vector3.up;
            p.DeathTimer = 0;
        }

        // Closest solid hit below the origin; trigger colliders only count when they
        // are named like water.
        private bool FindSurfaceBelow(Vector3 origin, float maxDist, out Vector3 point, out Vector3 normal)
        {
            // At most 8 hits are kept in the shared buffer. Triggers are included in the query so
            // that water volumes can count.
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, _raycastBuffer, maxDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            float closestDist = float.MaxValue;
            int closestIndex = -1;

            for (int i = 0; i < hitCount; i++)
            {
                var hit = _raycastBuffer[i];
                if (hit.collider == null) continue;
                if (hit.collider.isTrigger)
                {
                    string n = hit.collider.gameObject.name.ToLower();
                    if (!n.Contains("water") && !n.Contains("ocean") && !n.Contains("sea") && !n.Contains("liquid"))
                        continue;
                }
                // RaycastNonAlloc returns hits in no particular order, so the nearest one is
                // chosen by distance.
                if (hit.distance < closestDist)
                {
                    closestDist = hit.distance;
                    closestIndex = i;
                }
            }

            if (closestIndex != -1)
            {
                point = _raycastBuffer[closestIndex].point;
                normal = _raycastBuffer[closestIndex].normal;
                return true;
            }

            // With no valid hit, the outputs default to the origin point and world up.
            point = Vector3.zero;
            normal = Vector3.up;
            return false;
        }

        // ---- Thunder fade driver ----
        private static float ThunderCurve(float t)
        {
            // Times in seconds: a linear rise to 1 by 0.04, a hold until 0.10, a dip to 0.45 at
            // 0.14, a climb to about 0.95 by 0.18, then a quadratic fall to 0 at 1.2 (0.18 +
            // 1.02). For example, t = 0.69 gives u = 0.5 and a value of 0.25.
            if (t <= 0f) return 0f;
            if (t < 0.04f) return t / 0.04f;
            if (t < 0.10f) return 1f;
            if (t < 0.14f) return Mathf.Lerp(1f, 0.45f, (t - 0.10f) / 0.04f);
            if (t < 0.18f) return Mathf.Lerp(0.45f, 0.95f, (t - 0.14f) / 0.04f);
            if (t < FLASH_DURATION)
            {
                float u = 1f - (t - 0.18f) / 1.02f;
                return u * u;
            }
            return 0f;
        }

        private void StartThunder()
        {
            try
            {
                if (!_thunderActive)
                {
                    // Cache pre-flash values only at the start of a flash sequence.
                    // A second strike landing during the fade won't capture the
                    // already-elevated lighting as its "pre-flash" baseline.
                    _preFlashIntensities.Clear();
                    // Baselines are stored in list order. A null light gets 1, so the indices stay
                    // aligned with _directionalLights.
                    foreach (Light L in _directionalLights) _preFlashIntensities.Add(L != null ? L.intensity : 1f);
                    _preFlashAmbient = RenderSettings.ambientLight;
                    _thunderActive = true;
                }
                // Restarts the curve even when a flash is already fading.
                _thunderStartTime = Time.time;

                FireLightning();

                if (_thunderAudioSource != null && _thunderClips.Count > 0)
                {
                    // Each strike gets a random clip, a pitch of 0.9 to 1.1, and a per-clip
                    // volume.
                    AudioClip clip = _thunderClips[UnityEngine.Random.Range(0, _thunderClips.Count)];
                    _thunderAudioSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                    _thunderAudioSource.PlayOneShot(clip, GetThunderVolume(clip));
                }

                // UpdateThunderFade sets this again when the flash ends.
                _nextThunderTime = Time.time + UnityEngine.Random.Range(14f, 28f);
            }
            catch (Exception ex) { MelonLogger.Error($"[WeatherGB] StartThunder FAILED: {ex}"); }
        }

        private void UpdateThunderFade(float dt)
        {
            // Measured from the latest strike, so overlapping strikes share one curve.
            float elapsed = Time.time - _thunderStartTime;
            float curveValue = ThunderCurve(elapsed);

            // Directional lights rise by up to 7 over their baseline; a curve value of 0.25 adds
            // 1.75.
            float intensityBoost = 7.0f * curveValue;
            Color ambientFlash = new Color(0.62f, 0.82f, 1f);
            // Ambient moves from the pre-flash colour toward a pale blue by the same curve value.
            Color currentAmbient = Color.Lerp(_preFlashAmbient, ambientFlash, curveValue);

            SetLighting(intensityBoost, currentAmbient);
            SetBoltIntensity(curveValue);

            // Flicker: regenerate bolt geometry at fixed intervals so it
            // lives-and-dies rather than just alpha-fading.
            if (_boltGo != null && _boltGo.activeSelf)
            {
                _boltAnimTimer += dt;
                if (_boltAnimTimer >= BOLT_ANIM_INTERVAL)
                {
                    _boltAnimTimer = 0f;
                    // Crackle runs from 1.2 at the peak down to 0.8, and the curve also scales
                    // ribbon alpha, so the jitter calms as the bolt fades.
                    RegenerateBolt(0.8f + 0.4f * curveValue, curveValue);
                }
            }

            // At the end, the baselines come back exactly, the bolt and its light are hidden, and
            // the next automatic strike is rescheduled 14 to 28 s later.
            if (elapsed >= FLASH_DURATION)
            {
                SetLighting(0f, _preFlashAmbient);
                SetBoltIntensity(0f);
                if (_boltGo != null) _boltGo.SetActive(false);
                _thunderActive = false;
                _nextThunderTime = Time.time + UnityEngine.Random.Range(14f, 28f);
            }
        }

        // Manual lightning test hotkey (backslash). Polled through the Input System.
        private static bool BoltKeyPressed()
        {
            Keyboard kb = Keyboard.current;
            // No keyboard device means no press.
            return kb != null && kb.backslashKey.wasPressedThisFrame;
        }

        // ---- Update + physics ----
        public void Update(float dt)
        {
            MaintainSunRotation();

            // Camera lookup retried every frame until one exists.
            if (_mainCamera == null)
            {
                _mainCamera = Camera.main;
                _mainCameraTransform = (_mainCamera != null) ? _mainCamera.transform : null;
            }

            // Only non-None types build the bolt, so on None the hotkey just logs a warning.
            if (BoltKeyPressed())
            {
                if (_boltGo == null)
                    MelonLogger.Warning("[WeatherGB] Hotkey pressed but boltGo is null - InitLightning failed.");
                else
                {
                    MelonLogger.Msg("[WeatherGB] Hotkey \\. Manual thunder fired.");
                    StartThunder();            // render path: FireLightning + flash + lights
                }
            }

            // Indoor / none map: nothing particle-side to simulate, but a thunder
            // strike may still be mid-fade and needs the same teardown the outdoor
            // path runs - otherwise the plasma light and DirectionalLight boost stay
            // lit forever.
            if (_type == WeatherType.None || _simData == null)
            {
                if (_thunderActive) UpdateThunderFade(dt);
                return;
            }

            // Particle work and the thunder update at the end both need the camera; without it the
            // frame stops here.
            if (_mainCameraTransform == null) return;
            Vector3 c = _mainCameraTransform.position;
            Quaternion camRot = _mainCameraTransform.rotation;
            Vector3 viewR = _mainCameraTransform.right;
            Vector3 viewU = _mainCameraTransform.up;
            Vector3 viewF = _mainCameraTransform.forward; // for camera-aligned quads
            // The box centre follows the camera each frame, 15 units along its forward direction.
            Vector3 boxCenter = c + (viewF * 15f);
            float now = Time.time;

            // Bounded queue drain.
            for (int r = 0; _raycastQueue.Count > 0 && r < MAX_RAYCASTS_PER_FRAME; r++)
            {
                // At most 64 entries per frame, including entries skipped because their drop
                // already has a landing point.
                int particleIndex = _raycastQueue.Dequeue();
                ref ParticleSimData rp = ref _simData[particleIndex];

                if (!rp.HasCollisionPoint)
                {
                    // Casts 200 units down from the drop; after a respawn the drop sits 41 to 49
                    // units above the box centre.
                    if (FindSurfaceBelow(rp.Position, 200f, out Vector3 hit, out Vector3 nrm))
                    {
                        rp.HasCollisionPoint = true;
                        rp.CollisionPoint = hit;
                        rp.CollisionNormal = nrm;
                        rp.CollisionY = hit.y;
                    }
                    else
                    {
                        rp.HasCollisionPoint = false;
                        rp.CollisionNormal = Vector3.up;
                        // With no surface, the box floor becomes the landing height and the drop
                        // simply recycles when it falls out of the box.
                        rp.CollisionY = boxCenter.y + BOX_H_DOWN;
                    }
                }
            }

            // Camera axes are unpacked into floats for the per-vertex math below.
            float axR = viewR.x, ayR = viewR.y, azR = viewR.z;
            float axU = viewU.x, ayU = viewU.y, azU = viewU.z;
            float axF = viewF.x, ayF = viewF.y, azF = viewF.z;

            // Rain leans along the camera's right by 4.5 against a fall of 40, about 6.4° from
            // vertical, and streaks are stretched along this direction.
            Vector3 lDir = new Vector3(axR * 4.5f, -_rainSpeed, azR * 4.5f);
            Vector3 velDir = lDir.normalized;
            // The thickness axis is perpendicular to both the fall direction and the view
            // direction, so the streaks face the camera.
            Vector3 thickDir = Vector3.Cross(velDir, viewF).normalized;
            float thickX = thickDir.x, thickY = thickDir.y, thickZ = thickDir.z;
            float velX = velDir.x, velY = velDir.y, velZ = velDir.z;

            // One shared sway term for all rain drops this frame.
            float swayTime = Mathf.Sin(now * 0.8f);

            bool isRain = _type == WeatherType.Rain;
            bool isSnow = _type == WeatherType.Snow;

            for (int i = 0; i < _particleCount; i++)
            {
                // ref, so edits update the array element directly.
                ref ParticleSimData p = ref _simData[i];

                // parentBoxPos is the working position. It is stored back into p.Position only
                // when the drop moves freely and stays in the box.
                Vector3 parentBoxPos = p.Position;
                float currentScale = 1f;
                bool hitCollision = false;

                // Rain "death": after a drop lands on a surface it sits just above
                // the splash point, shrinks and fades, then recycles back to the top.
                if (isRain && p.DeathTimer > 0f)
                {
                    // A positive DeathTimer means the drop is parked and fading.
                    p.DeathTimer -= dt;
                    if (p.DeathTimer > 0f)
                    {
                        // t runs from 1 to 0 over 0.32 s and drives both size and alpha. With 0.16
                        // s left, the drop is at half size and alpha 0.475.
                        float t = p.DeathTimer / RAIN_DEATH_DURATION;
                        currentScale = t;
                        parentBoxPos = p.DeathPosition;
                        // Setting hitCollision skips movement for this frame.
                        hitCollision = true;

                        int vIdx = i * _vertsPerParticle;
                        float aMul = 0.95f * t;
                        Color cRain = new Color(1f, 1f, 1f, aMul);
                        _colors[vIdx] = cRain;
                        _colors[vIdx + 1] = cRain;
                        _colors[vIdx + 2] = cRain;
                        _colors[vIdx + 3] = cRain;
                    }
                    else
                    {
                        // Fade done: respawn near the top, queue a new raycast and restore full
                        // alpha. Movement then still runs in this same frame.
                        ResetParticleSimulation(ref p, boxCenter, false);
                        _raycastQueue.Enqueue(i); // one queue entry per particle, no dups
                        parentBoxPos = p.Position;

                        int vIdx = i * _vertsPerParticle;
                        Color cWet = new Color(1f, 1f, 1f, 0.95f);
                        _colors[vIdx] = cWet;
                        _colors[vIdx + 1] = cWet;
                        _colors[vIdx + 2] = cWet;
                        _colors[vIdx + 3] = cWet;
                    }
                }

                if (!hitCollision)
                {
                    // The per-drop speed factor scales every motion term below.
                    float speedDt = p.Speed * dt;
                    if (isSnow)
                    {
                        // Snow sways on three sines in X (amplitudes 1.5, 0.6 and 2.0) and two
                        // cosines in Z (1.5 and 0.8) while falling 3.2 units per second.
                        float swayTerm1 = Mathf.Sin(now * p.SwayFreqX + p.SwayPhaseX) * 1.5f;
                        float swayTerm2 = Mathf.Sin(now * p.SwayFreqX * 2.1f + p.SwayPhaseX * 1.3f) * 0.6f;
                        float swayTerm3 = Mathf.Sin(now * p.SwayFreqX * 0.4f + p.SwayPhaseX * 0.7f) * 2.0f;
                        float swayX = swayTerm1 + swayTerm2 + swayTerm3;

                        float swayZTerm1 = Mathf.Cos(now * p.SwayFreqZ + p.SwayPhaseZ) * 1.5f;
                        float swayZTerm2 = Mathf.Cos(now * p.SwayFreqZ * 1.8f + p.SwayPhaseZ * 0.7f) * 0.8f;
                        float swayZ = swayZTerm1 + swayZTerm2;

                        parentBoxPos.x += swayX * speedDt;
                        parentBoxPos.z += swayZ * speedDt;
                        parentBoxPos.y -= 3.2f * speedDt;
                    }
                    else if (isRain)
                    {
                        // Rain drifts along the camera's right at 3.5 ± 1.7 units per second. The
                        // sway depends on height and on the shared time term.
                        float driftSway = Mathf.Sin(now * 0.4f + parentBoxPos.y * 0.04f) * 1.2f + (swayTime * 0.5f);
                        float drift = (3.5f + driftSway) * speedDt;
                        // Base fall of 40 units per second, scaled by the drop's speed factor.
                        parentBoxPos.y -= _rainSpeed * speedDt;
                        parentBoxPos.x += drift * axR;
                        parentBoxPos.y += drift * ayR;
                        parentBoxPos.z += drift * azR;
                    }
                    else // Ash
                    {
                        // Ash drifts on per-particle sines and falls slowest, at 1.6 units per
                        // second.
                        float driftSway = Mathf.Sin(now * 0.4f + p.SinOffset) * 1.2f + Mathf.Sin(now * 0.9f + p.SinOffset * 1.5f) * 0.5f;
                        float driftSwayZ = Mathf.Cos(now * 0.5f + p.SinOffset * 0.8f) * 1f;
                        parentBoxPos.x += driftSway * speedDt;
                        parentBoxPos.z += driftSwayZ * speedDt;
                        parentBoxPos.y -= 1.6f * speedDt;
                    }

                    // Box test on world axes, relative to the moving box centre.
                    float relX = parentBoxPos.x - boxCenter.x;
                    float relY = parentBoxPos.y - boxCenter.y;
                    float relZ = parentBoxPos.z - boxCenter.z;
                    bool propExitedBox = relX < -BOX_W || relX > BOX_W || relZ < -BOX_W || relZ > BOX_W ||
                                        relY < BOX_H_DOWN || relY > BOX_H_UP;

                    bool propHitSurface = false;

                    // Only rain with a known landing point checks for impact.
                    if (isRain && p.HasCollisionPoint)
                    {
                        // Impact happens when the drop reaches the cached surface height.
                        if (parentBoxPos.y <= p.CollisionY)
                        {
                            // Re-check the surface right under the drop before splashing.
                            if (FindSurfaceBelow(parentBoxPos + Vector3.up * 1.5f, 3.5f, out Vector3 hit, out Vector3 nrm))
                            {
                                // The re-check casts from 1.5 above the drop over 3.5 units, so it
                                // covers 1.5 above to 2 below the drop.
                                TriggerSplash(hit, nrm);

                                // Park the drop just above the splash point while it fades.
                                p.DeathPosition = hit + (nrm * RAIN_DEATH_LIFT);
                                p.DeathTimer = RAIN_DEATH_DURATION;
                                parentBoxPos = p.DeathPosition;
                                propHitSurface = true;
                            }
                            else
                            {
                                // The surface was not found on re-check, so the point is
                                // forgotten; the drop then falls to the box floor and recycles.
                                p.HasCollisionPoint = false;
                                p.CollisionY = boxCenter.y + BOX_H_DOWN;
                            }
                        }
                    }

                    // A drop that just splashed is parked, so the box-exit test is skipped for it.
                    if (!propHitSurface)
                    {
                        if (propExitedBox)
                        {
                            ResetParticleSimulation(ref p, boxCenter, false);
                            // Only rain needs a new landing raycast after recycling.
                            if (isRain) _raycastQueue.Enqueue(i);
                            parentBoxPos = p.Position;

                            if (isRain)
                            {
                                int vIdx = i * _vertsPerParticle;
                                Color cWet = new Color(1f, 1f, 1f, 0.95f);
                                _colors[vIdx] = cWet;
                                _colors[vIdx + 1] = cWet;
                                _colors[vIdx + 2] = cWet;
                                _colors[vIdx + 3] = cWet;
                            }
                        }
                        else
                        {
                            p.Position = parentBoxPos; // commit advanced position back to struct
                        }
                    }
                }

                // First vertex of particle i in the shared buffers.
                int vTexIdx = i * _vertsPerParticle;

                // Vertices are written relative to the camera; the mesh object is moved
                // to the camera position each frame.
                float rx = parentBoxPos.x - c.x;
                // Subtracting the camera position keeps vertex values small, because the mesh
                // object itself sits at the camera.
                float ry = parentBoxPos.y - c.y;
                float rz = parentBoxPos.z - c.z;

                if (isRain)
                {
                    // currentScale is 1, except during the death fade.
                    float currentSize = p.Size * currentScale;

                    // Rain Compression
                    float pThickness = _rainThickness * currentSize;
                    // Length scales with drop speed as well as size; speed 1.1 at size 1.0 gives a
                    // half-length of 0.495.
                    float pLongness = (p.Speed * _rainLongness * currentSize);

                    float dThickX = thickX * pThickness;
                    float dThickY = thickY * pThickness;
                    float dThickZ = thickZ * pThickness;
                    float dLongX  = velX * pLongness;
                    float dLongY  = velY * pLongness;
                    float dLongZ  = velZ * pLongness;

                    // Corners sit at ±thickness across and ±length along the fall direction. V =
                    // 1, the streak texture's bright end, lands on the +velocity side, which is
                    // the leading lower end.
                    _vertices[vTexIdx].Set(rx - dThickX - dLongX, ry - dThickY - dLongY, rz - dThickZ - dLongZ);
                    _vertices[vTexIdx + 1].Set(rx + dThickX - dLongX, ry + dThickY - dLongY, rz + dThickZ - dLongZ);
                    _vertices[vTexIdx + 2].Set(rx - dThickX + dLongX, ry - dThickY + dLongY, rz - dThickZ + dLongZ);
                    _vertices[vTexIdx + 3].Set(rx + dThickX + dLongX, ry + dThickY + dLongY, rz + dThickZ + dLongZ);
                }
                else
                {
                    // Snow and ash share this path; only size differs by type.
                    float currentSize = p.Size * currentScale;
                    float sizeHalf = currentSize * 0.5f;
                    float axRh = axR * sizeHalf;
                    float ayRh = ayR * sizeHalf;
                    float azRh = azR * sizeHalf;
                    float axUh = axU * sizeHalf;
                    float ayUh = ayU * sizeHalf;
                    float azUh = azU * sizeHalf;
                    float axFh = axF * sizeHalf;
                    float ayFh = ayF * sizeHalf;
                    float azFh = azF * sizeHalf;

                    // Vertices relative to camera are exactly centered locally at [rx, ry, rz]!
                    _vertices[vTexIdx].Set(rx - axRh - axUh, ry - ayRh - ayUh, rz - azRh - azUh);
                    _vertices[vTexIdx + 1].Set(rx + axRh - axUh, ry + ayRh - ayUh, rz + azRh - azUh);
                    _vertices[vTexIdx + 2].Set(rx - axRh + axUh, ry - ayRh + ayUh, rz - azRh + azUh);
                    _vertices[vTexIdx + 3].Set(rx + axRh + axUh, ry + ayRh + ayUh, rz + azRh + azUh);

                    // The second quad lies in the forward/up plane, crossing the first, so a
                    // particle still shows area when the first quad is seen edge-on.
                    _vertices[vTexIdx + 4].Set(rx - axFh - axUh, ry - ayFh - ayUh, rz - azFh - azUh);
                    _vertices[vTexIdx + 5].Set(rx + axFh - axUh, ry + ayFh - ayUh, rz + azFh - azUh);
                    _vertices[vTexIdx + 6].Set(rx - axFh + axUh, ry - ayFh + ayUh, rz - azFh + azUh);
                    _vertices[vTexIdx + 7].Set(rx + axFh + axUh, ry + ayFh + ayUh, rz + azFh + azUh);
                }
            }

            // Full upload every frame. The buffer lengths never change, so the triangle list from
            // init stays valid.
            _particleMesh.SetVertices(_vertices);

            // Colors (alpha death anim) change only for rain; snow and ash keep the
            // per-vertex alpha written at init.
            if (isRain) _particleMesh.SetColors(_colors);

            // Keep the particle mesh on the camera so its camera-relative vertices line up.
            _particleMeshGo.transform.position = c;

            // Update splash custom scale expansion and fade intervals on active rings
            for (int s = 0; s < MAX_SPLASHES; s++)
            {
                ref SplashInstance slot = ref _splashCircularBuffer[s];
                // Only active slots are advanced; inactive quads stay hidden.
                if (slot.IsActive)
                {
                    slot.Life -= dt;
                    if (slot.Life <= 0)
                    {
                        slot.IsActive = false;
                        slot.GameObject.SetActive(false);
                    }
                    else
                    {
                        float diskNormalizedLifeRatio = 1f - (slot.Life / slot.MaxLife);
                        // The splash rises and falls by up to 0.06 units, peaking halfway through
                        // its life, at 0.16 s.
                        float diskArcDisplacement = Mathf.Sin(diskNormalizedLifeRatio * Mathf.PI) * 0.06f;
                        slot.Transform.position = slot.BasePosition + new Vector3(0f, diskArcDisplacement, 0f);

                        slot.Transform.localScale = Vector3.Lerp(Vector3.one * 0.08f, slot.StartScale, diskNormalizedLifeRatio);

                        if (slot.Renderer != null)
                        {
                            // Opacity eases from 0.78 down to 0 over the splash life.
                            float opacity = Mathf.SmoothStep(0.78f, 0f, diskNormalizedLifeRatio);
                            Color pC = new Color(1f, 1f, 1f, opacity);
                            _splashPropertyBlock.SetColor(_colorPropID, pC);
                            _splashPropertyBlock.SetColor(_altColorPropID, pC);
                            slot.Renderer.SetPropertyBlock(_splashPropertyBlock);
                        }
                    }
                }
            }

            // _fogBillows always exists on this path, because only non-None types reach it.
            int fogCount = _fogBillows.Length;
            for (int i = 0; i < fogCount; i++)
            {
                ref FogData fog = ref _fogBillows[i];
                if (fog.Transform == null) continue;
                Vector3 fPos = fog.Transform.position;
                // Billows drift toward +X at 0.3 to 0.6 units per second, with a slight vertical
                // bob.
                fPos.x += fog.Speed * dt;
                fPos.y += Mathf.Sin(now * 0.5f + fog.Phase) * 0.05f * dt;
                fog.Transform.position = fPos;
                // Copying the camera's rotation keeps each quad screen-aligned.
                fog.Transform.rotation = camRot;

                // 60² = 3600, so a billow more than 60 units from the camera is moved back around
                // it.
                if ((fPos - c).sqrMagnitude > 3600f)
                {
                    ResetFogPosition(fog.Transform.gameObject);
                }
            }

            // Automatic strikes happen only for rain; other types get thunder only through the
            // hotkey.
            if (isRain && !_thunderActive && Time.time >= _nextThunderTime) StartThunder();
            // Runs every frame while a flash is active, including the frame that started it.
            if (_thunderActive) UpdateThunderFade(dt);
        }

        private void SetLighting(float boost, Color ambient)
        {
            int count = _directionalLights.Count;
            for (int i = 0; i < count; i++)
            {
                Light L = _directionalLights[i];
                // Entry i of _preFlashIntensities matches light i. It is filled in StartThunder
                // before _thunderActive is set, which is the only way this method is reached.
                if (L != null) L.intensity = _preFlashIntensities[i] + boost;
            }
            RenderSettings.ambientLight = ambient;
        }

        // ---- Teardown ----
        public void Destroy()
        {
            // With _simData null, any later Update takes the no-particle path.
            _simData = null;

            // Created objects are destroyed first, then scene state is restored.
            if (_particleMeshGo != null)
            {
                UnityEngine.Object.Destroy(_particleMeshGo);
                _particleMeshGo = null;
            }
            if (_particleMesh != null)
            {
                UnityEngine.Object.Destroy(_particleMesh);
                _particleMesh = null;
            }

            // Lightning must come down before the next map loads, or the bolt and
            // its light keep rendering over the fresh scene.
            if (_boltGo != null)    { UnityEngine.Object.Destroy(_boltGo);    _boltGo = null; }
            // The bolt's mesh, material and texture are hide-and-don't-save, so they are destroyed
            // explicitly.
            if (_boltMesh != null)  { UnityEngine.Object.Destroy(_boltMesh);  _boltMesh = null; }
            if (_boltMat != null)   { UnityEngine.Object.Destroy(_boltMat);   _boltMat = null; }
            if (_boltLineTex != null){ UnityEngine.Object.Destroy(_boltLineTex); _boltLineTex = null; }

            // The pooled lists are emptied too, so nothing holds the old geometry.
            _boltSkeletons.Clear();
            _activePolys.Clear();
            _freePolys.Clear();
            _gv.Clear(); _guv.Clear(); _gcol.Clear(); _gtri.Clear();

            if (_fogBillows != null)
            {
                int fogCount = _fogBillows.Length;
                for (int i = 0; i < fogCount; i++)
                {
                    if (_fogBillows[i].Transform != null) DestroyGameObject(_fogBillows[i].Transform.gameObject);
                }
                _fogBillows = null;
            }

            if (_splashCircularBuffer != null)
            {
                for (int s = 0; s < MAX_SPLASHES; s++)
                {
                    if (_splashCircularBuffer[s].GameObject != null) DestroyGameObject(_splashCircularBuffer[s].GameObject);
                }
                _splashCircularBuffer = null;
            }

            if (_softCircleTex != null) { UnityEngine.Object.Destroy(_softCircleTex); _softCircleTex = null; }
            if (_rainStreakTex != null) { UnityEngine.Object.Destroy(_rainStreakTex); _rainStreakTex = null; }
            if (_snowflakeTex != null) { UnityEngine.Object.Destroy(_snowflakeTex); _snowflakeTex = null; }
            if (_particleMaterial != null) { UnityEngine.Object.Destroy(_particleMaterial); _particleMaterial = null; }
            if (_splashMaterial != null) { UnityEngine.Object.Destroy(_splashMaterial); _splashMaterial = null; }
            if (_fogMaterial != null) { UnityEngine.Object.Destroy(_fogMaterial); _fogMaterial = null; }

            // Unlocked before the rotations are restored, so MaintainSunRotation can't reapply the
            // weather rotation.
            _sunRotLocked = false;
            // Each cached light gets its intensity, colour, shadow strength, shadow type and
            // rotation back; destroyed lights are skipped.
            foreach (var kv in _originalIntensities)
            {
                if (kv.Key != null)
                {
                    kv.Key.intensity = kv.Value;
                    if (_originalColors.TryGetValue(kv.Key, out Color oc)) kv.Key.color = oc;
                    if (_originalShadowStrength.TryGetValue(kv.Key, out float ss)) kv.Key.shadowStrength = ss;
                    if (_originalShadowType.TryGetValue(kv.Key, out LightShadows sty)) kv.Key.shadows = sty;
                    if (_originalRotations.TryGetValue(kv.Key, out Quaternion oRot)) kv.Key.transform.rotation = oRot;
                }
            }
            // Shadow distance is restored only if it was captured.
            if (_lightsCached) QualitySettings.shadowDistance = _originalShadowDistance;

            if (_buoyBeacon != null)
            {
                _buoyBeacon.range = _origBeaconRange;
                _buoyBeacon.intensity = _origBeaconIntensity;
                _buoyBeacon.enabled = _origBeaconEnabled;
                _buoyBeacon = null;
            }

            // Water materials are restored from their saved copies, and the copies are then
            // destroyed.
            foreach (var kv in _originalWaterMaterials)
            {
                if (kv.Key != null) kv.Key.CopyPropertiesFromMaterial(kv.Value);
                UnityEngine.Object.Destroy(kv.Value);
            }
            _originalWaterMaterials.Clear();

            // Restore the normal-map and surface values we changed so ending a weather
            // type returns the map to its stock look.
            RestoreFloatProperties(_originalBumpScales, "_BumpScale");
            // Each store is emptied after restoring, so a second Destroy changes nothing more.
            RestoreFloatProperties(_originalNormalScales, "_NormalScale");
            RestoreFloatProperties(_originalDetailNormalScales, "_DetailNormalMapScale");
            RestoreFloatProperties(_originalGlossiness, "_Glossiness");
            RestoreFloatProperties(_originalSmoothness, "_Smoothness");
            RestoreFloatProperties(_originalGlossMapScale, "_GlossMapScale");
            RestoreFloatProperties(_originalMetallic, "_Metallic");
            RestoreFloatProperties(_originalRoughness, "_Roughness");
            _modifiedMaterials.Clear();

            // Render settings go back to the values captured before the first change.
            RenderSettings.ambientMode = _originalAmbientMode;
            RenderSettings.ambientLight = _originalAmbientColor;
            RenderSettings.ambientIntensity = _originalAmbientIntensity;
            RenderSettings.reflectionIntensity = _originalReflectionIntensity;
            RenderSettings.fog = _originalFog;
            RenderSettings.fogMode = _originalFogMode;
            RenderSettings.fogColor = _originalFogColor;
            RenderSettings.fogDensity = _originalFogDensity;

            RestoreGameFogGlobals();

            foreach (GameObject hl in _headlights)
                if (hl != null) UnityEngine.Object.Destroy(hl);
            _headlights.Clear();

            // Stops both sources before the host object goes.
            if (_audioHost != null)
            {
                if (_weatherAudioSource != null) _weatherAudioSource.Stop();
                if (_thunderAudioSource != null) _thunderAudioSource.Stop();
                UnityEngine.Object.Destroy(_audioHost);
                _audioHost = null;
            }
            if (_weatherClip != null) { UnityEngine.Object.Destroy(_weatherClip); _weatherClip = null; }

            // Thunder clips were created at runtime, so each is destroyed explicitly.
            int count = _thunderClips.Count;
            for (int i = 0; i < count; i++)
            {
                if (_thunderClips[i] != null) UnityEngine.Object.Destroy(_thunderClips[i]);
            }
            _thunderClips.Clear();
        }

        // Per-particle simulation state, kept in a reused struct array.
        private struct ParticleSimData
        {
            /// <summary>
            /// World position; stored only while the drop moves freely.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// Speed factor from 0.91 to 1.13; it scales motion and the length of rain streaks.
            /// </summary>
            public float Speed;
            public float SinOffset;
            /// <summary>
            /// Size by type: snow 0.16 to 0.32, rain 0.85 to 1.25, ash 0.08 to 0.18.
            /// </summary>
            public float Size;
            public float SwayPhaseX, SwayPhaseZ, SwayFreqX, SwayFreqZ;
            public float RollRotation;
            /// <summary>
            /// Set by the queued raycast and cleared when a re-check finds no surface or the drop
            /// respawns.
            /// </summary>
            public bool HasCollisionPoint;
            public Vector3 CollisionPoint;
            public Vector3 CollisionNormal;
            /// <summary>
            /// Landing height; the box floor until a surface is found.
            /// </summary>
            public float CollisionY;
            /// <summary>
            /// Positive while a landed rain drop is fading; counts down from 0.32.
            /// </summary>
            public float DeathTimer;
            /// <summary>
            /// Point 0.22 units above the splash along the hit normal, where the fading drop is
            /// drawn.
            /// </summary>
            public Vector3 DeathPosition;
        }

        // Description of one fork: where it leaves its parent, its angle, length,
        // width, brightness and roughness, plus its own sub-forks.
        private class BranchSkeleton
        {
            /// <summary>
            /// t is the fork's position along its parent (0 to 1), side (±1) picks the rotation
            /// direction, lenFactor multiplies the parent's straight length, and widthPx is in
            /// screen pixels.
            /// </summary>
            public float t, angleDeg, side, lenFactor, widthPx, alphaMul, rough;
            public int depth;
            /// <summary>
            /// Sub-forks, built by MakeBranch only one level deep.
            /// </summary>
            public List<BranchSkeleton> children = new List<BranchSkeleton>();
        }

        private class BoltSkeleton
        {
            /// <summary>
            /// Camera-local ends of the trunk, with +Z straight ahead of the camera.
            /// </summary>
            public Vector3 top, bot;
            public float widthPx, rough;
            public int depth;
            /// <summary>
            /// Strike depth, used to turn pixel widths into world units.
            /// </summary>
            public float dist;
            public List<BranchSkeleton> branches = new List<BranchSkeleton>();
        }

        // Pre-allocated circular ring storage for splash discs!
        private struct SplashInstance
        {
            public GameObject GameObject;
            public Transform Transform;
            public MeshRenderer Renderer;
            /// <summary>
            /// BasePosition is lifted off the surface along the normal; StartScale is the size the
            /// splash grows to.
            /// </summary>
            public Vector3 BasePosition, StartScale;
            /// <summary>
            /// Life counts down from MaxLife, which is 0.32 s.
            /// </summary>
            public float Life, MaxLife;
            /// <summary>
            /// Cleared when Life reaches 0, at which point the quad is hidden.
            /// </summary>
            public bool IsActive;
        }

        private struct LightPreset
        {
            public string Name;
            public Color SunColor;
            public float SunIntensity;
            public float Shadow;
            public Color Ambient;
            public float Reflection;
            public Color FogColor;
            /// <summary>
            /// A density of 0 makes ApplyPreset turn Unity fog off.
            /// </summary>
            public float FogDensity;
            public FogMode Mode;
            public Color SkyColor;
            public float Scatter;
            /// <summary>
            /// Passed through SetGameFog, which floors both max depths at 0.001.
            /// </summary>
            public float SkyFogMaxDepth;
            public float GroundFogMaxDepth;
            /// <summary>
            /// Clamped to 4..88 after jitter in ApplySunRotation.
            /// </summary>
            public float SunPitch;               // degrees above horizon
            public float SunYaw;                   // degrees around world up
        }

        // A drifting fog billow.
        private struct FogData
        {
            public Transform Transform;
            /// <summary>
            /// Speed is the +X drift rate; Phase offsets the vertical bob.
            /// </summary>
            public float Speed, Phase;
        }
    }
}

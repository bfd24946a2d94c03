/*
 * Builds a small fixed map of plain GameObjects and, once the mod has run, reads back what it
 * changed. Program calls Build right after each scene load and before the mod's OnSceneWasLoaded,
 * then runs the scene's frames and prints Describe. Describe and its helpers find everything
 * through FindObjectsOfType, matching by name, component or scale, so renaming an object here
 * changes what they count.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WeatherGB.Example
{
    // What a map of the game holds for the mod to work on: the camera, a sun, ground,
    // water, the beacon, a truck cab, a reflection probe and a post-processing Volume.
    public static class StockScene
    {
        public static void Build()
        {
            // Created first, so the stub's Camera.main, which returns the first live camera,
            // returns this one when no earlier camera is live.
            GameObject camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 2f, -10f);

            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // The stub's HasProperty is true only for values set on the material, so these four
            // are the ground properties that read as present.
            Material groundMat = new Material(Shader.Find("Standard")) { name = "Ground" };
            groundMat.SetTexture("_BumpMap", new Texture2D(4, 4, TextureFormat.RGBA32, false));
            groundMat.SetFloat("_BumpScale", 1f);
            groundMat.SetFloat("_Glossiness", 0.5f);
            groundMat.SetFloat("_Metallic", 0f);
            // A 400 by 400 slab centred at y -1 and 2 high, so its top face is at y 0 and it spans
            // -200 to 200 in x and z.
            Box("Ground", new Vector3(0f, -1f, 0f), new Vector3(400f, 2f, 400f), groundMat);

            Material waterMat = new Material(Shader.Find("Standard")) { name = "Water" };
            waterMat.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
            waterMat.SetColor("_FoamColor", new Color(0.5f, 0.5f, 0.5f));
            // The water's top is at y 1 over x and z from 15 to 45. As a trigger, it is hit by a
            // downward ray there only when the ray asks for QueryTriggerInteraction.Collide;
            // otherwise the ray passes on to the ground at y 0.
            Box("Water", new Vector3(30f, 0.5f, 30f), new Vector3(30f, 1f, 30f), waterMat).GetComponent<BoxCollider>().isTrigger = true;

            GameObject beacon = new GameObject("Beacon");
            beacon.transform.position = new Vector3(0f, 10f, 40f);
            Light beaconLight = new GameObject("BeaconLight").AddComponent<Light>();
            // With worldPositionStays false, the local position stays zero, so the light sits at
            // the beacon's (0, 10, 40).
            beaconLight.transform.SetParent(beacon.transform, false);
            beaconLight.range = 20f;

            new GameObject("Cab").transform.position = new Vector3(5f, 1f, 10f);
            new GameObject("Reflection Probe").AddComponent<ReflectionProbe>();

            VolumeProfile profile = new VolumeProfile();
            profile.components.Add(new Bloom());
            new GameObject("Global Volume").AddComponent<Volume>().sharedProfile = profile;
        }

        /// <summary>
        /// The scale is the full size because the stub's ray test treats lossyScale as the box's
        /// extents and halves it around the position.
        /// </summary>
        private static GameObject Box(string name, Vector3 position, Vector3 size, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        // One line of what the scene holds, since no renderer draws it.
        public static string Describe(string sceneName)
        {
            int vertices = WeatherMesh()?.vertexCount ?? 0;
            // First throws if no Light is named Sun; Build always makes one.
            Light sun = Object.FindObjectsOfType<Light>().First(l => l.name == "Sun");
            string sounds = string.Join(", ", Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s => s.clip.name));
            return $"{sceneName}: {vertices} weather vertices, {ActiveSplashes().Length} splashes, {FogQuads().Length} fog quads, " +
                   $"sun {sun.intensity:F2}, ambient {RenderSettings.ambientLight}, fog {(RenderSettings.fog ? "on" : "off")}, " +
                   $"sounds [{sounds}]";
        }

        // The one mesh the falling rain, snow or ash is written into; null with no weather.
        public static Mesh WeatherMesh() =>
            Object.FindObjectsOfType<GameObject>().FirstOrDefault(go => go.name == "WeatherMeshSystem")?.GetComponent<MeshFilter>().sharedMesh;

        // The mod's quads: fog billows are scaled 22 to 42, splashes stay under 2.
        public static GameObject[] FogQuads() =>
            Object.FindObjectsOfType<GameObject>().Where(go => go.name == "Quad" && go.transform.localScale.x > 10f).ToArray();

        /// <summary>
        /// Inactive splash quads are left out, and quads scaled between 2 and 10 on x count as
        /// neither splashes nor fog.
        /// </summary>
        public static GameObject[] ActiveSplashes() =>
            Object.FindObjectsOfType<GameObject>().Where(go => go.name == "Quad" && go.transform.localScale.x < 2f && go.activeSelf).ToArray();
    }
}

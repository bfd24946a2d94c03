/*
 * Loads maps under chosen weather and time settings and checks what the mod leaves in them:
 * material values, sun and fog, bloom, reflection probes, the weather mesh around the camera,
 * splashes, fog quads, beacon, headlights and water emission. Game supplies the folder, the
 * preferences and frame stepping. StockScene builds the maps and reads back the weather mesh,
 * splashes and fog quads.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WeatherGB.Example;
using Xunit;

namespace WeatherGB.Tests
{
    // Jobs 3 to 7: what a map looks like once the mod has worked on it.
    public class SceneTests
    {
        /// <summary>
        /// Single throws unless the Global Volume's profile holds exactly one Bloom.
        /// </summary>
        private static Bloom StockBloom => Game.Find<Volume>("Global Volume").sharedProfile.components.OfType<Bloom>().Single();

        /// <summary>
        /// Written as UnityEngine.Camera because this property's own name hides the type.
        /// </summary>
        private static Transform Camera => UnityEngine.Camera.main.transform;

        /// <summary>
        /// Fetched again on each read, so two reads around a Run compare two frames.
        /// </summary>
        private static Vector3[] WeatherVertices => StockScene.WeatherMesh().vertices;

        // Rain drops fading on a surface: their colour drops below the falling 0.95 alpha.
        private static int[] DyingDrops(Mesh mesh) => Enumerable.Range(0, 2100).Where(i => mesh.colors[i * 4].a < 0.9f).ToArray();

        [Fact]
        public void IndoorMapGetsInteriorLightingNormalMapsAndPostProcessing()
        {
            Game game = new Game();
            game.Load("Meat");

            Assert.Equal(1.6f, Game.GroundMaterial.GetFloat("_BumpScale"));
            // 0.5 + (0.35 − 0.5) × 0.3 = 0.455: the gloss moves 30% of the way from 0.5 toward
            // 0.35.
            Assert.Equal(0.5f + (0.35f - 0.5f) * 0.3f, Game.GroundMaterial.GetFloat("_Glossiness"), 4);
            Assert.Equal(0.35f, Game.Find<Light>("Sun").intensity, 4);
            Assert.False(RenderSettings.fog);
            Assert.Equal(0.42f, StockBloom.intensity.value);
            Assert.True(StockBloom.intensity.overrideState);
            Assert.Equal(1.08f, StockBloom.threshold.value);
        }

        [Fact]
        public void SubwayLosesReflectionProbesAndKeepsGlossAndLighting()
        {
            Game game = new Game();
            game.Load("Subway");

            Assert.Empty(Object.FindObjectsOfType<ReflectionProbe>());
            Assert.Equal(1.2f, Game.GroundMaterial.GetFloat("_BumpScale"));
            // Subway gets a bump scale of 1.2 but keeps the 0.5 gloss and 1.1 sun.
            Assert.Equal(0.5f, Game.GroundMaterial.GetFloat("_Glossiness"));
            Assert.Equal(1.1f, Game.Find<Light>("Sun").intensity);
            Assert.Equal(0.42f, StockBloom.intensity.value);
        }

        [Fact]
        public void RainIsRewrittenEachFrameInTheBoxThatFollowsTheCamera()
        {
            Game game = new Game();
            game.Load("Lighthouse");
            game.Run(0.5f);
            Vector3[] before = WeatherVertices;
            game.Run(1f / 60f);

            Assert.Equal(2100 * 4, WeatherVertices.Length);
            // More than 4200 of the 8400 vertices, over half, must change in a single frame.
            Assert.True(WeatherVertices.Zip(before, (a, b) => !a.Equals(b)).Count(changed => changed) > 4200);
            AssertInBox(WeatherVertices);

            // After a 300-unit jump in x and z, one second later the weather mesh object sits
            // exactly on the camera.
            Camera.position += new Vector3(300f, 0f, 300f);
            game.Run(1f);
            Assert.Equal(Camera.position, Game.FindObject("WeatherMeshSystem").transform.position);
            AssertInBox(WeatherVertices);
        }

        [Fact]
        public void SnowAndAshFlakesHaveTwoQuadsEach()
        {
            Game game = new Game("Snow");
            game.Load("Roof");
            game.Run(0.5f);
            // 2100 flakes × 2 quads × 4 vertices = 16800, against 8400 for rain.
            Assert.Equal(2100 * 8, WeatherVertices.Length);
            AssertInBox(WeatherVertices);
        }

        // Vertices are camera-relative; the box is centred 15 units before the camera, and drops
        // respawn up to 4 units over its top.
        private static void AssertInBox(Vector3[] vertices)
        {
            foreach (Vector3 v in vertices)
            {
                Assert.InRange(v.x, -57f, 57f);
                Assert.InRange(v.y, -87f, 51f);
                // 15 ± 57 gives z from −42 to 72 around the box's forward centre.
                Assert.InRange(v.z, 15f - 57f, 15f + 57f);
            }
        }

        [Fact]
        public void RainSplashesOnTheGroundAndNotOnGirders()
        {
            Game game = new Game("Rain");
            game.Load("Trawler");
            game.Run(2f);
            // Two seconds of rain on Trawler leave between 1 and 32 splashes, each partly
            // transparent and scaled between 0.08 and 1.25.
            Assert.InRange(StockScene.ActiveSplashes().Length, 1, 32);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (GameObject splash in StockScene.ActiveSplashes())
            {
                splash.GetComponent<MeshRenderer>().GetPropertyBlock(block);
                Assert.InRange(block.GetColor(Shader.PropertyToID("_Color")).a, 0.001f, 0.78f);
                Assert.InRange(splash.transform.localScale.x, 0.08f, 1.25f);
            }

            game.Load("Girders");
            game.Run(2f);
            Assert.Empty(StockScene.ActiveSplashes());
        }

        // A drop that lands parks 0.22 above the surface it hit, ground or water, and fades.
        [Fact]
        public void DropsDieOnTheSurfaceTheyHit()
        {
            Game game = new Game("Rain");
            game.Load("Trawler");
            game.Run(2f);
            Mesh mesh = StockScene.WeatherMesh();
            // The mean of a quad's four camera-relative corners, plus the camera position, gives
            // the drop's world centre.
            var dying = DyingDrops(mesh)
                .Select(i => (mesh.vertices[i * 4] + mesh.vertices[i * 4 + 1] + mesh.vertices[i * 4 + 2] + mesh.vertices[i * 4 + 3]) * 0.25f + Camera.position)
                .ToList();

            Assert.NotEmpty(dying);
            // 0.22 above 0 is the ground, and 1.22 is 0.22 above water at height 1 inside the
            // InWater square. At least one drop must die on the water.
            Assert.All(dying, p => Assert.True(Mathf.Abs(p.y - 0.22f) < 0.01f || InWater(p) && Mathf.Abs(p.y - 1.22f) < 0.01f));
            Assert.Contains(dying, p => InWater(p) && Mathf.Abs(p.y - 1.22f) < 0.01f);
        }

        // Probes are capped at 64 a frame, so in the first frames few drops know where to land.
        [Fact]
        public void SurfaceProbesAreCappedPerFrame()
        {
            Game game = new Game("Rain");
            // Seeding after the Game is made but before Load fixes every random draw from the load
            // onward, so the count is repeatable.
            Random.InitState(11);
            game.Load("Trawler");
            game.Run(10f / 60f);
            // Uncapped, about a hundred drops have landed by now.
            Assert.InRange(DyingDrops(StockScene.WeatherMesh()).Length, 1, 50);
        }

        /// <summary>
        /// The 30 × 30 square where the Trawler water lies.
        /// </summary>
        private static bool InWater(Vector3 p) => p.x > 15f && p.x < 45f && p.z > 15f && p.z < 45f;

        [Fact]
        public void FogQuadsDriftAroundTheCameraAndComeBack()
        {
            Game game = new Game("Rain");
            game.Load("Roof");
            Assert.Equal(9, StockScene.FogQuads().Length);
            float x = StockScene.FogQuads()[0].transform.position.x;
            game.Run(1f);
            // In one second the first fog quad moves toward larger x.
            Assert.True(StockScene.FogQuads()[0].transform.position.x > x);

            Camera.position += new Vector3(0f, 0f, 500f);
            game.Run(1f / 60f);
            // After a 500-unit jump, one frame brings every quad back within 60 units of the
            // camera.
            Assert.All(StockScene.FogQuads(), q => Assert.True(Vector3.Distance(q.transform.position, Camera.position) < 60f));

            // A new Game changes folder and preferences. Its Load replaces the active scene, and
            // snow gets no fog quads.
            game = new Game("Snow");
            game.Load("Roof");
            Assert.Empty(StockScene.FogQuads());
        }

        [Fact]
        public void PresetLightingHoldsTheSunAndSetsShadowsAndFog()
        {
            Game game = new Game("Rain", "Night");
            game.Load("Lighthouse");
            Light sun = Game.Find<Light>("Sun");
            Quaternion held = sun.transform.rotation;
            // The sun is turned away by hand. One frame later it must be back at the held
            // rotation.
            sun.transform.rotation = Quaternion.identity;
            game.Run(1f / 60f);

            Assert.Matches("Lighting variant: lighthouse / Night / '(Dusk Violet|Moonlit Sea|Pitch Storm)'", game.Log.ToString());
            Assert.Equal(held, sun.transform.rotation);
            Assert.Equal(LightShadows.Soft, sun.shadows);
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.True(RenderSettings.fog);
            Assert.Equal(AmbientMode.Flat, RenderSettings.ambientMode);
            Assert.Equal(500f, Shader.GetGlobalFloat(Shader.PropertyToID("_SkyFogElevation")));
        }

        // Roof evenings favour 'City Sunset' twelve to one over 'Amber Smog'.
        [Fact]
        public void PresetPickIsWeightedTowardFavouredVariants()
        {
            Game game = new Game("Rain", "Evening");
            Random.InitState(3);
            // With odds of 12 to 1, about 92 of 100 loads would pick 'City Sunset'. Seed 3 fixes
            // the draws, and 84 to 99 is accepted.
            for (int i = 0; i < 100; i++) game.Load("Roof");

            int favoured = game.Log.ToString().Split('\n').Count(l => l.Contains("roof / Evening / 'City Sunset'"));
            Assert.InRange(favoured, 84, 99);
        }

        [Theory]
        [InlineData("Crane", "Day", 1.1f, 0.008f)]
        [InlineData("Crane", "Night", 0.2f, 0.012f)]
        [InlineData("Alley", "Evening", 0.65f * 2.85f, 0.008f)]
        [InlineData("Alley", "Night", 0.2f * 1.35f, 0.012f)]
        [InlineData("Tower", "Day", 1.1f, 0.02f)]
        public void MapsWithoutPresetsGetCraneOrTimeOfDayLighting(string map, string time, float sunIntensity, float fogDensity)
        {
            Game game = new Game("Snow", time);
            game.Load(map);

            Assert.Equal(sunIntensity, Game.Find<Light>("Sun").intensity, 4);
            Assert.True(RenderSettings.fog);
            Assert.Equal(fogDensity, RenderSettings.fogDensity, 4);
        }

        [Theory]
        [InlineData("Night", 6f)]
        [InlineData("Evening", 3f)]
        [InlineData("Day", 1f)]
        public void BuoyBeaconIsBoostedByTimeOfDay(string time, float intensity)
        {
            Game game = new Game("Random", time);
            game.Load("Buoy");
            Light beacon = Game.Find<Light>("BeaconLight");

            // Range and intensity are compared exactly, against 20 and 1 once the map is left.
            Assert.Equal(202f, beacon.range);
            Assert.Equal(intensity, beacon.intensity);
            Assert.True(beacon.enabled);
        }

        [Fact]
        public void TruckCabsGetTwoHeadlights()
        {
            Game game = new Game();
            game.Load("Truck");
            Transform cab = Game.FindObject("Cab").transform;

            // The cab has exactly two children, both found by these names.
            Assert.Equal(2, cab.childCount);
            foreach (string name in new[] { "WeatherHeadlightL", "WeatherHeadlightR" })
            {
                Light light = cab.Find(name).gameObject.GetComponent<Light>();
                Assert.Equal(LightType.Spot, light.type);
                Assert.Equal(18f, light.intensity);
            }
        }

        [Theory]
        [InlineData("Lighthouse", 1.25f, 1.25f, 0.845f)]
        [InlineData("Trawler", 0.3f * 1.6f, 1.6f, 0.845f)]
        [InlineData("Blimp", 1.25f, 1.25f, 0.5f)]
        public void WaterShinesAndRoofLikeMapsGetWetSurfaces(string map, float emissionRed, float emissionBlue, float groundGloss)
        {
            Game game = new Game("Rain");
            game.Load(map);
            Material water = Game.Find<MeshRenderer>("Water").sharedMaterial;

            // Trawler's emission is 0.48 red and 1.6 blue, and Lighthouse's is 1.25 for both.
            Assert.Equal(emissionRed, water.GetColor("_EmissionColor").r, 4);
            Assert.Equal(emissionBlue, water.GetColor("_EmissionColor").b, 4);
            Assert.Equal(Color.white, water.GetColor("_FoamColor"));
            Assert.True(water.IsKeywordEnabled("_EMISSION"));
            // Lighthouse and Trawler grounds go to 0.845 gloss, while Blimp keeps 0.5.
            Assert.Equal(groundGloss, Game.GroundMaterial.GetFloat("_Glossiness"), 4);
        }
    }
}

/*
 * Runs the mod in a game folder of its own and checks lightning strikes, the light flash, the
 * backslash hotkey, thunder and weather-loop sounds, the WAV reader, the shader cache file and
 * what each map load leaves behind. Each test builds a Game, loads a map, steps time with Run, and
 * then finds objects by name, so every lookup sees whatever exists at that moment. A press is
 * asked for through the pressFrame argument of Run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using WeatherGB.Example;
using Xunit;

namespace WeatherGB.Tests
{
    // Jobs 8 to 12: lightning, the backslash strike, sounds, the shader cache and scene end.
    public class LightningSoundAndEndTests
    {
        /// <summary>
        /// One sixtieth of a second. Run rounds seconds times Program.FramesPerSecond to whole
        /// frames, so Run(Frame) steps one frame only when that rate is 60.
        /// </summary>
        private const float Frame = 1f / 60f;

        /// <summary>
        /// Found again on every read. RunUntilStrike reads activeSelf, so the lightning object has
        /// to exist, inactive, from map load onward.
        /// </summary>
        private static GameObject Bolt => Game.FindObject("WeatherLightning");

        /// <summary>
        /// SingleOrDefault gives null when nothing plays and throws if two sources play, so each
        /// read also checks that at most one loop runs.
        /// </summary>
        private static AudioSource PlayingLoop => Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.isPlaying);

        /// <summary>
        /// Single throws unless exactly one source has a one-shot clip set, so reading it checks
        /// that exactly one thunder sound was played.
        /// </summary>
        private static AudioSource Thunder => Object.FindObjectsOfType<AudioSource>().Single(s => s.oneShotClip != null);

        private static void RunUntilStrike(Game game, float seconds)
        {
            // Stops on the first frame the bolt is active, so Time.time is then within one frame
            // of the strike. For 30 seconds that is at most 1800 frames. If no strike comes, the
            // loop just ends and the caller's time range fails.
            for (int i = 0; i < seconds * 60 && !Bolt.activeSelf; i++) game.Run(Frame);
        }

        [Fact]
        public void RainStrikesOnScheduleWithBoltLightFlashAndThunder()
        {
            Game game = new Game("Rain", "Day", "thunder 1.wav", "thunder 2.wav");
            game.Load("Roof");
            Light sun = Game.Find<Light>("Sun");
            float preFlash = sun.intensity;
            Color preAmbient = RenderSettings.ambientLight;
            float loaded = Time.time;

            RunUntilStrike(game, 30f);
            // The strike is only seen at the end of a frame, so the upper bound gets one frame of
            // slack.
            Assert.InRange(Time.time - loaded, 12f, 25f + Frame);
            Mesh bolt = Bolt.GetComponent<MeshFilter>().sharedMesh;
            // The bolt hangs under the main camera, so its mesh coordinates are in camera space.
            Assert.Same(Camera.main.transform, Bolt.transform.parent);
            // 2 × 66 = 132 for the trunk's two ribbons and 3 × 2 × 34 = 204 for three forks, 336
            // in all. The log allows up to five forks, so only a lower bound is checked.
            Assert.True(bolt.vertexCount >= 2 * 66 + 3 * 2 * 34); // trunk and 3 forks, glow and core ribbons
            // Every vertex lies more than 30 units ahead along the camera's z.
            Assert.All(bolt.vertices, v => Assert.True(v.z > 30f));
            Assert.Matches("FireLightning: 1 bolt, dist=[0-9.]+, forks=[345]", game.Log.ToString());
            Assert.InRange(Thunder.pitch, 0.9f, 1.1f);
            Assert.Contains(Thunder.oneShotClip.name, new[] { "thunder 1", "thunder 2" });

            // A tenth of a second into the flash, the sun is well over 5 above its pre-flash
            // intensity.
            game.Run(0.1f);
            Assert.True(sun.intensity > preFlash + 5f);
            Assert.True(Game.Find<Light>("LightningLight").intensity > 0f);
            // By 1.3 s after the strike the bolt is hidden and the sun and the ambient colour are
            // exactly back.
            game.Run(1.2f);
            Assert.False(Bolt.activeSelf);
            Assert.Equal(preFlash, sun.intensity);
            Assert.Equal(preAmbient, RenderSettings.ambientLight);

            // The next strike is timed from the end of the first one and falls 14 to 28 seconds
            // later.
            float calm = Time.time;
            RunUntilStrike(game, 30f);
            Assert.InRange(Time.time - calm, 14f, 28f + Frame);
        }

        // The flash peaks at 7 over the pre-flash light, dips, flashes again and falls back.
        [Fact]
        public void FlashRisesDipsFlashesAgainAndFallsBack()
        {
            Game game = new Game("Rain", "Night");
            game.Load("Trawler");
            Light sun = Game.Find<Light>("Sun");
            float preFlash = sun.intensity;
            Color preAmbient = RenderSettings.ambientLight;
            List<float> boost = new List<float>();

            // One frame with the hotkey pressed starts a strike. The next 80 frames, about 1.33 s,
            // record how far the sun is over its pre-flash intensity.
            game.Run(Frame, pressFrame: 1);
            for (int i = 0; i < 80; i++)
            {
                game.Run(Frame);
                boost.Add(sun.intensity - preFlash);
            }

            int peak = boost.IndexOf(boost.Max());
            Assert.Equal(7f, boost[peak], 3);
            // The dip is the lowest of the six samples from the peak onward, peak through peak+5.
            int dip = Enumerable.Range(peak, 6).OrderBy(i => boost[i]).First();
            Assert.True(boost[dip] < 5f);
            // The second flash must reach above 6 within the five samples that start at the dip.
            Assert.True(boost.Skip(dip).Take(5).Max() > 6f);
            Assert.Equal(0f, boost.Last());
            Assert.Equal(preAmbient, RenderSettings.ambientLight);
        }

        // Day lighting keeps each directional light's own intensity, and so does the flash.
        [Fact]
        public void FlashGivesEachDirectionalLightItsOwnIntensityBack()
        {
            Game game = new Game("Rain", "Day");
            // The scene is loaded and built by hand so that a second directional light, at 0.3,
            // exists before the mod is told of the load.
            SceneManager.LoadScene("Containers");
            StockScene.Build();
            Light moon = new GameObject("Moon").AddComponent<Light>();
            moon.type = LightType.Directional;
            moon.intensity = 0.3f;
            game.Mod.OnSceneWasLoaded(0, "Containers");
            Light sun = Game.Find<Light>("Sun");
            float preFlash = sun.intensity;

            // 1.3 s covers the whole flash, so both lights must read exactly what they held before
            // it.
            game.Run(1.3f, pressFrame: 1);
            Assert.Equal(preFlash, sun.intensity);
            Assert.Equal(0.3f, moon.intensity);
        }

        [Fact]
        public void BackslashFiresAStrikeAtOnceWhereThereIsLightning()
        {
            Game game = new Game("Snow");
            game.Load("Buoy");
            game.Run(Frame, pressFrame: 1);
            Assert.True(Bolt.activeSelf);
            Assert.Contains("Manual thunder fired", game.Log.ToString());

            // Meat is treated as an indoor map in SceneTests. There the press only logs that there
            // is no bolt.
            game.Load("Meat");
            game.Run(Frame, pressFrame: 1);
            Assert.Contains("Hotkey pressed but boltGo is null", game.Log.ToString());
        }

        [Theory]
        [InlineData("thunder 1.wav", 1.0f, 1.15f)]
        [InlineData("thunder 2.wav", 0.42f, 0.48f)]
        [InlineData("far thunder.wav", 0.8f, 0.9f)]
        public void ThunderVolumeFollowsTheClipName(string clip, float low, float high)
        {
            // Only the named clip is in Mods, so whichever clip the strike picks is that one.
            Game game = new Game("Rain", "Day", clip);
            game.Load("Roof");
            game.Run(Frame, pressFrame: 1);
            Assert.InRange(Thunder.oneShotVolume, low, high);
        }

        [Theory]
        [InlineData("Roof", "Rain", "rainloop")]
        [InlineData("Roof", "Snow", "snowloop")]
        [InlineData("Roof", "Ash", null)]
        [InlineData("Lighthouse", "Rain", null)]
        public void WeatherLoopPlaysForRainAndSnow(string map, string weather, string loop)
        {
            Game game = new Game(weather, "Day", "rainloop.wav", "snowloop.wav", "thunder 1.wav", "thunder 2.wav", "far thunder.wav", "wind.wav");
            game.Load(map);
            AudioSource playing = PlayingLoop;

            // With nothing playing, playing?.clip.name is null, which matches the null rows: Ash
            // on Roof and rain on Lighthouse.
            Assert.Equal(loop, playing?.clip.name);
            if (loop == null) return;
            Assert.True(playing.loop);
            Assert.Equal(0.45f, playing.volume);
            // Three of the six files carry thunder names: "thunder 1", "thunder 2" and "far
            // thunder".
            Assert.Contains("Loaded 3 thunder sound effect(s)", game.Log.ToString());
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(1, 16)]
        [InlineData(1, 24)]
        [InlineData(1, 32)]
        [InlineData(3, 32)]
        public void WavReaderTakesPcmAndFloat(int format, int bits)
        {
            Game game = new Game("Rain");
            // The file is written after OnInitializeMelon has run, so the test expects it to be
            // read when the map loads.
            Game.WriteWav("Mods/rainloop.wav", format, bits, Game.Samples);
            game.Load("Roof");
            AudioClip clip = PlayingLoop.clip;
            float[] samples = new float[clip.samples];
            clip.GetData(samples, 0);

            Assert.Equal(8000, clip.frequency);
            // Exact equality holds because 0, ±0.5 and 0.25 convert exactly in every format. At 8
            // bits, 0.5 is written as 0.5 × 128 + 128 = 192, and (192 − 128) / 128 gives 0.5 back.
            Assert.Equal(Game.Samples, samples);
        }

        [Theory]
        [InlineData("RIFX")]
        [InlineData("ADPCM")]
        public void WavReaderRefusesOtherFiles(string kind)
        {
            Game game = new Game("Rain");
            // Format 2 is neither 1 nor 3, the only codes WriteWav's comment names.
            Game.WriteWav("Mods/rainloop.wav", kind == "ADPCM" ? 2 : 1, 16, Game.Samples);
            if (kind == "RIFX")
            {
                byte[] bytes = File.ReadAllBytes("Mods/rainloop.wav");
                // Byte 3 is the last letter of "RIFF", so the header then reads "RIFX".
                bytes[3] = (byte)'X';
                File.WriteAllBytes("Mods/rainloop.wav", bytes);
            }
            game.Load("Roof");

            Assert.Null(PlayingLoop);
        }

        [Theory]
        [InlineData("UI/Default", "UI/Default", "Shader:UI/Default\n")]
        [InlineData("Custom/Rain", "Sprites/Default", "Shader:Sprites/Default\nSavedAt:")]
        public void ShaderComesFromTheCacheOrTheFallbacks(string cached, string used, string cacheAfter)
        {
            Game game = new Game("Rain");
            Directory.CreateDirectory("UserData/WeatherGB");
            // Writes the cache before the map loads, with one Shader line and nothing else.
            File.WriteAllText("UserData/WeatherGB/Cache.dat", "Shader:" + cached + "\n");
            game.Load("Roof");

            Assert.Equal(used, Game.FindObject("WeatherMeshSystem").GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            // A cached UI/Default is used and the file is left as it was. Custom/Rain gives way to
            // Sprites/Default, and the file is rewritten with that name and a SavedAt line.
            Assert.StartsWith(cacheAfter, File.ReadAllText("UserData/WeatherGB/Cache.dat"));
        }

        [Fact]
        public void NextSceneFindsNothingLeftAndTheMapRestored()
        {
            Game game = new Game("Random", "Night", "rainloop.wav", "thunder 1.wav");
            game.Load("Docks");
            // The Docks values are taken before any other map, as the baseline that a later return
            // to Docks must match.
            float shadowDistance = QualitySettings.shadowDistance;
            Color ambient = RenderSettings.ambientLight;
            AmbientMode ambientMode = RenderSettings.ambientMode;
            float reflection = RenderSettings.reflectionIntensity;
            Color fogGlobal = Shader.GetGlobalColor(Shader.PropertyToID("_FogColor"));

            game.Load("Trawler");
            Light sun = Game.Find<Light>("Sun");
            // The Trawler sun's rotation. It must be the same after the mod lets go of the map.
            Quaternion sunRotation = Quaternion.Euler(50f, -30f, 0f);
            Material ground = Game.GroundMaterial, water = Game.Find<MeshRenderer>("Water").sharedMaterial;
            AudioSource loop = PlayingLoop;
            // A tenth of a second after a pressed strike, so the map is left with the flash and
            // the loop still running.
            game.Run(0.1f, pressFrame: 1);
            game.Load("Docks");

            string[] made = { "WeatherMeshSystem", "WeatherLightning", "LightningLight", "WeatherAudioHost", "Quad" };
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), go => made.Contains(go.name));
            // sun, ground, water and loop are references taken on Trawler. They are read after
            // Docks loads to see what the mod put back on leaving.
            Assert.Equal(1.1f, sun.intensity);
            Assert.Equal(Color.white, sun.color);
            Assert.Equal(sunRotation, sun.transform.rotation);
            Assert.Equal(LightShadows.None, sun.shadows);
            Assert.Equal(1f, sun.shadowStrength);
            Assert.Equal(shadowDistance, QualitySettings.shadowDistance);
            Assert.Equal(0.5f, ground.GetFloat("_Glossiness"));
            Assert.Equal(0f, ground.GetFloat("_Metallic"));
            Assert.Equal(new Color(0f, 0f, 0f), water.GetColor("_EmissionColor"));
            Assert.Equal(ambient, RenderSettings.ambientLight);
            Assert.Equal(ambientMode, RenderSettings.ambientMode);
            Assert.Equal(reflection, RenderSettings.reflectionIntensity);
            Assert.False(RenderSettings.fog);
            Assert.Equal(fogGlobal, Shader.GetGlobalColor(Shader.PropertyToID("_FogColor")));
            Assert.False(loop.isPlaying);

            game.Load("Buoy");
            Light beacon = Game.Find<Light>("BeaconLight");
            game.Load("Docks");
            // SceneTests sees the beacon at range 202 and a boosted intensity on Buoy. Leaving the
            // map brings back 20 and 1.
            Assert.Equal(20f, beacon.range);
            Assert.Equal(1f, beacon.intensity);
        }
    }
}

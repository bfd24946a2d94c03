/*
 * A MelonLoader mod that picks a weather type and time of day for each loaded scene from its name
 * and two string preferences, then keeps one WeatherController running and ticks it every frame.
 * Preferences are created once at initialization. Each scene load destroys the previous controller
 * before choosing anew. Indoor-looking scenes get a no-weather night controller, while other
 * scenes get a controller only when some weather was chosen. Startup also raises several quality
 * settings.
 */
using MelonLoader;
using UnityEngine;
using System;

namespace WeatherGB
{
    public class WeatherMod : MelonMod
    {
        /// <summary>
        /// The one live controller, shared across scene loads; it stays null when a scene gets no
        /// weather, so OnUpdate then does nothing.
        /// </summary>
        private static WeatherController _controller;
        private static MelonPreferences_Category? _prefCategory;
        private static MelonPreferences_Entry<string>? _prefWeather;
        private static MelonPreferences_Entry<string>? _prefTime;

        public override void OnInitializeMelon()
        {
            _prefCategory = MelonPreferences.CreateCategory("WeatherGB", "WeatherGB Settings");
            // Both entries default to "Random", and any value not matching a listed word (trimmed,
            // case-insensitive) falls through to the random branches.
            _prefWeather = _prefCategory.CreateEntry<string>("WeatherOverride", "Random", "Weather (Random, Rain, Snow, Ash)");
            _prefTime = _prefCategory.CreateEntry<string>("TimeOverride", "Random", "Time of Day (Random, Day, Evening, Night)");
            LoggerInstance.Msg("Loaded WeatherGB v1.2.9");
            
            try
            {
                // Mathf.Max only raises antialiasing to at least 2 and keeps a higher existing
                // value. An exception is swallowed, so any setting after a failing one is silently
                // not applied.
                QualitySettings.antiAliasing = Mathf.Max(QualitySettings.antiAliasing, 2);
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
                QualitySettings.shadowResolution = ShadowResolution.High;
                QualitySettings.shadowProjection = ShadowProjection.StableFit;
            }
            catch (Exception) { }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Destroying first ensures a controller from the previous scene never keeps running
            // into the new one.
            if (_controller != null)
            {
                _controller.Destroy();
                _controller = null;
            }

            string lowerName = sceneName.ToLower();
            // Matching is by substring on the lowercased name, so any name containing one of these
            // letter runs counts as indoor. This branch returns before the preferences are read,
            // so overrides never apply here.
            if (lowerName.Contains("incinerator") || lowerName.Contains("chute") || lowerName.Contains("grind") || lowerName.Contains("meat") || lowerName.Contains("vent") || lowerName.Contains("fan") || lowerName.Contains("ring") || lowerName.Contains("subway") || lowerName.Contains("aquarium"))
            {
                // Subway and other indoor scenes get the same controller; only the log message
                // differs.
                _controller = new WeatherController(WeatherType.None, TimeOfDay.Night);
                if (lowerName.Contains("subway"))
                {
                    LoggerInstance.Msg($"[WeatherGB] Subway detected ('{sceneName}') - reflection probes off, normal maps 1.2x.");
                }
                else
                {
                    LoggerInstance.Msg($"[WeatherGB] Indoor map detected ('{sceneName}') - interior lighting & normal tweaks.");
                }
                return;
            }

            bool isLighthouse = lowerName.Contains("lighthouse");
            bool isCrane = lowerName.Contains("crane");
            bool isTrawler = lowerName.Contains("trawler");

            WeatherType weather = WeatherType.None;

            // A missing preference or null value is treated as "Random".
            string pWeather = _prefWeather?.Value?.Trim() ?? "Random";
            // Crane, trawler and lighthouse scenes force rain before the preference is consulted.
            if (isCrane)
            {
                weather = WeatherType.Rain;
            }
            else if (isTrawler)
            {
                weather = WeatherType.Rain;
            }
            else if (isLighthouse)
            {
                weather = WeatherType.Rain;
            }
            else if (string.Equals(pWeather, "Rain", StringComparison.OrdinalIgnoreCase))
            {
                weather = WeatherType.Rain;
            }
            else if (string.Equals(pWeather, "Snow", StringComparison.OrdinalIgnoreCase))
            {
                weather = WeatherType.Snow;
            }
            else if (string.Equals(pWeather, "Ash", StringComparison.OrdinalIgnoreCase))
            {
                weather = WeatherType.Ash;
            }
            else // Random
            {
                // Names matching none of these lists keep None, so no controller is created below.
                // Buoy is tested first, so a name with both "buoy" and "roof" gets snow.
                if (lowerName.Contains("buoy"))
                {
                    weather = WeatherType.Snow;
                }
                else if (lowerName.Contains("roof") || lowerName.Contains("blimp") || lowerName.Contains("menu") || lowerName.Contains("customization") || lowerName.Contains("truck") || lowerName.Contains("containers") || lowerName.Contains("tower") || lowerName.Contains("girders"))
                {
                    weather = WeatherType.Rain;
                }
                else if (lowerName.Contains("alley") || lowerName.Contains("wheel") || lowerName.Contains("gondola") || lowerName.Contains("billboard") || lowerName.Contains("elevator") || lowerName.Contains("train"))
                {
                    weather = UnityEngine.Random.value > 0.5f ? WeatherType.Ash : WeatherType.Snow;
                }
                
                // Only the roof list yields rain here, and the exclusions leave names with roof,
                // customization, containers, tower or girders. For these, a draw of 0.15 turns
                // rain to snow, while 0.5 keeps rain.
                if (weather == WeatherType.Rain && !lowerName.Contains("blimp") && !lowerName.Contains("truck") && !lowerName.Contains("menu") && !lowerName.Contains("alley") && !lowerName.Contains("wheel") && !lowerName.Contains("gondola") && !lowerName.Contains("billboard") && !lowerName.Contains("elevator") && !lowerName.Contains("train"))
                {
                    if (UnityEngine.Random.value <= 0.2f) // 20% chance to override rain with snow
                    {
                        weather = WeatherType.Snow;
                    }
                }
            }

            string pTime = _prefTime?.Value?.Trim() ?? "Random";
            TimeOfDay time = TimeOfDay.Day;
            if (string.Equals(pTime, "Day", StringComparison.OrdinalIgnoreCase))
            {
                time = TimeOfDay.Day;
            }
            else if (string.Equals(pTime, "Evening", StringComparison.OrdinalIgnoreCase))
            {
                time = TimeOfDay.Evening;
            }
            else if (string.Equals(pTime, "Night", StringComparison.OrdinalIgnoreCase))
            {
                time = TimeOfDay.Night;
            }
            else
            {
                bool isRoofOrWheel = lowerName.Contains("roof") || lowerName.Contains("wheel");

                // The crane test comes first, so a crane name that also contains "roof" uses the
                // coin flip.
                if (isCrane)
                {
                    time = UnityEngine.Random.value > 0.5f ? TimeOfDay.Day : TimeOfDay.Night;
                }
                else if (isRoofOrWheel)
                {
                    float tRand = UnityEngine.Random.value;
                    // Split of the draw: up to 0.62 gives Evening (about 62%), up to 0.84 gives
                    // Day (about 22%), and above that gives Night (about 16%).
                    if (tRand <= 0.62f) time = TimeOfDay.Evening;
                    else if (tRand <= 0.84f) time = TimeOfDay.Day;
                    else time = TimeOfDay.Night;
                }
                else
                {
                    // Roughly equal thirds: up to 0.33 gives Day, up to 0.66 gives Evening, and
                    // the rest gives Night.
                    float tRand = UnityEngine.Random.value;
                    if (tRand <= 0.33f) {
                        time = TimeOfDay.Day;
                    } else if (tRand <= 0.66f) {
                        time = TimeOfDay.Evening;
                    }
                    else
                    {
                        time = TimeOfDay.Night;
                    }
                }
            }

            // This also runs after an explicit preference, so "Evening" on a crane scene becomes
            // Night.
            if (isCrane && time == TimeOfDay.Evening) time = TimeOfDay.Night;

            // A time is chosen even when weather is None, but it is then discarded.
            if (weather != WeatherType.None)
            {
                _controller = new WeatherController(weather, time);
                LoggerInstance.Msg($"[WeatherGB] Spawned {weather} weather ({time}) for {sceneName}");
            }
        }

        public override void OnUpdate()
        {
            if (_controller != null)
            {
                // The frame's delta time drives the controller each frame.
                _controller.Update(Time.deltaTime);
            }
        }
    }
}

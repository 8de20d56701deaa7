using HarmonyLib;
using UnityEngine;

namespace BloodMoon
{
    // The sky is the obvious tell. After vanilla picks tonight's sky we nudge the whole look toward red: ambient light, fog, the sun's light
    // and the shader's global sun, sun-fog and ambient colors are all pulled toward a red version of their own brightness.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    public static class Sky
    {
        /// <summary>
        /// Shader property IDs are looked up once; the Postfix reads and writes these three globals
        /// every time SetEnv runs.
        /// </summary>
        static readonly int SunFog = Shader.PropertyToID("_SunFogColor");
        static readonly int Sun = Shader.PropertyToID("_SunColor");
        static readonly int Ambient = Shader.PropertyToID("_AmbientColor");

        /// <summary>
        /// Blend factor from 0 to 1. Fade moves it and Postfix scales the tint by it, so the red
        /// eases in and out instead of snapping.
        /// </summary>
        static float _blend;

        public static void Fade(float dt)
        {
            bool want = false;
            // Any exception while the player or config is not ready counts as no red sky, so the
            // tint fades out rather than sticking.
            try { want = BloodMoonPlugin.RedSky.Value && Player.m_localPlayer != null && Moon.Active && !Player.m_localPlayer.InInterior(); }
            catch { want = false; }
            // At dt/6 per second a full fade takes six seconds, from 0 to 1 or back.
            _blend = Mathf.MoveTowards(_blend, want ? 1f : 0f, dt / 6f);
        }

        // Runs after vanilla's sky code (harmony postfix on SetEnv), then mixes red into the lighting.
        [HarmonyPostfix]
        public static void Postfix(EnvMan __instance)
        {
            // Near zero the tint would be invisible, so vanilla's colors are left untouched.
            if (_blend <= 0.001f) return;
            try
            {
                // The red strength setting is clamped to 0..1, so a value of 2 behaves like 1 and
                // a negative value like 0.
                float strength = _blend * Mathf.Clamp01(BloodMoonPlugin.RedStrength.Value);
                RenderSettings.ambientLight = Tint(RenderSettings.ambientLight, strength);
                RenderSettings.fogColor = Tint(RenderSettings.fogColor, strength);
                if (__instance.m_dirLight != null)
                    __instance.m_dirLight.color = Tint(__instance.m_dirLight.color, strength);
                Shader.SetGlobalColor(SunFog, Tint(Shader.GetGlobalColor(SunFog), strength));
                Shader.SetGlobalColor(Sun, Tint(Shader.GetGlobalColor(Sun), strength));
                Shader.SetGlobalColor(Ambient, Tint(Shader.GetGlobalColor(Ambient), strength));
            }
            catch { }
        }

        // Pushes a color toward a red-forward version of its own brightness (red capped at 1.5, with a touch of green and blue kept).
        // The brightness is kept, so a dim overcast reads as a dark red rather than a flat red wash.
        static Color Tint(Color c, float amount)
        {
            float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Example: v = 0.4 gives (0.7, 0.048, 0.04). Red reaches the 1.5 cap once v is about
            // 0.93 or higher. Alpha is kept as it was.
            Color redForward = new Color(Mathf.Min(1.5f, v * 1.5f + 0.1f), v * 0.12f, v * 0.1f, c.a);
            return Color.Lerp(c, redForward, amount);
        }
    }

    // Optionally refuses sleep tonight. CanSleep is the one gate every bed and sleeping bag passes through, so we only overrule a yes:
    // beds already refusing are left alone to give their usual answer.
    [HarmonyPatch(typeof(EnvMan), "CanSleep")]
    public static class SleepPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            try
            {
                // A true result is only ever turned false, never the other way round.
                if (__result && BloodMoonPlugin.BlockSleep.Value && Moon.Active)
                    __result = false;
            }
            catch { }
        }
    }

    // Console access for testing on your own game: 'bloodmoon start' forces the moon on (and makes it midnight if it is day),
    // 'bloodmoon stop' ends it, 'bloodmoon big' spawns a wave and 'bloodmoon status' tells when the next moon comes.
    public static class Commands
    {
        static bool _done, _madeNight;

        public static void Register()
        {
            // Registering twice would add the command twice, so later calls do nothing.
            if (_done) return;
            _done = true;
            try
            {
                new Terminal.ConsoleCommand("bloodmoon", "start | stop | status | big [name] - test the blood moon on your own game; status lists which creatures it can send, big spawns a big monster now",
                    Run, false);
            }
            catch (System.Exception e) { BloodMoonPlugin.Log.LogWarning("Could not add the 'bloodmoon' console command: " + e.Message); }
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            if (sub == "start")
            {
                // Force the moon on; if it is day, switch to midnight of the current day so the moon is up now.
                if (!Moon.Forced) Moon.ForcedRuns++;
                Moon.Forced = true;
                bool made = false;
                // If debug time is already on, it belongs to someone else: it is neither changed
                // nor later turned off by 'stop'.
                if (EnvMan.instance != null && !EnvMan.instance.m_debugTimeOfDay)
                {
                    Moon.Clock(out _, out float cycle);
                    // 0 is midnight, 0.5 is midday; only switch when it is not already night.
                    if (cycle > 0.15f && cycle < 0.85f)
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0f;           // midnight of the current day, so today is tonight
                        // Remembers that this command turned debug time on, so 'stop' only turns
                        // off what 'start' turned on.
                        _madeNight = true;
                        made = true;
                    }
                }
                args.Context.AddString("Blood moon forced on (your game only)" + (made ? ", and it is midnight for you until you stop it" : "") + ". 'bloodmoon stop' ends it.");
                return;
            }
            if (sub == "big")
            {
                string name = args.Args.Length > 2 ? args.Args[2] : "";
                args.Context.AddString(Spawner.Wave(name) ?? "Nothing spawned.");
                return;
            }
            if (sub == "stop")
            {
                Moon.Forced = false;
                // Clearing Forced alone is not enough; the latch is cleared as well.
                Moon.ClearLatch();
                if (_madeNight && EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
                _madeNight = false;
                args.Context.AddString("Forced blood moon ended; the clock is back to the real time.");
                return;
            }
            // Default: say where the cycle stands for YOUR game.
            int interval = Mathf.Max(1, BloodMoonPlugin.IntervalDays.Value);
            Moon.Clock(out int day, out float tod);
            // Next multiple of the interval after today. Example: interval 10, day 23 gives 30;
            // day 30 also gives 40 before the correction below.
            int next = (day / interval + 1) * interval;
            // Day 0 is never treated as a blood day. On a blood day before the night has ended
            // (tod < 0.85), tonight is the next one.
            if (day > 0 && day % interval == 0 && !Moon.Active && tod < 0.85f) next = day;
            args.Context.AddString("Day " + day + ". Blood moon " + (Moon.Active ? "is up now" : "next on the night of day " + next)
                + " (every " + interval + " days).");
            try { foreach (var line in Spawner.Describe()) args.Context.AddString(line); }
            catch (System.Exception e) { args.Context.AddString("Could not list blood moon creatures: " + e.Message); }
        }
    }
}

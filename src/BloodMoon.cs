/*
 * A BepInEx plugin that binds its settings and, on a client with graphics, applies its Harmony
 * patches and runs a blood moon loop from Unity's frame callbacks. Moon works out from the synced
 * world clock and the world id whether a scheduled night is up, so every player reaches the same
 * answer without exchanging messages. UpdateState, run about once a second, turns that answer into
 * a phase and announces each change. Update times Spawner waves and ticks Sky and Music every
 * frame. The settings are static fields so the other classes can read them directly; on a headless
 * server Awake stops after binding and Update and OnGUI return at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BloodMoon
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BloodMoonPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.obdenia.bloodmoon";
        public const string NAME = "Blood Moon";
        public const string VERSION = "0.8.3";

        /// <summary>
        /// Set once in Awake so static helpers such as Say and Moon's callers can log without a
        /// plugin instance.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// Static config handles shared with the other classes; Moon.IsBloodDay reads IntervalDays
        /// and Chance, and Update reads SpawnInterval, so none of these may be read before Awake
        /// has bound them.
        /// </summary>
        public static ConfigEntry<int> IntervalDays, MaxNearby, GroupMin, GroupMax;
        public static ConfigEntry<bool> SpawnMonsters, BlockSleep, RedSky, HuntPlayers, MusicOn, MusicInDungeons, ShelterSafe;
        public static ConfigEntry<float> MusicVolume, Intensity, Chance, BruteChance, CountdownX, CountdownY;
        public static ConfigEntry<bool> ShowCountdown;
        public static ConfigEntry<float> SpawnInterval, OneStarChance, TwoStarChance, RedStrength, ToughBias;
        public static ConfigEntry<string> Exclude;
        public static ConfigEntry<bool> FollowBosses;
        public static ConfigEntry<float> NewestShare, BigChance;
        public static ConfigEntry<int> MaxBig;
        public static ConfigEntry<string> BigList;
        public static ConfigEntry<bool> BigStars, BigHealthBar;
        public static ConfigEntry<float> HuntRange, NextWaveWhenLeft;
        public static ConfigEntry<bool> ScaleWithPlayers;
        public static ConfigEntry<float> SoloStrength;
        public static ConfigEntry<int> FullAtPlayers;
        public static ConfigEntry<float> PlayerRange;
        public static ConfigEntry<int> BigMinPlayers;

        /// <summary>
        /// Last announced phase: 0 no blood moon, 1 blood moon tonight, 2 blood moon up, and -1 for
        /// not yet known, which makes the next real phase count as a change.
        /// </summary>
        private int _phase = -1;
        private bool _headless;
        /// <summary>
        /// Deadlines in unscaled seconds; both start at 0, so the first Update runs a state check
        /// and a wave attempt straight away.
        /// </summary>
        private float _nextState, _nextSpawn;

        private void Awake()
        {
            Log = Logger;

            IntervalDays = Config.Bind("Schedule", "IntervalDays", 7,
                "A blood moon rises on the night of every day that divides by this number (7 = days 7, 14, 21 ...).");
            Chance = Config.Bind("Schedule", "Chance", 0.5f,
                "Chance (0-1) that a blood moon actually rises on a scheduled day. 1 = always. " +
                "Every player must use the same value, or they will disagree about which nights are blood moons.");

            SpawnMonsters = Config.Bind("Danger", "SpawnMonsters", true,
                "Extra monsters from the biome you are in keep appearing around you all night.");
            SpawnInterval = Config.Bind("Danger", "SpawnIntervalSeconds", 25f,
                "Seconds between waves around each player.");
            MaxNearby = Config.Bind("Danger", "MaxNearbyMonsters", 10,
                "No new wave while this many monsters are already within 60 m of you.");
            GroupMin = Config.Bind("Danger", "GroupSizeMin", 1, "Smallest wave.");
            GroupMax = Config.Bind("Danger", "GroupSizeMax", 3, "Largest wave.");
            OneStarChance = Config.Bind("Danger", "OneStarChance", 0.3f,
                "Chance (0-1) that a blood moon monster is one-star.");
            TwoStarChance = Config.Bind("Danger", "TwoStarChance", 0.1f,
                "Chance (0-1) that a blood moon monster is two-star.");
            ToughBias = Config.Bind("Danger", "TougherMonsterBias", 0.6f,
                "0 = every monster of the biome is equally likely, 1 = strongly favour the biome's toughest monsters.");
            Exclude = Config.Bind("Danger", "ExcludeCreatures", "",
                "Comma-separated creature prefab names that never appear in a wave. The log names every wave, so copy names from there.");
            HuntPlayers = Config.Bind("Danger", "MonstersHuntYou", true,
                "Blood moon monsters know where you are and come for you, like raid monsters.");
            BlockSleep = Config.Bind("Danger", "BlockSleep", true,
                "Nobody with the mod can sleep through a blood moon.");
            Intensity = Config.Bind("Danger", "Intensity", 1.6f,
                "Overall danger multiplier on top of the settings above: waves come this much faster, " +
                "this many more monsters may be around you at once, and starred monsters are this much " +
                "more likely. 1 = the 0.3.0 behaviour.");
            ShelterSafe = Config.Bind("Danger", "ShelterIsSafe", true,
                "While you are under a roof (the game's Shelter status), no waves come for you and " +
                "blood moon monsters stop hunting you.");
            BruteChance = Config.Bind("Danger", "BruteChance", 0.5f,
                "Chance (0-1) that a group of greydwarfs brings a brute along. Brutes picked as a wave of " +
                "their own (Black Forest) are scaled by the same amount. 1 = the 0.5 behaviour.");

            FollowBosses = Config.Bind("Progression", "FollowBosses", true,
                "Waves come from every biome your world has unlocked by beating its boss (Eikthyr unlocks " +
                "Black Forest creatures, The Elder the Swamp, Bonemass the Mountains, Moder the Plains, " +
                "Yagluth the Mistlands, The Queen the Ashlands), wherever you are standing. Meadows " +
                "creatures are always in. false = only creatures native to the biome around you (the 0.6.0 behaviour).");
            NewestShare = Config.Bind("Progression", "NewestBiomeShare", 0.1f,
                "Chance (0-1) that a wave comes from the newest biome you have unlocked. " +
                "The rest come from the earlier unlocked biomes: the most recent of those gets the biggest " +
                "share and each one before it less (weights n, n-1, ... 1).");
            // This check runs on every start, so a NewestShare of exactly 0.5 or 0.25 is rewritten
            // to 0.1 each time, not just once.
            if (Mathf.Approximately(NewestShare.Value, 0.5f) || Mathf.Approximately(NewestShare.Value, 0.25f))
            {
                // new default is 0.1; configs written by 0.8.0 betas carry the old value otherwise
                NewestShare.Value = 0.1f;
            }
            BigChance = Config.Bind("Progression", "BigMonsterChance", 0.5f,
                "Chance (0-1) that a blood moon brings one big monster (see BigMonsters) " +
                "for you, some time during the night. At most one per blood moon. " +
                "Every player gets announced. Not changed by Intensity.");
            if (Mathf.Approximately(BigChance.Value, 0.1f))
            {
                // new default is 0.5; configs written by 0.8.0 carry the old value otherwise
                BigChance.Value = 0.5f;
            }
            MaxBig = Config.Bind("Progression", "MaxBigMonsters", 1,
                "No new big monster while this many big monsters are already within 150 m of you " +
                "(or the last one the blood moon sent you is still alive). 0 = no big monsters.");
            BigList = Config.Bind("Progression", "BigMonsters",
                "BlackForest:Troll, BlackForest:Bjorn, BlackForest:Unbjorn, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen, DeepNorth:TrollFrost",
                "The hardest creature(s) of each biome, as Biome:PrefabName, comma-separated. They only ever come alone, " +
                "through BigMonsterChance, and only once their biome is unlocked. Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth.");
            // The comparison is exact, so an old list that differs only in spacing or order is
            // left as it is.
            if (BigList.Value == "BlackForest:Troll, BlackForest:Bjorn, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen, DeepNorth:TrollFrost" ||
                BigList.Value == "BlackForest:Troll, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen" ||
                BigList.Value == "BlackForest:Troll, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen, DeepNorth:TrollFrost")
            {
                // configs written by earlier versions carry an old default otherwise; users are free to change it again
                BigList.Value = "BlackForest:Troll, BlackForest:Bjorn, BlackForest:Unbjorn, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen, DeepNorth:TrollFrost";
            }

            ScaleWithPlayers = Config.Bind("Players", "ScaleWithPlayers", true,
                "Blood moon strength depends on how many players are near you: waves come slower, fewer monsters " +
                "can be around you and stars are rarer when there are fewer of you.");
            SoloStrength = Config.Bind("Players", "SoloStrength", 0.5f,
                "Blood moon strength when you are alone (0.5 = 50%). It rises evenly with each nearby player to 100% at FullStrengthPlayers.");
            FullAtPlayers = Config.Bind("Players", "FullStrengthPlayers", 4,
                "Nearby players (yourself included) needed for 100% strength.");
            PlayerRange = Config.Bind("Players", "NearbyRange", 100f,
                "Players within this many metres of you count as nearby.");
            BigMinPlayers = Config.Bind("Players", "BigMonsterMinPlayers", 2,
                "A big monster only comes when at least this many players are nearby (yourself included). " +
                "If it is due while you are alone, it waits until someone joins you.");

            HuntRange = Config.Bind("Danger", "HuntRange", 200f,
                "Blood moon monsters go for the closest player within this many metres, even one they " +
                "cannot see, instead of fighting other monsters or wandering.");
            NextWaveWhenLeft = Config.Bind("Danger", "NextWaveWhenLeft", 0.1f,
                "When this share (0-1) or less of your last wave is still alive, the next wave comes right away " +
                "instead of waiting for SpawnIntervalSeconds. 0.1 = 10%; for groups of 1-3 that means once they " +
                "are all dead. -1 = off.");
            BigHealthBar = Config.Bind("Progression", "BigMonsterHealthBar", true,
                "Big monsters get a boss health bar at the top of the screen (for every player with the mod).");
            BigStars = Config.Bind("Progression", "BigMonstersCanHaveStars", false,
                "Big monsters can be one- or two-star like the rest. false = always zero-star.");

            ShowCountdown = Config.Bind("Look", "ShowCountdown", true,
                "Show the days left until the next blood moon beside the minimap.");
            CountdownX = Config.Bind("Look", "CountdownOffsetX", 0f,
                "Move the countdown left (negative) or right (positive), in pixels at 1080p.");
            CountdownY = Config.Bind("Look", "CountdownOffsetY", 0f,
                "Move the countdown up (negative) or down (positive), in pixels at 1080p.");
            RedSky = Config.Bind("Look", "RedSky", true, "Tint the night red.");
            RedStrength = Config.Bind("Look", "RedSkyStrength", 0.65f, "How strong the red tint is (0-1).");

            MusicOn = Config.Bind("Music", "Music", true,
                "Play the blood moon track once when the blood moon rises, then keep the music silent for " +
                "the rest of the night. The track is the audio file (.ogg, .wav or .mp3) next to BloodMoon.dll; " +
                "a file named bloodmoon.* wins if there are several.");
            MusicInDungeons = Config.Bind("Music", "MusicInDungeons", true,
                "Keep the track playing inside dungeons and other interiors.");
            MusicVolume = Config.Bind("Music", "MusicVolume", 1f,
                "Track volume (0-1), on top of the game's own music volume slider.");

            // Only run the Harmony patches on real clients.
            _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // Returning here, after all the binds, keeps every entry defined on a server, but
            // skips the patches, the music load and the loaded message.
            if (_headless)
            {
                Logger.LogInfo("Headless server detected; Blood Moon runs on the players' games, nothing to do here.");
                return;
            }
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            if (MusicOn.Value)
            {
                // Music.Load is a coroutine given the folder that holds the plugin dll, where the
                // track file is looked for.
                StartCoroutine(Music.Load(Path.GetDirectoryName(Info.Location)));
            }

            Logger.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Countdown.Draw runs inside Unity's GUI pass; an exception is caught here so it cannot
        /// break the rest of the frame.
        /// </summary>
        private void OnGUI()
        {
            if (_headless)
            {
                return;
            }
            try
            {
                Countdown.Draw();
            }
            catch (Exception e)
            {
                // Countdown.Failed stays set after the first failure, so a failure that repeats
                // every GUI pass logs a single warning.
                if (!Countdown.Failed)
                {
                    Countdown.Failed = true;
                    Log.LogWarning("Countdown display failed: " + e.Message);
                }
            }
        }

        private void Update()
        {
            if (_headless)
            {
                return;
            }
            float now = Time.unscaledTime;
            // The state check runs at most once per unscaled second; after an exception it backs
            // off to 30 seconds so a persistent error does not flood the log.
            if (now >= _nextState)
            {
                _nextState = now + 1f;
                try { UpdateState(); }
                catch (Exception e)
                {
                    Log.LogWarning("State check failed: " + e.Message);
                    _nextState = now + 30f;
                }
            }

            // the wait is pulled in once the wave has been thinned
            if (now < _nextSpawn && Moon.Active && Spawner.WaveCleared())
            {
                // Moving the deadline to now makes the block below fire in this same frame.
                _nextSpawn = now;
            }

            if (now >= _nextSpawn)
            {
                // The interval is divided by Spawner.Intensity and clamped to 3-600 s; with the
                // default 25 s and an intensity of 1.6 that is about 15.6 s, while an intensity of
                // 0.02 gives 1250 s, which is held at 600. The deadline is set before Wave runs,
                // so a failing wave cannot retry every frame.
                _nextSpawn = now + Mathf.Clamp(SpawnInterval.Value / Spawner.Intensity, 3f, 600f);
                try { Spawner.Wave(null); }
                catch (Exception e)
                {
                    Log.LogWarning("Wave failed: " + e);
                    // A failed wave pushes the next try a full minute out and logs the whole
                    // exception, stack trace included.
                    _nextSpawn = now + 60f;
                }
            }

            // Unscaled delta keeps the fade and the music ticking at real-time speed whatever
            // Time.timeScale is.
            Sky.Fade(Time.unscaledDeltaTime);
            Music.Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Recomputes the phase from Moon and reacts only when it differs from _phase, so each
        /// message is shown once per transition rather than every second.
        /// </summary>
        private void UpdateState()
        {
            if (Player.m_localPlayer == null || EnvMan.instance == null)
            {
                // Resetting to -1 while there is no player or environment makes the current phase
                // count as new once they return, so the message is shown again after loading in.
                _phase = -1;
                return;
            }

            // Called on every state check that has a player and environment, including ones where
            // the phase does not change.
            Commands.Register();

            // Indoors = no waves aimed at us, and blood moon monsters stop hunting us
            Spawner.UpdateShelter();

            // Active is tested first, so a night that is up reads as 2 even on a blood day.
            int phase = Moon.Active ? 2 : (Moon.Tonight ? 1 : 0);
            if (phase == _phase)
            {
                return;
            }
            int old = _phase;
            _phase = phase;

            switch (phase)
            {
                case 1:
                    Say("A blood moon will rise tonight.");
                    break;
                case 2:
                    Say(BlockSleep.Value ? "The blood moon rises. There will be no sleep tonight." : "The blood moon rises.");
                    try
                    {
                        foreach (string line in Spawner.Describe())
                        {
                            Log.LogInfo(line);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("Could not list blood moon creatures: " + e.Message);
                    }
                    break;
                default:
                    // Only the step from 2 down to 0 announces the fade; the first check after
                    // loading on a normal day moves from -1 to 0 silently and is only logged.
                    if (old == 2)
                    {
                        Say("The blood moon fades.");
                    }
                    break;
            }
            // Every phase change is logged with the day and the day fraction as a whole percent; f
            // of 0.853 logs as 85%.
            Moon.Clock(out int day, out float f);
            Log.LogInfo("Day " + day + " (" + Mathf.RoundToInt(f * 100f) + "% of the day): " +
                (phase == 1 ? "blood moon tonight" : (phase == 2 ? "blood moon is up" : "no blood moon")));
        }

        /// <summary>
        /// Shows a centre-screen message, or does nothing while the HUD does not exist.
        /// </summary>
        private static void Say(string text)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            }
        }
    }

    /// <summary>
    /// Works out blood moon state only from the synced game clock, the config and the world id,
    /// keeping the last night that rose as a latch.
    /// </summary>
    public static class Moon
    {
        public static bool Forced;   // dev command: count the night as a blood moon

        // Forced nights get their own keys, below zero
        public static int ForcedRuns;

        /// <summary>
        /// Key for the night in progress: from half-day onward it is the current day, before that
        /// the previous day, so the small hours of day 8 still belong to night 7. Forced runs get
        /// the negative keys -1, -2 and so on, counted by ForcedRuns.
        /// </summary>
        public static int NightKey()
        {
            if (Forced)
            {
                return -1 - ForcedRuns;
            }
            Clock(out int day, out float f);
            return f >= 0.5f ? day : day - 1;
        }

        // The blood moon night itself: sundown until the following dawn. A day that divides
        // by IntervalDays is scheduled (rolled by Chance), but nothing rises until it is
        // actually night on that day. Derived from the synced clock and the world seed,
        // so every player in the world agrees.
        public static bool Active
        {
            get
            {
                if (Forced)
                {
                    return true;
                }
                // Without an environment or network Clock fails, and the moon counts as down.
                if (!Clock(out int day, out float f))
                {
                    return false;
                }
                int night = f >= 0.5f ? day : day - 1;
                // The night rises at 0.85 of a blood day and sets at 0.15 of the next day, so at f
                // 0.10 on day 15 it is up if day 14 was a blood day.
                if ((f >= 0.85f && IsBloodDay(day)) || (f <= 0.15f && IsBloodDay(day - 1)))
                {
                    _latchedNight = night; // remember the night that rose, so it stays up across the edges
                    return true;
                }
                // Once a night has risen it stays up until f reaches 0.16 in the morning, 0.01 of
                // a day past the normal edge, so a clock that wobbles across the 0.15 boundary
                // does not switch it off and on.
                return _latchedNight == night && (f > 0.84f || f < 0.16f);
            }
        }

        /// <summary>
        /// Sets the latch back to its no-night value, so only the plain 0.85 and 0.15 edges apply
        /// until another night rises.
        /// </summary>
        public static void ClearLatch()
        {
            _latchedNight = int.MinValue;
        }

        // The daytime of a blood moon day, before the moon rises
        public static bool Tonight
        {
            get
            {
                if (Forced)
                {
                    // A forced night is up straight away with no day-before warning, so the phase
                    // goes directly to 2.
                    return false;
                }
                if (!Clock(out int day, out float f))
                {
                    return false;
                }
                // The same 0.15 and 0.85 edges as Active, taken from the other side, so Tonight
                // and the unlatched Active test are never true at once.
                return f > 0.15f && f < 0.85f && IsBloodDay(day);
            }
        }

        /// <summary>
        /// Decides for one day whether it is scheduled and, if so, whether it wins the Chance roll.
        /// With IntervalDays 7, day 14 passes the schedule test and day 15 does not; day 0 and
        /// negative days never do.
        /// </summary>
        public static bool IsBloodDay(int day)
        {
            // A setting below 1 is treated as 1, so every positive day is scheduled.
            int every = Mathf.Max(1, BloodMoonPlugin.IntervalDays.Value);
            if (day <= 0 || day % every != 0)
            {
                return false;
            }
            // With chance clamped to 0-1, a value of 1 or more skips the roll, and 0 gives a
            // threshold of 0, which no roll can get under.
            float chance = Mathf.Clamp01(BloodMoonPlugin.Chance.Value);
            if (chance >= 1f)
            {
                return true;
            }
            // Deterministic per day (and world seed) so every player agrees
            ulong x = (ulong)day * 0x9E3779B97F4A7C15UL;
            // Any error while reading the world id is ignored, and the roll falls back to using
            // the day alone.
            try
            {
                if (ZNet.instance != null)
                {
                    x ^= (ulong)ZNet.instance.GetWorldUID();
                }
            }
            catch (Exception) { }
            // Mixing so that neighbouring days and worlds give unrelated rolls; every player
            // running the same code, day and world id gets the same bits.
            x ^= x >> 33; x *= 0xff51afd7ed558ccdUL;
            x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53UL;
            x ^= x >> 33;
            // The mixed value becomes a roll from 0 to 9999 checked against chance times 10000;
            // Chance 0.5 gives 5000, so rolls 0-4999 make it a blood day.
            return (int)(x % 10000UL) < Mathf.RoundToInt(chance * 10000f);
        }

        /// <summary>
        /// Splits the network time into a whole day number and a fraction of that day in [0, 1),
        /// and returns false, with day 0 and f 0.5, when the environment or network is missing.
        /// </summary>
        public static bool Clock(out int day, out float f)
        {
            day = 0;
            f = 0.5f;
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null)
            {
                return false;
            }
            // A day length below 1 second is raised to 1 so the division cannot be by zero.
            double len = Math.Max(1L, env.m_dayLengthSec);
            double t = ZNet.instance.GetTimeSeconds();
            day = (int)(t / len);
            // With a 1800 s day and t of 12870 s, day is 7 and f is (12870 - 12600) / 1800 = 0.15.
            f = (float)((t - day * len) / len);
            return true;
        }

        /// <summary>
        /// int.MinValue works as 'no night latched' because no real night key reaches it.
        /// </summary>
        private static int _latchedNight = int.MinValue;
    }
}

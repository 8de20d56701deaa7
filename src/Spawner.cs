/*
 * Builds spawn pools from the game's SpawnSystem lists and drops blood moon waves on open ground
 * near the local player. Wave calls Build, once per call with FollowBosses on or once for each
 * candidate spot with it off, and then Pick chooses a tier and a creature from the Regular or Big
 * pool. Spawned creatures go into static lists that WaveCleared, BigCount and UpdateShelter read
 * later. Build runs RefreshConfig first, so the exclude and big-monster lists are current before
 * any filtering. The shared pools object is cleared and refilled in place on every Build, and a
 * nearby-player count scales Intensity, which caps the crowd and raises star chances.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BloodMoon
{
    // Spawns the blood moon's waves near the local player. With FollowBosses on, the pool is every biome unlocked
    // by the bosses beaten in this world; with it off, the creatures native to the spot the wave lands on.
    //
    // The night is built in three layers:
    //   - the regular wave, picked from every creature that spawns at night in the unlocked biomes,
    //   - at most one big monster, taken from the list named by BigMonsters,
    //   - the brutes, which come along with a Greydwarf pack.
    public static class Spawner
    {
        // Biomes in world order. A biome counts once the boss guarding it has been beaten; Meadows always counts.
        public static readonly Heightmap.Biome[] Order = new Heightmap.Biome[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        /// <summary>
        /// Indexed by tier, parallel to Order. Index 0 is empty because Unlocked returns true for
        /// Meadows before it would read a key.
        /// </summary>
        public static readonly string[] BossKey = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// Index-aligned with Order and BossKey. Describe starts reading at index 1, so the empty
        /// first name is never shown.
        /// </summary>
        public static readonly string[] BossName = { "", "Eikthyr", "The Elder", "Bonemass", "Moder",
            "Yagluth", "The Queen", "Fader" };
        /// <summary>
        /// Display names index-aligned with Order. TierOfName also accepts these with the spaces
        /// removed, so "blackforest" matches "Black Forest".
        /// </summary>
        public static readonly string[] BiomeName = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains",
            "Mistlands", "Ashlands", "Deep North" };

        // Never counted as land hostiles.
        static readonly HashSet<string> NeverOnLand = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Leech", "Leech_cave", "Serpent", "BonemawSerpent" };

        /// <summary>
        /// Filled from the Exclude config by RefreshConfig. Hostile checks prefab names against it
        /// without regard to case, so an excluded creature stays out of both pools.
        /// </summary>
        static readonly HashSet<string> _exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last raw Exclude string that was parsed. RefreshConfig parses again only when the
        /// config value differs from it.
        /// </summary>
        static string _excludeRaw;
        /// <summary>
        /// Maps a creature name to a tier from BigMonsters. A value of -1 means no biome was given,
        /// and Build then uses the earliest tier whose spawners offer the creature.
        /// </summary>
        static readonly Dictionary<string, int> _big = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static string _bigRaw;
        /// <summary>
        /// Names already reported as missing, so the warning is logged once rather than on every
        /// build.
        /// </summary>
        static readonly HashSet<string> _missingWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// AIs of the creatures Wave spawned, kept so UpdateShelter can switch hunting on and off.
        /// Destroyed entries are pruned there.
        /// </summary>
        static readonly List<MonsterAI> _mine = new List<MonsterAI>();
        /// <summary>
        /// Big monsters spawned here. BigCount removes dead or destroyed ones before it counts.
        /// </summary>
        static readonly List<Character> _mineBig = new List<Character>();
        /// <summary>
        /// Scratch set for BigCount, so a tracked big monster is not counted a second time when the
        /// scene scan finds it too.
        /// </summary>
        static readonly HashSet<Character> _seen = new HashSet<Character>();
        /// <summary>
        /// Scratch list for Pick, reused between calls. Its contents only mean something inside one
        /// call.
        /// </summary>
        static readonly List<int> _tiers = new List<int>();

        /// <summary>
        /// One spawnable creature in a pool, either regular or big.
        /// </summary>
        public class Entry
        {
            public GameObject Prefab;
            public string Name;
            /// <summary>
            /// Height added above the found ground when the creature is placed, taken from the
            /// winning spawn entry.
            /// </summary>
            public float GroundOffset;
            /// <summary>
            /// Relative chance within its tier in a weighted Pick. An entry with a weight of zero
            /// or less is never picked by a weighted Pick and is left out of Names.
            /// </summary>
            public float Weight = 1f;
            /// <summary>
            /// Index into Order.
            /// </summary>
            public int Tier;
            /// <summary>
            /// True when the kept spawn entry requires particular environments.
            /// </summary>
            public bool NeedsWeather;
            public bool Big;
        }

        /// <summary>
        /// Result of Build. It is reused across calls because Build clears it first.
        /// </summary>
        public class Pools
        {
            public readonly List<Entry> Regular = new List<Entry>();
            public readonly List<Entry> Big = new List<Entry>();
            /// <summary>
            /// Tiers open for this build: every tier with a beaten boss when following, otherwise
            /// only the spot's tier.
            /// </summary>
            public readonly List<int> Unlocked = new List<int>();
            /// <summary>
            /// Highest tier among the Regular entries. It is -1 when Regular is empty, which
            /// Describe reports as no creatures found.
            /// </summary>
            public int Newest = -1;
            public bool Follow;
        }

        /// <summary>
        /// The one pools instance that both Wave and Describe rebuild.
        /// </summary>
        static readonly Pools _pools = new Pools();

        // Marks a creature as part of a blood moon wave.
        public static readonly int WaveKey = "obdenia_bloodmoon_wave".GetStableHashCode();

        /// <summary>
        /// Creatures of the latest non-forced wave, which WaveCleared reads.
        /// </summary>
        static readonly List<Character> _wave = new List<Character>();
        /// <summary>
        /// How many creatures landed in that wave. Zero means no wave is pending, so WaveCleared
        /// returns false.
        /// </summary>
        static int _waveSize;
        /// <summary>
        /// Time.time when that wave landed.
        /// </summary>
        static float _waveAt;

        /// <summary>
        /// Sets the wave flag on the creature's networked object so the mark stays with it. A
        /// missing or invalid network view is skipped, and any exception is swallowed.
        /// </summary>
        public static void MarkWave(Character c)
        {
            try
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(WaveKey, true);
            }
            catch (Exception) { }
        }

        // True once little enough of the last wave is left to call another down.
        public static bool WaveCleared()
        {
            // NextWaveWhenLeft is the fraction of the wave that may still be alive. A negative
            // value turns the check off.
            float left = BloodMoonPlugin.NextWaveWhenLeft.Value;
            if (_waveSize <= 0 || left < 0f) return false;
            // A wave less than 3 seconds old never counts as cleared.
            if (Time.time - _waveAt < 3f) return false;
            int alive = 0;
            foreach (Character c in _wave)
                if (c != null && !c.IsDead()) alive++;
            // The limit is the floor of size times the clamped fraction, and the small epsilon
            // stops float error from pushing an exact product one lower. Example: size 5 with left
            // 0.4 gives 2, so the wave clears at two or fewer alive. A left of 0 needs every
            // creature dead.
            if (alive > Mathf.FloorToInt(_waveSize * Mathf.Clamp01(left) + 0.0001f)) return false;
            // Clearing resets the wave, so later calls return false until Wave records a new one.
            _waveSize = 0;
            _wave.Clear();
            return true;
        }

        public static float Intensity
        {
            // The config intensity is clamped to 0.25–5 and then scaled by PlayerScale. Example: 2
            // with a PlayerScale of 0.5 gives 1.
            get { return Mathf.Clamp(BloodMoonPlugin.Intensity.Value, 0.25f, 5f) * PlayerScale; }
        }

        // Not public in MonsterAI, so it is called through reflection to wake a freshly spawned creature.
        static readonly System.Reflection.MethodInfo WakeM = AccessTools.Method(typeof(MonsterAI), "Wakeup");
        /// <summary>
        /// The last shelter state applied to the tracked AIs. UpdateShelter only acts when this
        /// changes.
        /// </summary>
        static bool _safe;

        /// <summary>
        /// The night key last rolled for a big monster. MinValue means no night has been rolled
        /// yet, so the first wave always rolls.
        /// </summary>
        static int _bigNight = int.MinValue;
        /// <summary>
        /// Whether this night's roll granted a big monster that has not yet spawned.
        /// </summary>
        static bool _bigDue;
        /// <summary>
        /// Time.time after which the due big monster may spawn.
        /// </summary>
        static float _bigAt;

        /// <summary>
        /// Cached result of NearbyPlayers. The starting values of 1 and -10 make the first read do
        /// a full refresh.
        /// </summary>
        static int _players = 1;
        static float _playersAt = -10f;

        // Living players within PlayerRange of the local player (the local player included), refreshed once a second.
        public static int NearbyPlayers
        {
            get
            {
                // A read within a second of the last refresh returns the cached count instead of
                // scanning every player.
                if (Time.time - _playersAt < 1f) return _players;
                _playersAt = Time.time;
                Player me = Player.m_localPlayer;
                // With no local player, the count falls back to 1.
                if (me == null) return _players = 1;
                float r = Mathf.Max(1f, BloodMoonPlugin.PlayerRange.Value);
                int n = 0;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    // The local player is always counted. Any other player counts only within
                    // range, compared by squared distance.
                    if (p != me && (p.transform.position - me.transform.position).sqrMagnitude > r * r) continue;
                    n++;
                }
                // The count never drops below 1, which keeps PlayerScale at or above its solo
                // value.
                return _players = Mathf.Max(1, n);
            }
        }

        // The multiplier behind intensity: 1.0 with enough people around, smaller alone.
        public static float PlayerScale
        {
            get
            {
                // With scaling off, the strength is always full.
                if (!BloodMoonPlugin.ScaleWithPlayers.Value) return 1f;
                // lo is the strength with one player. Keeping FullAtPlayers at 2 or more keeps the
                // divisor (full - 1) above zero.
                float lo = Mathf.Clamp(BloodMoonPlugin.SoloStrength.Value, 0.05f, 1f);
                int full = Mathf.Max(2, BloodMoonPlugin.FullAtPlayers.Value);
                int n = NearbyPlayers;
                // Rises in a straight line from lo at one player to 1 at FullAtPlayers, and is
                // clamped past that. Example: lo 0.5, full 4, two players gives 0.5 + 0.5 × 1/3 ≈
                // 0.667.
                return Mathf.Clamp(lo + (1f - lo) * (n - 1) / (full - 1), lo, 1f);
            }
        }

        /// <summary>
        /// Counts the set bits in v. Build uses it on a biome mask to tell how many biomes a spawn
        /// entry covers. The value is shifted as a uint, so a negative input still ends the loop.
        /// </summary>
        static int Bits(int v)
        {
            uint x = (uint)v;
            int n = 0;
            for (; x != 0; x >>= 1) n += (int)(x & 1);
            return n;
        }

        // The tier a spawn entry belongs to: its biome, or the earliest biome it names when it lists several.
        // -1 when it names none of the eight.
        public static int TierOf(Heightmap.Biome b)
        {
            // Order is walked earliest first, so a mask naming both Swamp and Plains yields 2, the
            // Swamp tier.
            for (int i = 0; i < Order.Length; i++)
                if ((b & Order[i]) != 0) return i;
            return -1;
        }

        // Beating a boss unlocks the biome it guards.
        public static bool Unlocked(int tier)
        {
            // Tier 0 skips the lookup because BossKey[0] is empty. Any exception from the zone
            // system reads as locked.
            if (tier == 0) return true;
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(BossKey[tier]); }
            catch { return false; }
        }

        // "Greydwarf_Archer(Clone)" -> "Greydwarf_Archer", so the names in config still match.
        public static string PrefabName(GameObject go)
        {
            // Cuts the name at the first '(' that is past position 0, then trims. A name without
            // one is only trimmed.
            string n = go.name;
            int p = n.IndexOf('(');
            if (p > 0) n = n.Substring(0, p);
            return n.Trim();
        }

        // Rereads the two config lists only when they have changed.
        static void RefreshConfig()
        {
            // Comparing the raw strings makes an unchanged config cost almost nothing.
            if (_excludeRaw != BloodMoonPlugin.Exclude.Value)
            {
                _excludeRaw = BloodMoonPlugin.Exclude.Value;
                _exclude.Clear();
                // Items are separated by commas and blank items are dropped. A null config becomes
                // an empty list.
                foreach (string x in (_excludeRaw ?? "").Split(','))
                    if (x.Trim().Length > 0) _exclude.Add(x.Trim());
            }
            if (_bigRaw != BloodMoonPlugin.BigList.Value)
            {
                _bigRaw = BloodMoonPlugin.BigList.Value;
                _big.Clear();
                // Each item is either "Name" or "Biome:Name". When a name repeats, the last tier
                // given for it is kept.
                foreach (string raw in (_bigRaw ?? "").Split(','))
                {
                    string item = raw.Trim();
                    if (item.Length == 0) continue;
                    int colon = item.IndexOf(':');
                    int tier = -1;
                    string name = item;
                    if (colon >= 0)
                    {
                        // TierOfName returns -2 for an unknown biome, which is kept apart from -1
                        // for no biome given. The unknown case is logged and then turned into -1.
                        tier = TierOfName(item.Substring(0, colon));
                        name = item.Substring(colon + 1).Trim();
                        if (tier == -2)
                        {
                            BloodMoonPlugin.Log.LogWarning("BigMonsters: unknown biome in '" + item + "', using the creature's own biome.");
                            tier = -1;
                        }
                    }
                    // An item such as "Plains:" with no name after the colon is dropped.
                    if (name.Length > 0) _big[name] = tier;
                }
            }
        }

        // A biome name as someone would type it, or as Valheim spells the enum ("Mountain").
        static int TierOfName(string s)
        {
            // Spaces are removed and the text is lowercased, so "black forest" and "BlackForest"
            // both give tier 1. "mountains" is folded to the enum spelling.
            string key = s.Replace(" ", "").ToLowerInvariant();
            if (key == "mountains") key = "mountain";
            for (int i = 0; i < Order.Length; i++)
                if (key == Order[i].ToString().ToLowerInvariant() || key == BiomeName[i].Replace(" ", "").ToLowerInvariant())
                    return i;
            // -2 tells RefreshConfig the biome name was not recognized.
            return -2;
        }

        // The faction filter shared by the regular pool and the big monsters.
        static bool Hostile(GameObject prefab, out Character c)
        {
            // c is set before any return, so callers always receive the Character or null.
            c = prefab != null ? prefab.GetComponent<Character>() : null;
            // The prefab needs both a Character and a MonsterAI, and it must not be a boss.
            if (c == null || prefab.GetComponent<MonsterAI>() == null || c.IsBoss()) return false;
            switch (c.m_faction)
            {
                // These factions never join a wave. Any other faction passes unless the prefab
                // name is in NeverOnLand or in the exclude list.
                case Character.Faction.Players: case Character.Faction.AnimalsVeg: case Character.Faction.SeaMonsters:
                case Character.Faction.Boss: case Character.Faction.Dverger: case Character.Faction.PlayerSpawned:
                case Character.Faction.TrainingDummy:
                    return false;
                default:
                    return !NeverOnLand.Contains(prefab.name) && !_exclude.Contains(prefab.name);
            }
        }

        /// <summary>
        /// Fills p from every SpawnSystem list. With follow on, spotBiome, alt and dist are unused,
        /// and entries come from all unlocked tiers. With it off, only entries that would spawn at
        /// the spot are kept (matching biome, altitude above water and distance from world center),
        /// all at the spot's tier. Both pools end up sorted by tier and then by name.
        /// </summary>
        public static void Build(Pools p, bool follow, Heightmap.Biome spotBiome, float alt, float dist)
        {
            // Everything is reset first, so an early return leaves empty pools with Newest at -1.
            p.Regular.Clear(); p.Big.Clear(); p.Unlocked.Clear();
            p.Newest = -1;
            p.Follow = follow;
            RefreshConfig();
            int spotTier = TierOf(spotBiome);

            if (follow)
            {
                // Every biome unlocked in this world counts, earliest to newest.
                for (int i = 0; i < Order.Length; i++) if (Unlocked(i)) p.Unlocked.Add(i);
            }
            else
            {
                // A spot whose biome is none of the eight gives empty pools.
                if (spotTier < 0) return;
                p.Unlocked.Add(spotTier);
            }

            SpawnSystem ss = UnityEngine.Object.FindFirstObjectByType<SpawnSystem>();
            // Without a SpawnSystem in the scene or a zone system, the pools stay empty apart from
            // Unlocked.
            if (ss == null || ss.m_spawnLists == null || ZoneSystem.instance == null) return;
            // ToughBias is the exponent applied to health in the weights. At 0 every creature
            // weighs the same; at 1 the weight is proportional to health.
            float toughBias = Mathf.Clamp01(BloodMoonPlugin.ToughBias.Value);

            // One entry per creature, at its earliest tier.
            var best = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // Ground offset and earliest tier of the creatures listed as big monsters.
            var bigOffset = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            var bigTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (SpawnSystemList list in ss.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData d in list.m_spawners)
                {
                    // Only enabled spawn entries that have a prefab and spawn at night qualify.
                    if (d == null || !d.m_enabled || d.m_prefab == null || !d.m_spawnAtNight) continue;
                    // Entries that spawn only in lava are left out.
                    if (d.m_inLava && !d.m_outsideLava) continue;
                    // An entry locked behind a global key counts only once that key is set.
                    if (!string.IsNullOrEmpty(d.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(d.m_requiredGlobalKey)) continue;
                    // Entries spread over more than two biomes are skipped.
                    if (Bits((int)d.m_biome) > 2) continue;
                    // Entries tied to a persistent event are left out.
                    if (!string.IsNullOrEmpty(d.m_requiredPersistentEvent)) continue;
                    // needsEnv marks weather-bound entries. Following keeps them for the weather
                    // filter further down, while the spot mode drops them outright.
                    bool needsEnv = d.m_requiredEnvironments != null && d.m_requiredEnvironments.Count > 0;

                    int tier;

                    if (follow)
                    {
                        tier = TierOf(d.m_biome);
                        if (tier < 0 || !p.Unlocked.Contains(tier)) continue;
                        // Entries with a maximum altitude of zero or less are skipped in this
                        // mode.
                        if (d.m_maxAltitude <= 0f) continue;
                    }
                    else
                    {
                        if ((d.m_biome & spotBiome) == 0) continue;
                        if (needsEnv) continue;
                        // alt is the height above water level that Wave passes in.
                        if (alt < d.m_minAltitude || alt > d.m_maxAltitude) continue;
                        // A distance bound of zero or less counts as no bound.
                        if (d.m_minDistanceFromCenter > 0f && dist < d.m_minDistanceFromCenter) continue;
                        if (d.m_maxDistanceFromCenter > 0f && dist > d.m_maxDistanceFromCenter) continue;
                        // Every entry in this mode takes the spot's tier, even one whose own
                        // earliest biome is a different one.
                        tier = spotTier;
                    }

                    if (!Hostile(d.m_prefab, out Character c)) continue;
                    string name = d.m_prefab.name;

                    // The big ones are kept out of the regular pool; only their ground offset and earliest tier are noted.
                    if (_big.ContainsKey(name))
                    {
                        // The first entry seen sets the offset, while the tier keeps the lowest
                        // one seen.
                        if (!bigOffset.ContainsKey(name)) bigOffset[name] = d.m_groundOffset;
                        if (!bigTier.TryGetValue(name, out int old) || tier < old) bigTier[name] = tier;
                        continue;
                    }

                    // The first entry for a creature creates it with its weight. Later entries can
                    // only move its tier, weather flag and offset.
                    if (!best.TryGetValue(name, out Entry e))
                    {
                        // The weight is health (at least 1) raised to ToughBias. Example: at bias
                        // 0.5, health 100 gives 10 and health 25 gives 5, so the tougher creature
                        // is twice as likely within its tier.
                        float weight = Mathf.Pow(Mathf.Max(1f, c.m_health), toughBias);
                        // The brute's own weight is scaled by BruteChance, so a chance of 0 keeps
                        // it out of weighted picks entirely.
                        if (name == "Greydwarf_Elite") weight *= Mathf.Clamp01(BloodMoonPlugin.BruteChance.Value);
                        best[name] = new Entry { Prefab = d.m_prefab, Name = name, GroundOffset = d.m_groundOffset,
                            Weight = weight, Tier = tier, NeedsWeather = needsEnv };
                        continue;
                    }

                    // A later entry replaces the kept one when it is at an earlier tier, or at the
                    // same tier without the weather requirement the kept one had.
                    if (tier < e.Tier || (e.NeedsWeather && !needsEnv && tier == e.Tier))
                    {
                        e.Tier = tier;
                        e.NeedsWeather = needsEnv;
                        e.GroundOffset = d.m_groundOffset;
                    }
                }
            }

            // A creature that needs special weather stays out when its tier has creatures that don't.
            var clear = new HashSet<int>();
            // clear collects every tier that has at least one weather-free creature.
            foreach (Entry e in best.Values) if (!e.NeedsWeather) clear.Add(e.Tier);
            foreach (Entry e in best.Values)
            {
                if (e.NeedsWeather && clear.Contains(e.Tier)) continue;
                p.Regular.Add(e);
                // Newest follows the highest tier that made it into Regular, which need not be the
                // highest unlocked tier.
                if (e.Tier > p.Newest) p.Newest = e.Tier;
            }
            // The ordinal name tie-break makes the order independent of dictionary enumeration.
            p.Regular.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : string.CompareOrdinal(a.Name, b.Name));

            // The big monsters: at the biome given in the list, or else the earliest biome that spawns them.
            if (ZNetScene.instance == null) return;
            foreach (var kv in _big)
            {
                int b = kv.Value;
                // With no biome given, the earliest tier whose kept spawn entries offer the
                // creature is used. A creature that no kept entry offers is skipped.
                if (b < 0 && !bigTier.TryGetValue(kv.Key, out b)) continue;
                // Without following, a big monster is kept only when its tier matches the spot's
                // tier.
                if (!follow) b = b == spotTier ? spotTier : -1;
                // Unlocked also gates a biome named explicitly in BigMonsters.
                if (b < 0 || !p.Unlocked.Contains(b)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(kv.Key);
                if (prefab == null)
                {
                    // Warned once instead of every night.
                    if (_missingWarned.Add(kv.Key)) BloodMoonPlugin.Log.LogWarning("BigMonsters: no creature called '" + kv.Key + "' in this game, skipped.");
                    continue;
                }
                // The same faction filter applies, so an excluded or non-hostile name is left out
                // without a warning.
                if (!Hostile(prefab, out _)) continue;
                // The ground offset of its own spawn entry, or 8 m up for a flyer that has none.
                // The first spawner seen sets the offset. A creature with no spawner stands on the
                // ground, or hangs 8 m up if it flies.
                float offset = bigOffset.TryGetValue(kv.Key, out float off) ? off : (prefab.GetComponent<Character>().m_flying ? 8f : 0f);
                // Big entries weigh 1, and Wave always picks from this list unweighted.
                p.Big.Add(new Entry { Prefab = prefab, Name = prefab.name, GroundOffset = offset, Weight = 1f, Tier = b, Big = true });
            }
            p.Big.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : string.CompareOrdinal(a.Name, b.Name));
        }

        // Picks a tier (the newest with chance share, else an earlier one, later tiers weighted higher with
        // falloff), then an entry of that tier.
        public static Entry Pick(List<Entry> list, int newest, bool weighted, out bool fromNewest, float share, bool falloff)
        {
            // fromNewest stays false unless the newest tier is the one chosen.
            fromNewest = false;
            _tiers.Clear();
            foreach (Entry e in list)
                if ((!weighted || e.Weight > 0f) && !_tiers.Contains(e.Tier)) _tiers.Add(e.Tier);
            // Returns null when the list is empty, or when a weighted pick has no entry with
            // positive weight.
            if (_tiers.Count == 0) return null;

            int tier;
            // The newest tier is taken when it is the only tier present, or when the share roll
            // succeeds. If newest is not in the list, the other branch runs and its Remove does
            // nothing.
            if (_tiers.Contains(newest) && (_tiers.Count == 1 || UnityEngine.Random.value < Mathf.Clamp01(share)))
            {
                tier = newest;
                fromNewest = true;
            }
            else
            {
                // Removing newest leaves only the earlier tiers, or all tiers when newest was
                // absent.
                _tiers.Remove(newest);
                if (falloff)
                {
                    _tiers.Sort();
                    float total = 0f;
                    // Triangular weights: the i-th tier in ascending order gets weight i + 1.
                    // Example: tiers 0, 1 and 2 total 6, giving chances of 1/6, 2/6 and 3/6.
                    for (int i = 0; i < _tiers.Count; i++) total += i + 1;
                    float roll = UnityEngine.Random.value * total;
                    // Defaults to the last tier in case float rounding leaves roll just above zero
                    // after the loop.
                    tier = _tiers[_tiers.Count - 1];
                    for (int i = 0; i < _tiers.Count; i++)
                    {
                        roll -= i + 1;
                        if (roll <= 0f) { tier = _tiers[i]; break; }
                    }
                }
                else tier = _tiers[UnityEngine.Random.Range(0, _tiers.Count)];
            }

            // Sums the weights within the chosen tier. In an unweighted pick, every entry counts
            // as 1.
            float sum = 0f;
            foreach (Entry e in list)
                if (e.Tier == tier) sum += weighted ? e.Weight : 1f;
            // r lands between 0 and sum. Each entry's weight is subtracted in turn, and the entry
            // that brings r to zero or below is chosen; the last positive entry is the fallback.
            float r = UnityEngine.Random.value * sum;
            Entry pick = null;
            foreach (Entry e in list)
            {
                if (e.Tier != tier) continue;
                float w = weighted ? e.Weight : 1f;
                // Entries with zero weight are skipped, so they can never be chosen, even when r
                // starts at 0.
                if (w <= 0f) continue;
                pick = e;
                r -= w;
                if (r <= 0f) break;
            }
            return pick;
        }

        // Big monsters alive near pos: the ones spawned here plus any listed creature within 150 m.
        public static int BigCount(Vector3 pos)
        {
            // Dead or destroyed big monsters are forgotten before counting.
            _mineBig.RemoveAll(c => c == null || c.IsDead());
            _seen.Clear();
            int n = 0;
            foreach (Character c in _mineBig)
            {
                _seen.Add(c);
                n++;
            }
            // Also counts any living, untamed non-player within 150 m whose name is in
            // BigMonsters, whether it was spawned here or not.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || _seen.Contains(c) || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if ((c.transform.position - pos).sqrMagnitude > 150f * 150f) continue;
                if (_big.ContainsKey(PrefabName(c.gameObject))) n++;
            }
            return n;
        }

        /// <summary>
        /// True only with ShelterSafe on and the local player in shelter.
        /// </summary>
        public static bool Sheltered()
        {
            Player me = Player.m_localPlayer;
            return BloodMoonPlugin.ShelterSafe.Value && me != null && me.InShelter();
        }

        // Stops the spawned creatures hunting while the player is sheltered, and starts them again after.
        public static void UpdateShelter()
        {
            bool safe = Sheltered();
            // Destroyed AIs are pruned on every call, even when the state does not change.
            _mine.RemoveAll(a => a == null);
            // The AIs are only touched when the shelter state changes.
            if (safe == _safe) return;
            _safe = safe;
            // Leaving shelter resumes hunting only with HuntPlayers on and the moon active.
            // Otherwise the AIs are told to stop hunting.
            bool hunt = !safe && BloodMoonPlugin.HuntPlayers.Value && Moon.Active;
            foreach (MonsterAI ai in _mine)
            {
                try { ai.SetHuntPlayer(hunt); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Lists the names in a tier that can be picked (positive weight) or are big monsters,
        /// separated by commas. The result is empty when there are none.
        /// </summary>
        static string Names(List<Entry> list, int tier)
        {
            var n = new List<string>();
            foreach (Entry e in list) if (e.Tier == tier && (e.Weight > 0f || e.Big)) n.Add(e.Name);
            return string.Join(", ", n.ToArray());
        }

        // The night in words.
        public static List<string> Describe()
        {
            var lines = new List<string>();
            if (!BloodMoonPlugin.FollowBosses.Value)
            {
                lines.Add("FollowBosses is off: waves use the creatures native to the biome around you.");
                return lines;
            }
            RefreshConfig();
            // Always builds the following pools, the same ones Wave uses when FollowBosses is on.
            Build(_pools, true, Heightmap.Biome.None, 0f, 0f);
            var beaten = new List<string>();
            // Starts at 1 because Meadows has no boss.
            for (int i = 1; i < Order.Length; i++) if (Unlocked(i)) beaten.Add(BossName[i]);

            // The big-monster note appears only when fewer players are nearby than BigMinPlayers.
            lines.Add("Players near you: " + NearbyPlayers + " -> blood moon strength " + Mathf.RoundToInt(PlayerScale * 100f) + "%"
                + (NearbyPlayers < BloodMoonPlugin.BigMinPlayers.Value ? " (big monsters need " + BloodMoonPlugin.BigMinPlayers.Value + " players)" : "") + ".");
            lines.Add("Bosses beaten: " + (beaten.Count > 0 ? string.Join(", ", beaten.ToArray()) : "none") + ".");
            // Newest is -1 when no creature made it into Regular.
            if (_pools.Newest < 0) { lines.Add("No creatures found for the blood moon (are you in a world?)."); return lines; }

            bool hasEarlier = false;
            foreach (Entry e in _pools.Regular)
                if (e.Tier != _pools.Newest && e.Weight > 0f) hasEarlier = true;
            // With only the newest tier present, Pick always takes it, so 100% is shown.
            int newestPct = hasEarlier ? Mathf.RoundToInt(Mathf.Clamp01(BloodMoonPlugin.NewestShare.Value) * 100f) : 100;
            lines.Add("Newest biome " + BiomeName[_pools.Newest] + " (" + newestPct + "% of waves): " + Names(_pools.Regular, _pools.Newest));
            var earlier = new List<int>();
            foreach (int t in _pools.Unlocked) if (t != _pools.Newest && Names(_pools.Regular, t).Length > 0) earlier.Add(t);
            earlier.Sort();
            // Mirrors Pick's falloff: the i-th earlier tier gets i + 1 of the 1 + 2 + … + count
            // shares of what newest leaves. Example: NewestShare 0.6 with two earlier tiers splits
            // 40% in a 1:2 ratio, about 13.3% and 26.7%.
            float total = earlier.Count * (earlier.Count + 1) / 2f;
            // The earlier tiers are listed latest first.
            for (int i = earlier.Count - 1; i >= 0; i--)
            {
                float pct = (100f - newestPct) * (i + 1) / total;
                lines.Add("Earlier " + BiomeName[earlier[i]] + " (" + pct.ToString("0.#") + "%): " + Names(_pools.Regular, earlier[i]));
            }
            var big = new List<string>();
            foreach (Entry e in _pools.Big) big.Add(e.Name + " (" + BiomeName[e.Tier] + ")");
            int chance = Mathf.RoundToInt(Mathf.Clamp01(BloodMoonPlugin.BigChance.Value) * 100f);
            lines.Add("Big monster (" + chance + "% chance per blood moon, at most one): "
                + (big.Count > 0 ? string.Join(", ", big.ToArray()) : "none yet"));
            return lines;
        }

        // Drops a wave near the local player during the blood moon. Forcing a big monster ignores the moon and the
        // chance: a name spawns that creature, an empty string picks one from the pool.
        public static string Wave(string forceBig = null)
        {
            // A non-null forceBig, even an empty string, makes the wave forced.
            bool forced = forceBig != null;
            // A normal wave needs the moon active, spawning on and the player out of shelter.
            // Otherwise it returns null without a message.
            if (!forced && (Sheltered() || !BloodMoonPlugin.SpawnMonsters.Value || !Moon.Active)) return null;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.IsTeleporting() || me.InInterior() || ZoneSystem.instance == null || ZNetScene.instance == null)
                return "You need to be alive and outside.";

            Vector3 center = me.transform.position;
            // Counts living, untamed non-players that have a MonsterAI within 60 m.
            int nearby = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if ((c.transform.position - center).sqrMagnitude > 60f * 60f) continue;
                if (c.GetComponent<MonsterAI>() != null) nearby++;
            }
            // The cap is MaxNearby times Intensity, rounded. Example: MaxNearby 10 at Intensity
            // 0.6 gives 6.
            if (!forced && nearby >= Mathf.RoundToInt(BloodMoonPlugin.MaxNearby.Value * Intensity)) return null;

            RefreshConfig();
            bool follow = BloodMoonPlugin.FollowBosses.Value;
            if (follow)
            {
                // Following builds the pools once here. Without following, they are built for each
                // spot inside the loop.
                Build(_pools, true, Heightmap.Biome.None, 0f, 0f);
                if (!forced && _pools.Regular.Count == 0 && _pools.Big.Count == 0) return null;
            }

            Entry big = null;
            if (forced)
            {
                // A forced big monster is chosen from the following pools even when FollowBosses
                // is off.
                if (!follow) Build(_pools, true, Heightmap.Biome.None, 0f, 0f);
                if (forceBig.Length > 0)
                {
                    // When several pool entries match the name, the last one wins.
                    foreach (Entry e in _pools.Big) if (string.Equals(e.Name, forceBig, StringComparison.OrdinalIgnoreCase)) big = e;
                    if (big == null)
                    {
                        GameObject p = ZNetScene.instance.GetPrefab(forceBig);
                        Character c = p != null ? p.GetComponent<Character>() : null;
                        // Only a prefab that has both a Character and a MonsterAI is accepted.
                        if (c == null || p.GetComponent<MonsterAI>() == null) return "No creature called '" + forceBig + "'. Use the name from BigMonsters, e.g. Troll.";
                        // A creature found outside the pool gets tier 0 and the flyer or ground
                        // offset.
                        big = new Entry { Prefab = p, Name = p.name, GroundOffset = c.m_flying ? 8f : 0f, Tier = 0, Big = true };
                    }
                }
                else if ((big = Pick(_pools.Big, _pools.Newest, false, out _, 0.5f, false)) == null)
                    return "No big monster unlocked yet (beat Eikthyr first), or name one: bloodmoon big Troll";
            }

            // Rolled once per night, the first time a wave comes down.
            int night = Moon.NightKey();
            // The first wave of a new night rolls whether a big monster comes and when. Forced
            // waves also trigger this roll.
            if (night != _bigNight)
            {
                _bigNight = night;
                _bigDue = BloodMoonPlugin.MaxBig.Value > 0 && UnityEngine.Random.value < Mathf.Clamp01(BloodMoonPlugin.BigChance.Value);
                // A forced moon brings the big monster after 10–30 s, a natural one after 45–240
                // s.
                _bigAt = Time.time + (Moon.Forced ? UnityEngine.Random.Range(10f, 30f) : UnityEngine.Random.Range(45f, 240f));
                BloodMoonPlugin.Log.LogInfo(_bigDue ? "A big monster will come for you this blood moon, in about " + Mathf.RoundToInt(_bigAt - Time.time) + " s." : "No big monster for you this blood moon.");
            }
            // A big monster spawns now when forced. Otherwise it must be due and past its time,
            // with enough players nearby and fewer than MaxBig big monsters within 150 m.
            bool bigNow = forced || (_bigDue && Time.time >= _bigAt
                && NearbyPlayers >= Mathf.Max(1, BloodMoonPlugin.BigMinPlayers.Value)
                && BigCount(center) < Mathf.Max(1, BloodMoonPlugin.MaxBig.Value));

            float waterLevel = ZoneSystem.instance.m_waterLevel;
            // Tries up to 30 random spots around the player: the first 10 at 22–40 m, the rest at
            // 40–90 m.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = attempt < 10 ? UnityEngine.Random.Range(22f, 40f) : UnityEngine.Random.Range(40f, 90f);
                Vector3 spot = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                if (!ZNetScene.instance.IsAreaReady(spot)) continue;
                if (!ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000)) continue;
                // Ground below water level or within 0.3 m above it is rejected.
                if (ground < waterLevel + 0.3f) continue;
                // So is ground more than 30 m above or below the player.
                if (Mathf.Abs(ground - center.y) > 30f) continue;
                spot.y = ground;
                // So is any spot within 3 m of a player base area.
                if (EffectArea.IsPointInsideArea(spot, EffectArea.Type.PlayerBase, 3f) != null) continue;

                Heightmap.Biome spotBiome = Heightmap.FindBiome(spot);

                // Without following, the pools are rebuilt from this spot's biome, height above
                // water and distance from world center. A spot that yields nothing sends the loop
                // on to another attempt.
                if (!follow) Build(_pools, false, spotBiome, ground - waterLevel, new Vector2(spot.x, spot.z).magnitude);

                // The big one, when it is due.
                Entry pick = null;
                bool fromNewest = false, viaBig = false;
                // A forced big entry always wins. It counts as newest only when it is a pool entry
                // at the newest tier.
                if (big != null) { pick = big; viaBig = true; fromNewest = big.Tier == _pools.Newest && _pools.Big.Contains(big); }
                else if (bigNow && _pools.Big.Count > 0)
                {
                    // Big monsters are picked unweighted, with an even newest share and no
                    // falloff.
                    pick = Pick(_pools.Big, _pools.Newest, false, out fromNewest, 0.5f, false);
                    viaBig = pick != null;
                }
                // Falls back to the regular pool when no big monster is due or none could be
                // picked.
                if (pick == null) pick = Pick(_pools.Regular, _pools.Newest, true, out fromNewest, BloodMoonPlugin.NewestShare.Value, true);
                // An empty pool moves on to the next attempt.
                if (pick == null) continue;

                int gmin = Mathf.Max(1, BloodMoonPlugin.GroupMin.Value);
                int gmax = Mathf.Max(gmin, BloodMoonPlugin.GroupMax.Value);
                // Random.Range with ints excludes the upper bound, hence the + 1.
                int count = UnityEngine.Random.Range(gmin, gmax + 1);
                Character first = pick.Prefab.GetComponent<Character>();
                // Big monsters, and any creature with 400 health or more, come alone.
                if (viaBig || (first != null && first.m_health >= 400f)) count = 1;

                GameObject elite = null;
                // A Greydwarf pack may bring one extra brute on a BruteChance roll, unless the
                // brute is excluded.
                if (!viaBig && pick.Name == "Greydwarf" && !_exclude.Contains("Greydwarf_Elite")
                    && UnityEngine.Random.value < Mathf.Clamp01(BloodMoonPlugin.BruteChance.Value))
                {
                    elite = ZNetScene.instance.GetPrefab("Greydwarf_Elite");
                    // The brute prefab is dropped if it lacks a MonsterAI.
                    if (elite != null && elite.GetComponent<MonsterAI>() == null) elite = null;
                }

                int spawned = 0;
                // A normal wave replaces the tracked wave. Forced spawns leave it as it is.
                if (!forced) { _wave.Clear(); _waveSize = 0; }
                // The one extra iteration past count places the brute.
                for (int i = 0; i < count + (elite != null ? 1 : 0); i++)
                {
                    GameObject pref = i < count ? pick.Prefab : elite;
                    // Each creature is scattered up to 3 m along each axis from the spot.
                    Vector3 p = spot + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                    // Placements over no ground or near water are skipped, so fewer creatures than
                    // count may land.
                    if (!ZoneSystem.instance.GetSolidHeight(p, out float h, 1000)) continue;
                    if (h < waterLevel + 0.3f) continue;
                    // The brute is placed with the picked entry's ground offset as well.
                    p.y = h + 0.5f + pick.GroundOffset;

                    GameObject go = UnityEngine.Object.Instantiate(pref, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    Character ch = go.GetComponent<Character>();
                    // Stars scale with intensity; a big monster only gets them when BigStars is on.
                    if (ch != null && (!viaBig || BloodMoonPlugin.BigStars.Value))
                    {
                        float roll = UnityEngine.Random.value;
                        // Both chances scale with Intensity and are clamped to 1. Two-star is
                        // tested first, and one-star covers the band above it. Example: 0.1 and
                        // 0.2 at intensity 1.5 give 0.15 and 0.3, so a roll below 0.15 gives level
                        // 3 and a roll below 0.45 gives level 2.
                        float two = Mathf.Clamp01(BloodMoonPlugin.TwoStarChance.Value * Intensity);
                        float one = Mathf.Clamp01(BloodMoonPlugin.OneStarChance.Value * Intensity);
                        if (roll < two) ch.SetLevel(3);
                        else if (roll < two + one) ch.SetLevel(2);
                        // Otherwise the creature stays at level 1.
                    }

                    MonsterAI ai = go.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        try
                        {
                            // Wakeup is invoked only when the reflected method was found, and any
                            // failure is ignored.
                            if (ai.IsSleeping() && WakeM != null) WakeM.Invoke(ai, null);
                        }
                        catch (Exception) { }
                        ai.SetDespawnInDay(true);
                        if (BloodMoonPlugin.HuntPlayers.Value) ai.SetHuntPlayer(true);
                        _mine.Add(ai);
                    }
                    if (ch != null)
                    {
                        MarkWave(ch);
                        if (!forced) _wave.Add(ch);
                    }
                    if (viaBig && ch != null) { _mineBig.Add(ch); BigHud.Mark(ch); }
                    spawned++;
                }

                if (spawned > 0 && !forced)
                {
                    // The wave size is the number that actually landed, which WaveCleared measures
                    // against.
                    _waveSize = _wave.Count;
                    _waveAt = Time.time;
                }
                if (spawned > 0)
                {
                    string where = follow ? (fromNewest ? " (newest biome, " + BiomeName[pick.Tier] + ")" : " (earlier biome, " + BiomeName[pick.Tier] + ")") : " in " + spotBiome;
                    if (viaBig)
                    {
                        BloodMoonPlugin.Log.LogInfo("Big monster: " + pick.Name + where + ".");
                        // A spawned big monster uses up the night's roll.
                        if (!forced) _bigDue = false;
                        try
                        {
                            string what = first != null ? first.m_name : pick.Name;
                            string msg = "A " + what + " has come for " + me.GetPlayerName() + "!";
                            // The message is broadcast only when both the message HUD and routed
                            // RPC exist. Any failure is swallowed.
                            if (MessageHud.instance != null && ZRoutedRpc.instance != null)
                                MessageHud.instance.MessageAll(MessageHud.MessageType.Center, msg);
                        }
                        catch (Exception) { }
                    }
                    else BloodMoonPlugin.Log.LogInfo("Wave: " + spawned + " x " + pick.Name + (elite != null ? " (one of them a brute)" : "") + where + ".");
                }
                // A normal call returns null after the first spot that gave a pick, even if no
                // creature could be placed there.
                if (!forced) return null;
                return spawned > 0 ? "Spawned " + pick.Name + " near you." : "Could not place it, try again.";
            }

            // Reached only when no attempt gave a pick. A forced call then gets a message; a
            // normal call gets null.
            return forced ? "No open ground 22-90 m from you to spawn it (not in water or inside a base). Try somewhere else." : null;
        }
    }
}

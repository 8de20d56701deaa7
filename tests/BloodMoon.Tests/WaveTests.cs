/*
 * Checks blood-moon waves in a simulated game: where monsters land, which creature pools
 * Spawner.Build makes from the beaten bosses and the settings, how Spawner.Pick splits picks
 * between the newest biome and older tiers, how strength scales with nearby players, and how big
 * monsters, boss bars and hunting behave. The tests drive the game with typed commands such as
 * wait, killall and setkey, then read the log or inspect the live characters. Night wraps a forced
 * blood moon and returns its log together with the wave monsters still alive at the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BloodMoon.Tests
{
    public class WaveTests
    {
        /// <summary>
        /// A character counts as a wave monster only while it is alive, has a ZNetView, and its ZDO
        /// has Spawner.WaveKey set to true.
        /// </summary>
        static List<Character> WaveMonsters()
        {
            return Character.GetAllCharacters().Where(c => !c.IsDead() && c.GetComponent<ZNetView>() is ZNetView nv && nv.GetZDO().GetBool(Spawner.WaveKey, false)).ToList();
        }

        static Character Place(string prefab, Vector3 at)
        {
            // The creature placed here is not tagged with WaveKey, so it stands for an ordinary
            // monster outside the wave.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, 0f, 0f)).GetComponent<Character>();
        }

        // A forced blood moon in a game with this config, after the lines typed before it: the log and the wave
        // monsters. Cleared, every wave is killed ten seconds after it comes, so that many come.
        static (string log, List<Character> wave) Night(string config, string before = "", float seconds = 150f, bool cleared = false)
        {
            using (var game = new Game(config))
            {
                // An empty before string still yields one empty command.
                foreach (string line in before.Split(';')) game.Do(line);
                game.Do("bloodmoon start");
                string log = "";
                // The loop advances ten seconds per step, so the default 150 seconds gives 15
                // steps, each optionally followed by killall.
                for (float t = 0f; t < seconds; t += 10f) log += game.Do("wait 10") + (cleared ? game.Do("killall") : "");
                // Wave monsters are read before the game is disposed.
                return (log, WaveMonsters());
            }
        }

        [Fact]
        public void WavesComeDownAroundYouOnDryGroundOutsideBases()
        {
            using (var game = new Game())
            {
                // A fixed seed makes the positions and group sizes repeat from run to run.
                Random.InitState(1);
                game.Do("bloodmoon start");
                string log = game.Do("wait 150");
                // With no boss beaten, the newest biome is Meadows, so only Greylings or Necks
                // come, in groups of one to three.
                Assert.Matches(@"Wave: [123] x (Greyling|Neck) \(newest biome, Meadows\)\.", log);
                Assert.DoesNotMatch(@"Wave: \d x (?!Greyling|Neck)", log);
                List<Character> wave = WaveMonsters();
                Assert.True(wave.Count >= 4);
                foreach (Character c in wave)
                {
                    Vector3 p = c.transform.position;
                    // Every wave monster lands 18 to 94 units from the origin horizontally, at
                    // height 33, and outside any player base.
                    Assert.InRange(new Vector2(p.x, p.z).magnitude, 18f, 94f);
                    Assert.Equal(33f, p.y);
                    Assert.Null(EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase));
                    Assert.Contains(", target Ragnar, hunting", game.Do("look"));
                }
                game.Do("killall");
                // Killing the whole wave brings the next one within four seconds.
                Assert.Contains("Wave: ", game.Do("wait 4"));
                game.Do("roof on");
                // With a roof overhead, no wave comes for 200 seconds.
                Assert.DoesNotContain("Wave: ", game.Do("wait 200"));
                game.Do("roof off");
                game.Do("setkey defeated_eikthyr");
                // Beating Eikthyr moves the newest biome on to the Black Forest.
                Assert.Contains("(newest biome, Black Forest)", game.Do("wait 600"));
            }
        }

        [Fact]
        public void WhatAWaveBrings()
        {
            // With the Greydwarfs and Skeleton excluded, Troll is all that Black Forest offers,
            // and it comes one at a time even though GroupSizeMin is 3.
            var alone = Night("[Progression]; BigMonsters = ; NewestBiomeShare = 1; [Danger]; GroupSizeMin = 3; ExcludeCreatures = Greydwarf,Greydwarf_Elite, Skeleton", "setkey defeated_eikthyr", 300f);
            Assert.Contains("Wave: 1 x Troll (", alone.log);
            Assert.DoesNotMatch(@"Wave: [23] x Troll", alone.log);

            // With the group size fixed at 2 and BruteChance at 1, the expected line counts three
            // Greydwarfs, one of them a brute.
            var brutes = Night("[Danger]; BruteChance = 1; ExcludeCreatures = Skeleton; GroupSizeMin = 2; GroupSizeMax = 2; TougherMonsterBias = 0; [Progression]; NewestBiomeShare = 1", "setkey defeated_eikthyr", 600f, true);
            Assert.Contains("Wave: 3 x Greydwarf (one of them a brute) (newest biome, Black Forest).", brutes.log);
            var none = Night("[Danger]; BruteChance = 0; ExcludeCreatures = Skeleton; [Progression]; NewestBiomeShare = 1", "setkey defeated_eikthyr", 600f, true);
            Assert.Contains("x Greydwarf (newest", none.log);
            Assert.DoesNotContain("brute", none.log);
            // With BruteChance at 0, neither a brute nor Greydwarf_Elite appears, even though
            // Greydwarf_Elite is not excluded.
            Assert.DoesNotContain("Greydwarf_Elite", none.log);

            var stars = Night("[Danger]; TwoStarChance = 1; Intensity = 3");
            // TwoStarChance 1 with Intensity 3 gives level 3 to every wave monster, while both
            // star chances at 0 give level 1.
            Assert.All(stars.wave, c => Assert.Equal(3, c.GetLevel()));
            var plain = Night("[Danger]; TwoStarChance = 0; OneStarChance = 0");
            Assert.All(plain.wave, c => Assert.Equal(1, c.GetLevel()));

            // MaxNearbyMonsters 1 allows just one wave in 150 seconds, and SpawnMonsters false
            // allows none.
            Assert.Single(WaveLines(Night("[Danger]; MaxNearbyMonsters = 1").log));
            Assert.Empty(WaveLines(Night("[Danger]; SpawnMonsters = false").log));

            // Without FollowBosses, waves are drawn from the biome's own creatures and logged with
            // "in <biome>" instead of "(newest biome, ...)", so Meadows creatures never turn up in
            // the Black Forest or the Swamp.
            var native = Night("[Progression]; FollowBosses = false", "", 1800f, true);
            Assert.Matches(@"x (Skeleton|Greydwarf\w*)[^\n]* in BlackForest\.", native.log);
            Assert.Matches(@"x Draugr in Swamp\.", native.log);
            Assert.DoesNotMatch(@"x (Greyling|Neck) in (BlackForest|Swamp)", native.log);
        }

        /// <summary>
        /// Splits the log on newlines and keeps only the wave announcements.
        /// </summary>
        static IEnumerable<string> WaveLines(string log) { return log.Split('\n').Where(l => l.Contains("Wave: ")); }

        [Fact]
        public void ThePoolsFollowTheBeatenBosses()
        {
            // Necks are excluded, Nowhere is not a biome, and Greyling is given without any biome.
            using (var game = new Game("[Danger]; ExcludeCreatures = Neck; [Progression]; BigMonsters = Nowhere:Troll, Swamp:Abomination, Greyling"))
            {
                var pools = new Spawner.Pools();
                string Names(List<Spawner.Entry> l) { return string.Join(",", l.Select(e => e.Name + ":" + e.Tier)); }

                // With no boss beaten, the expected pools are no regular creatures and Greyling
                // alone as a big monster at tier 0, plus a warning that Troll falls back to its
                // own biome.
                Spawner.Build(pools, true, Heightmap.Biome.None, 0f, 0f);
                Assert.Equal("", Names(pools.Regular));
                Assert.Equal("Greyling:0", Names(pools.Big));
                Assert.Contains("BigMonsters: unknown biome in 'Nowhere:Troll', using the creature's own biome.", game.Output);

                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                Spawner.Build(pools, true, Heightmap.Biome.None, 0f, 0f);
                // Tiers follow the order of the bosses: Black Forest creatures are tier 1 and
                // Swamp creatures tier 2. The misplaced Troll takes tier 1 from its own biome, and
                // Newest is the highest unlocked tier.
                Assert.Equal("Greydwarf:1,Greydwarf_Elite:1,Skeleton:1,Draugr:2", Names(pools.Regular));
                Assert.Equal("Greyling:0,Troll:1,Abomination:2", Names(pools.Big));
                Assert.Equal(2, pools.Newest);

                // Built for the Swamp alone, the pools hold only Swamp creatures, and the Ocean
                // gives no regular creatures at all.
                Spawner.Build(pools, false, Heightmap.Biome.Swamp, 2f, 50f);
                Assert.Equal("Draugr:2", Names(pools.Regular));
                Assert.Equal("Abomination:2", Names(pools.Big));
                Spawner.Build(pools, false, Heightmap.Biome.Ocean, 2f, 50f);
                Assert.Empty(pools.Regular);

                // a weather-bound creature comes only where its biome has nothing else
                ZNetScene.instance.GetPrefab("Draugr").GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
                Spawner.Build(pools, true, Heightmap.Biome.None, 0f, 0f);
                Assert.Contains("Wraith:2", Names(pools.Regular));
                Spawner.Build(pools, false, Heightmap.Biome.Swamp, 2f, 50f);
                Assert.Empty(pools.Regular);
            }
        }

        [Fact]
        public void PickSharesTheWavesBetweenTheBiomes()
        {
            // There are four entries with tiers 0, 1, 2 and 2. The last one has weight 0, so it
            // should never be chosen.
            var list = new[] { 0, 1, 2, 2 }.Select((t, i) => new Spawner.Entry { Name = "e" + i, Tier = t, Weight = i == 3 ? 0f : 1f }).ToList();
            Random.InitState(3);
            // With a newest-biome share of 0, 3000 picks never reach tier 2, and tier 1 takes
            // roughly two thirds of them.
            var tiers = Enumerable.Range(0, 3000).Select(_ => Spawner.Pick(list, 2, true, out bool _, 0f, true)).GroupBy(e => e.Tier).ToDictionary(g => g.Key, g => g.Count());
            Assert.False(tiers.ContainsKey(2));
            Assert.InRange(tiers[1], 1800, 2200);
            // With a share of 1, every pick is e2 and is flagged as coming from the newest biome.
            Assert.True(Enumerable.Range(0, 100).All(_ => Spawner.Pick(list, 2, true, out bool newest, 1f, true).Name == "e2" && newest));
            // When only newest-tier entries remain, even a share of 0 returns e2 and sets the
            // flag.
            Assert.Equal("e2", Spawner.Pick(list.Skip(2).ToList(), 2, true, out bool lone, 0f, true).Name);
            Assert.True(lone);
            // A list whose only entry has weight 0 gives null.
            Assert.Null(Spawner.Pick(list.Skip(3).ToList(), 2, true, out bool _, 1f, true));
        }

        [Fact]
        public void StrengthRisesWithThePlayersNearYou()
        {
            using (var game = new Game())
            {
                // Alone, the player scale is 0.5. A second player nearby raises it to 2/3, and
                // moving that player 200 units away brings it back to 0.5. With ScaleWithPlayers
                // off, the scale stays at 1.
                Assert.Equal(0.5f, Spawner.PlayerScale);
                game.Do("join");
                game.Do("wait 1.1");
                Assert.Equal(2f / 3f, Spawner.PlayerScale, 4);
                Player.GetAllPlayers().Last().transform.position = new Vector3(200f, 32f, 0f);
                game.Do("wait 1.1");
                Assert.Equal(0.5f, Spawner.PlayerScale);
            }
            using (new Game("[Players]; ScaleWithPlayers = false")) Assert.Equal(1f, Spawner.PlayerScale);
        }

        [Fact]
        public void ThereIsNoNextWaveEarlyWhenThatIsOff()
        {
            using (var game = new Game("[Danger]; NextWaveWhenLeft = -1"))
            {
                game.Do("bloodmoon start");
                Assert.Contains("Wave: ", game.Do("wait 35"));
                game.Do("killall");
                // With NextWaveWhenLeft at -1, killing the wave does not bring the next one within
                // four seconds, unlike the default run above.
                Assert.DoesNotContain("Wave: ", game.Do("wait 4"));
            }
        }

        [Fact]
        public void ABigMonsterComesForTwoPlayersWithABossBar()
        {
            using (var game = new Game("[Progression]; BigMonsterChance = 1"))
            {
                game.Do("setkey defeated_eikthyr");
                game.Do("bloodmoon start");
                // With a single player, the big monster is only announced and never spawned. A
                // second joining player brings the Troll within 35 seconds.
                Assert.Contains("A big monster will come for you this blood moon, in about", game.Do("wait 300"));
                Assert.DoesNotContain("Big monster: ", game.Output);
                game.Do("killall");
                game.Do("join");
                string came = game.Do("wait 35");
                Assert.Contains("[Info   :Blood Moon] Big monster: Troll (", came);
                Assert.Contains("(Center message) A Troll has come for Ragnar!", came);
                Character troll = Character.GetAllCharacters().Single(c => c.name.StartsWith("Troll"));
                Assert.Contains("Boss bars: Troll.", game.Do("look"));
                // The Troll shows a boss bar but keeps m_boss false and level 1, and no second big
                // monster comes later in the night.
                Assert.False(troll.m_boss);
                Assert.Equal(1, troll.GetLevel());
                Assert.DoesNotContain("Big monster: ", game.Do("wait 300"));
            }
        }

        [Fact]
        public void NoBigMonsterWhileOneIsNear()
        {
            using (var game = new Game("[Progression]; BigMonsterChance = 1; [Players]; BigMonsterMinPlayers = 1"))
            {
                game.Do("setkey defeated_eikthyr");
                Place("Troll", new Vector3(100f, 32f, 0f));
                game.Do("bloodmoon start");
                // With BigMonsterMinPlayers at 1, a Troll already standing 100 units away holds
                // the big monster back until it is killed.
                Assert.DoesNotContain("Big monster: ", game.Do("wait 300"));
                game.Do("killall");
                Assert.Contains("Big monster: ", game.Do("wait 35"));
            }
        }

        [Fact]
        public void TheHealthBarIsOnlyLentForTheHud()
        {
            using (var game = new Game())
            {
                game.Do("setkey defeated_eikthyr");
                game.Do("bloodmoon big");
                Character eikthyr = Place("Eikthyr", new Vector3(5f, 32f, 5f));
                game.Do("wait 2");
                // The big Troll and a real Eikthyr give two boss bars. Eikthyr keeps m_boss while
                // no wave monster has it, so the bar is shown without marking the creature as a
                // boss.
                Assert.Equal(2, EnemyHud.instance.m_bossBars.Count);
                Assert.True(eikthyr.m_boss);
                Assert.All(WaveMonsters(), c => Assert.False(c.m_boss));
            }
            using (var game = new Game("[Progression]; BigMonsterHealthBar = false"))
            {
                game.Do("bloodmoon big Troll");
                // With BigMonsterHealthBar off, a big monster shows no boss bar.
                Assert.Contains("Boss bars: none.", game.Do("wait 2") + game.Do("look"));
            }
        }

        [Fact]
        public void WaveMonstersHuntTheClosestPlayerUnlessSheltered()
        {
            using (var game = new Game())
            {
                game.Do("bloodmoon start");
                game.Do("wait 35");
                Character wave = WaveMonsters().First();
                // A stray Greyling and a deer are placed right next to a wave monster. The stray
                // goes for the deer, but the wave monster keeps targeting the local player.
                Character stray = Place("Greyling", wave.transform.position + new Vector3(1f, 0f, 0f));
                Character deer = Character.GetAllCharacters().First(c => c.m_name == "Deer");
                deer.transform.position = wave.transform.position + new Vector3(0f, 0f, 1f);
                game.Do("wait 1");
                Assert.Equal(deer, stray.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.Equal(Player.m_localPlayer, wave.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.True(wave.GetComponent<MonsterAI>().HuntPlayer());

                game.Do("roof on");
                game.Do("wait 1.1");
                // A roof over the player stops the hunt, and taking it off starts it again.
                Assert.False(wave.GetComponent<MonsterAI>().HuntPlayer());
                game.Do("roof off");
                game.Do("wait 1.1");
                Assert.True(wave.GetComponent<MonsterAI>().HuntPlayer());
            }
            var tame = Night("[Danger]; MonstersHuntYou = false", "", 35f);
            // With MonstersHuntYou off, no wave monster hunts.
            Assert.All(tame.wave, c => Assert.False(c.GetComponent<MonsterAI>().HuntPlayer()));
        }

        [Fact]
        public void TheBigCommandSpawnsABigMonsterNow()
        {
            using (var game = new Game())
            {
                // The bare command needs a beaten Eikthyr, and an unknown name is refused, but
                // naming a creature spawns it without either.
                Assert.Equal("No big monster unlocked yet (beat Eikthyr first), or name one: bloodmoon big Troll\n", game.Do("bloodmoon big"));
                Assert.Equal("No creature called 'Nonsense'. Use the name from BigMonsters, e.g. Troll.\n", game.Do("bloodmoon big Nonsense"));
                Assert.EndsWith("(Center message) A Abomination has come for Ragnar!\nSpawned Abomination near you.\n", game.Do("bloodmoon big Abomination"));
                game.Do("setkey defeated_eikthyr");
                Assert.Contains("Spawned Troll near you.", game.Do("bloodmoon big"));
                // Both spawned big monsters carry the wave tag.
                Assert.Equal(2, WaveMonsters().Count);
                game.Do("dungeon on");
                // Inside a dungeon, the command refuses to spawn.
                Assert.Equal("You need to be alive and outside.\n", game.Do("bloodmoon big"));
            }
        }
    }
}

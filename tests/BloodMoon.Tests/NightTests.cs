/*
 * Drives a Game through days and single frames to check the blood moon as the player meets it: the
 * messages and log lines, the countdown beside the minimap, the red light, the sleep block, the
 * bloodmoon command and which days are blood days. Game.At jumps the world clock to a day and a
 * fraction of it and runs one frame, while "wait" lines let time pass. Moon's static Active,
 * Tonight and IsBloodDay are read directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BloodMoon.Tests
{
    public class NightTests
    {
        /// <summary>
        /// With Chance 1, every scheduled night (every 7 days by default) is a blood night, so no
        /// result depends on the world's draw.
        /// </summary>
        const string Always = "[Schedule]; Chance = 1";

        [Fact]
        public void TheBloodDayIsAnnouncedRisesAndFades()
        {
            using (var game = new Game(Always))
            {
                // The game starts on day 6, so this wait lands in the morning of day 7, when the
                // coming moon is announced.
                string day7 = game.Do("wait 1800");
                Assert.Contains("(Center message) A blood moon will rise tonight.", day7);
                Assert.Contains("[Info   :Blood Moon] Day 7 (15% of the day): blood moon tonight", day7);
                // The rise comes at 85% of day 7 and logs the newest biome's spawns, Meadows on a
                // fresh world; the fade comes at 16% of day 8.
                string rise = game.Do("wait 1000");
                Assert.Contains("(Center message) The blood moon rises. There will be no sleep tonight.", rise);
                Assert.Contains("[Info   :Blood Moon] Newest biome Meadows (100% of waves): Greyling, Neck", rise);
                Assert.Contains("[Info   :Blood Moon] Day 7 (85% of the day): blood moon is up", rise);
                string dawn = game.Do("wait 600");
                Assert.Contains("(Center message) The blood moon fades.", dawn);
                Assert.Contains("[Info   :Blood Moon] Day 8 (16% of the day): no blood moon", dawn);
            }
        }

        [Fact]
        public void TheCountdownSitsBesideTheMinimap()
        {
            using (var game = new Game(Always))
            {
                game.Do("wait 1");
                // The countdown is white a day ahead, and red on the day and while the moon is up.
                Assert.Contains("Beside the minimap: \"Blood moon in 1 day\" in white, beside the moon icon.", game.Do("look"));
                game.Do("wait 1800");
                Assert.Contains("Beside the minimap: \"Blood moon tonight\" in red, beside the moon icon.", game.Do("look"));
                game.Do("wait 1000");
                Assert.Contains("Beside the minimap: \"Blood moon\" in red, beside the moon icon.", game.Do("look"));
                // The last drawn text and texture are the countdown and its icon; the icon must
                // end left of the text, and the text must end by x = 1700.
                GUI.Drawing text = GUI.Drawn.Last(d => d.Text != null), icon = GUI.Drawn.Last(d => d.Texture != null);
                Assert.True(icon.Rect.x + icon.Rect.width <= text.Rect.x && text.Rect.x + text.Rect.width <= 1700f);
            }
        }

        /// <summary>
        /// Returns the ambient light after a jump to the given fraction of day 7 and 7 seconds
        /// there; with after set to "dawn", it then jumps to 0.2 of day 8 and waits 7 more.
        /// </summary>
        static Color Ambient(string config, double fraction, string before = null, string after = "")
        {
            using (var game = new Game(config))
            {
                if (before != null) game.Do(before);
                game.At(7, fraction);
                game.Do("wait 7");
                if (after == "dawn") { game.At(8, 0.2); game.Do("wait 7"); }
                return RenderSettings.ambientLight;
            }
        }

        [Fact]
        public void TheSkyTurnsRedWhileTheMoonIsUp()
        {
            Color red = Ambient(Always, 0.9), plain = Ambient(Always + "; [Look]; RedSky = false", 0.9);
            Assert.True(red.r > 0.25f && red.g < 0.1f && red.b < 0.1f, red.ToString());
            Assert.True(plain.b > plain.r, plain.ToString());
            // Inside a dungeon the blood night keeps its plain colours.
            Assert.Equal(plain, Ambient(Always, 0.9, "dungeon on"));
            // Strength 0.3 leaves more green than the default, so the tint is weaker.
            Assert.True(Ambient(Always + "; [Look]; RedSkyStrength = 0.3", 0.9).g > red.g);
            using (var game = new Game(Always))
            {
                game.Do("wait 7");
                game.At(7, 0.9);
                game.Do("wait 3");
                // After 3 seconds instead of 7, the green lies between plain and red, so the tint
                // fades in over time.
                float halfway = RenderSettings.ambientLight.g;
                Assert.True(halfway < plain.g && halfway > red.g);
            }
            // By 0.2 of day 8 the tint is gone, and the light matches a game with RedSky off.
            Assert.Equal(Ambient(Always + "; [Look]; RedSky = false", 0.9, null, "dawn"), Ambient(Always, 0.9, null, "dawn"));
        }

        [Fact]
        public void NoSleepWhileTheMoonIsUp()
        {
            using (var game = new Game(Always))
            {
                game.At(7, 0.9);
                game.Do("wait 2");
                Assert.Equal("You can't sleep now.\n", game.Do("sleep"));
                // Day 8 is not a blood day, so its night allows sleep.
                game.At(8, 0.9);
                Assert.Equal("You sleep until morning.\n", game.Do("sleep"));
            }
            using (var game = new Game(Always + "; [Danger]; BlockSleep = false"))
            {
                game.At(7, 0.9);
                Assert.Equal("You sleep until morning.\n", game.Do("sleep"));
            }
        }

        [Fact]
        public void TheCommandForcesTheMoonAndTellsTheSchedule()
        {
            using (var game = new Game())
            {
                string status = game.Do("bloodmoon status");
                // At the start it is day 6, the next moon is day 7, and one player nearby gives
                // strength 50%.
                Assert.StartsWith("Day 6. Blood moon next on the night of day 7 (every 7 days).\nPlayers near you: 1 -> blood moon strength 50%", status);
                Assert.Contains("Bosses beaten: none.", status);
                Assert.Equal(status, game.Do("bloodmoon"));

                // Forced in daytime, the moon also pins this game's clock to midnight through
                // debug time, which the stop undoes.
                Assert.Equal("Blood moon forced on (your game only), and it is midnight for you until you stop it. 'bloodmoon stop' ends it.\n", game.Do("bloodmoon start"));
                Assert.True(EnvMan.instance.IsNight());
                Assert.StartsWith("Day 6. Blood moon is up now (every 7 days).", game.Do("bloodmoon status"));
                string up = game.Do("wait 7") + game.Do("look") + game.Do("sleep");
                Assert.Contains("(Center message) The blood moon rises. There will be no sleep tonight.", up);
                Assert.Contains("\"Blood moon\" in red", up);
                Assert.Contains("You can't sleep now.", up);
                Assert.True(RenderSettings.ambientLight.r > 0.25f && RenderSettings.ambientLight.g < 0.1f);

                Assert.Equal("Forced blood moon ended; the clock is back to the real time.\n", game.Do("bloodmoon stop"));
                Assert.False(EnvMan.instance.IsNight());
                Assert.Contains("(Center message) The blood moon fades.", game.Do("wait 2"));

                game.At(6, 0.9);
                // It is already night at 0.9 of day 6, so forcing the moon leaves the clock alone
                // and the midnight clause is dropped.
                Assert.Equal("Blood moon forced on (your game only). 'bloodmoon stop' ends it.\n", game.Do("bloodmoon start"));
                Assert.False(EnvMan.instance.m_debugTimeOfDay);
            }
        }

        [Fact]
        public void BloodDaysFollowTheIntervalAndTheWorld()
        {
            using (var game = new Game("[Schedule]; IntervalDays = 0; Chance = 1"))
            {
                // With IntervalDays 0 and Chance 1, every day from day 1 on is a blood day, but
                // day 0 is not.
                Assert.False(Moon.IsBloodDay(0));
                Assert.True(Moon.IsBloodDay(1) && Moon.IsBloodDay(3));
            }
            // Builds a game for a world id, reads days 1 to 200 with IntervalDays 1 and the
            // default chance, then disposes it. The same id gives the same days, another id gives
            // others, and 70 to 130 of the 200 must be blood days.
            bool[] Days(long world) { using (new Game("[Schedule]; IntervalDays = 1", world)) return Enumerable.Range(1, 200).Select(Moon.IsBloodDay).ToArray(); }
            bool[] first = Days(1);
            Assert.Equal(first, Days(1));
            Assert.NotEqual(first, Days(2));
            Assert.InRange(first.Count(b => b), 70, 130);
        }

        [Fact]
        public void TheMoonHoldsOverTheEdgesOfTheNightItRoseOn()
        {
            using (var game = new Game(Always))
            {
                // the rise is seen from 0.85 and kept down to 0.84, up to 0.16 next morning, and only for the night that rose
                foreach (var (day, fraction, up) in new[] { (7, 0.845, false), (7, 0.85, true), (7, 0.845, true), (8, 0.155, true), (8, 0.165, false), (14, 0.845, false) })
                {
                    // Each row jumps the clock and runs one frame in the same game, so the moon's
                    // state carries over from the row before.
                    game.At(day, fraction);
                    Assert.Equal(up, Moon.Active);
                }
            }
            // With Chance 0, day 7's night has neither a risen moon nor one planned.
            using (var game = new Game("[Schedule]; Chance = 0"))
            {
                game.At(7, 0.9);
                Assert.False(Moon.Active);
                Assert.False(Moon.Tonight);
            }
        }

        /// <summary>
        /// Status names day 7 while its moon is still coming (0.3 and 0.845) and says "up now" once
        /// it has risen. It moves on to day 14 after the moon is gone or when day 7 drew none, and
        /// day 0 already looks ahead to day 7.
        /// </summary>
        [Theory]
        [InlineData(7, 0.3, Always, "Day 7. Blood moon next on the night of day 7 ")]
        [InlineData(7, 0.845, Always, "Day 7. Blood moon next on the night of day 7 ")]
        [InlineData(7, 0.9, Always, "Day 7. Blood moon is up now ")]
        [InlineData(7, 0.9, "[Schedule]; Chance = 0", "Day 7. Blood moon next on the night of day 14 ")]
        [InlineData(8, 0.3, Always, "Day 8. Blood moon next on the night of day 14 ")]
        [InlineData(0, 0.3, Always, "Day 0. Blood moon next on the night of day 7 ")]
        public void StatusNamesTheNextBloodNight(int day, double fraction, string config, string expected)
        {
            using (var game = new Game(config))
            {
                game.At(day, fraction);
                Assert.StartsWith(expected, game.Do("bloodmoon status"));
            }
        }
    }
}

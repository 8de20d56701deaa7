/*
 * Checks the plug-in's blood moon music from outside. WAV files are written by hand where the
 * plug-in looks for them, then a Game is started and typed lines ("wait", "look", "bloodmoon
 * start") are matched against what they print. The tests follow one track across two moons, check
 * which file in a folder gets loaded, and check when the game's own music is stopped.
 */
using System.IO;
using System.Text;
using Xunit;

namespace BloodMoon.Tests
{
    public class MusicTests
    {
        /// <summary>
        /// The plug-in looks for music next to its DLL, so files go in this folder and are deleted
        /// in finally to keep later games from loading them.
        /// </summary>
        static readonly string PluginDir = Path.GetDirectoryName(typeof(BloodMoonPlugin).Assembly.Location);

        // A silent WAV of this many seconds: 8000 samples a second, mono, 8 bits.
        static void Wav(string path, int seconds)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                int size = 8000 * seconds;
                // The RIFF size counts all bytes after its own 8-byte header: 4 for "WAVE", 24 for
                // the fmt chunk and 8 for the data header, then the samples, hence 36 + size; one
                // second of 8000 one-byte samples is 8000 bytes.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + size); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt chunk: 16 bytes long, format 1 (PCM), 1 channel, 8000 samples and 8000 bytes
                // a second, 1-byte blocks, 8 bits a sample.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(size); w.Write(new byte[size]);
            }
        }

        [Fact]
        public void TheTrackPlaysOncePerMoonInsteadOfTheGamesMusic()
        {
            string file = Path.Combine(PluginDir, "bloodmoon.wav");
            Wav(file, 20);
            try
            {
                using (var game = new Game("[Music]; MusicVolume = 0.8"))
                {
                    // This is static, so finally puts it back to 1. The expected volume climbs
                    // from 0.20 after one second to 0.40 after three, and 0.40 is MusicVolume 0.8
                    // × 0.5.
                    MusicMan.m_masterMusicVolume = 0.5f;
                    Assert.Contains("[Info   :Blood Moon] Music loaded: bloodmoon.wav (20 s).", game.Output);
                    Assert.Contains("the game's music \"morning\".", game.Do("look"));
                    game.Do("bloodmoon start");
                    Assert.Contains("[Info   :Blood Moon] Blood moon track playing.", game.Do("wait 1"));
                    Assert.Contains("Music: \"bloodmoon\" playing at volume 0.20; the game's music stopped.", game.Do("look"));
                    game.Do("wait 2");
                    Assert.Contains("Music: \"bloodmoon\" playing at volume 0.40; the game's music stopped.", game.Do("look"));
                    // Thirty more seconds outlast the 20-second track, and it does not start again
                    // while the same moon is up.
                    Assert.DoesNotContain("track playing", game.Do("wait 30"));
                    Assert.Contains("Music: the game's music stopped.", game.Do("look"));
                    game.Do("bloodmoon stop");
                    game.Do("wait 1");
                    Assert.Contains("Music: the game's music \"morning\".", game.Do("look"));
                    // A new moon after a stop plays the track again, so it plays once per moon,
                    // not once per game.
                    game.Do("bloodmoon start");
                    Assert.Contains("Blood moon track playing.", game.Do("wait 1"));
                }
            }
            finally
            {
                MusicMan.m_masterMusicVolume = 1f;
                File.Delete(file);
            }
        }

        /// <summary>
        /// Each entry is name:seconds. Names ending in .wav get a real WAV of that length, and any
        /// other name gets plain text. The file named bloodmoon wins whatever its letter case, and
        /// with no audio file the moon is silent.
        /// </summary>
        [Theory]
        [InlineData("a.wav:2 BloodMoon.wav:5 notes.txt:1", "Music loaded: BloodMoon.wav (5 s).")]
        [InlineData("a.wav:3 b.wav:3", "Music loaded: ")]
        [InlineData("notes.txt:1", "No music file (.ogg, .wav, .mp3) next to BloodMoon.dll; blood moons will be silent.")]
        [InlineData("bloodmoon.mp3:0", "Could not load music file bloodmoon.mp3: ")]
        public void TheFileNamedBloodmoonWins(string files, string expected)
        {
            using (var game = new Game())
            {
                string dir = Directory.CreateDirectory(Path.Combine(game.Dir, "music")).FullName;
                foreach (string f in files.Split(' '))
                {
                    string[] nameAndSeconds = f.Split(':');
                    if (nameAndSeconds[0].EndsWith(".wav")) Wav(Path.Combine(dir, nameAndSeconds[0]), int.Parse(nameAndSeconds[1]));
                    else File.WriteAllText(Path.Combine(dir, nameAndSeconds[0]), "not audio");
                }
                // Load runs by hand on the test's own folder, and its log line is checked right
                // after the coroutine starts.
                game.World.Plugin.StartCoroutine(Music.Load(dir));
                Assert.Contains(expected, game.Output);
            }
        }

        [Theory]
        [InlineData("", "", true)]
        [InlineData("", "bloodmoon start", false)]
        [InlineData("[Music]; Music = false", "bloodmoon start", true)]
        [InlineData("[Music]; MusicInDungeons = false", "bloodmoon start; dungeon on", true)]
        [InlineData("", "bloodmoon start; dungeon on", false)]
        public void TheGamesMusicIsSkippedOnlyWhileTheTrackIsWanted(string config, string lines, bool gameMusic)
        {
            string file = Path.Combine(PluginDir, "track.wav");
            Wav(file, 2);
            try
            {
                using (var game = new Game(config))
                {
                    foreach (string line in lines.Split(';')) game.Do(line);
                    game.Do("wait 1");
                    // A null track after a second of waiting counts as the game's music being
                    // skipped. That should happen only while a moon is up and the track is
                    // allowed, which Music = false or MusicInDungeons = false in a dungeon
                    // prevents.
                    Assert.Equal(gameMusic, MusicMan.instance.CurrentMusic() != null);
                }
            }
            finally { File.Delete(file); }
        }
    }
}

using System;
using System.IO;
using BloodMoon;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BloodMoon.Tests
{
    // The example's world started in a folder of its own, with the config a user wrote there, and its
    // output captured: one game of the test's.
    public sealed class Game : IDisposable
    {
        public readonly World World;
        readonly StringWriter m_out = new StringWriter();
        readonly TextWriter m_oldOut = Console.Out;
        readonly string m_oldDir = Environment.CurrentDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bloodmoon-test-" + Guid.NewGuid().ToString("N"));

        public Game(string config = "", long worldUid = 1)
        {
            // One process loads the plug-in once; each test's game loads it again, so the last one's patches go first.
            new Harmony(BloodMoonPlugin.GUID).UnpatchAll(BloodMoonPlugin.GUID);
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, config.Replace("; ", "\n"));
            Environment.CurrentDirectory = Dir;
            Console.SetOut(m_out);
            UnityEngine.Random.InitState(1);
            World = new World(worldUid);
        }

        public string ConfigPath { get { return Path.Combine(Dir, "BepInEx", "config", BloodMoonPlugin.GUID + ".cfg"); } }
        public string Output { get { return m_out.ToString(); } }

        // What typing the line prints.
        public string Do(string line)
        {
            int start = m_out.GetStringBuilder().Length;
            World.Do(line);
            return m_out.ToString().Substring(start);
        }

        // Moves the world clock to a day and its fraction, and runs a frame there.
        public void At(int day, double fraction)
        {
            ZNet.instance.SetNetTime((day + fraction) * World.DayLength);
            World.Wait(World.FrameSeconds);
        }

        public void Dispose()
        {
            if (Moon.Forced) World.Do("bloodmoon stop");
            Moon.ClearLatch();
            Console.SetOut(m_oldOut);
            Environment.CurrentDirectory = m_oldDir;
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}

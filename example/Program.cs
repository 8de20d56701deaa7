// The start: the game with the mod installed, as a console. It does the host's part and no more:
// what BepInEx does (load the plug-in) and what the game does (a small world, its frames, and what
// a player does in it). Type the mod's console command or a player's action, one a line.
using System;
using System.Globalization;
using System.Linq;
using BloodMoon;
using UnityEngine;

/// <summary>
/// Holds one game session: the constructor builds it and runs one frame, Do changes it by one typed
/// line, and Look describes it. The plug-in is added first, and AddComponent wakes a component on
/// an active object at once, so the plug-in's Awake runs before any of the game's objects exist.
/// </summary>
public class World
{
    /// <summary>
    /// Every frame is this long, so 'wait 1' runs 10 frames.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    public const long DayLength = 1800;

    public readonly BloodMoonPlugin Plugin;
    public readonly Player Me;
    public readonly Terminal Terminal;
    readonly ZNet m_net;
    readonly ZoneSystem m_zones;
    readonly ZNetScene m_scene;
    readonly SpawnSystemList m_meadows = new SpawnSystemList(), m_forest = new SpawnSystemList(), m_swamp = new SpawnSystemList();

    public World(long worldUid = 1)
    {
        // Clears every live object first, so a new World in the same process starts empty; time
        // keeps counting.
        Engine.Reset();
        // 1. as BepInEx: the plug-in on a game object of its own.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<BloodMoonPlugin>();

        // 2. as the game: the clock, the ground, the creatures and the player.
        m_net = Add<ZNet>("ZNet");
        m_net.m_worldUID = worldUid;
        // 6 × 1800 + 540 = 11340 s, which Look shows as day 6 at 30%.
        m_net.SetNetTime(6 * DayLength + 0.3 * DayLength); // the morning of day 6
        EnvMan env = Add<EnvMan>("EnvMan");
        env.m_dayLengthSec = DayLength;
        env.m_dirLight = env.gameObject.AddComponent<Light>();
        m_zones = Add<ZoneSystem>("ZoneSystem");
        // Flat ground at 32 m with a lake to the west; Meadows, with Black Forest east of x = 25 and Swamp south-east.
        m_zones.m_groundHeight = p => p.x < -20f && Math.Abs(p.z) < 30f ? 28f : 32f;
        // So (30, 32, -5) is Swamp, and (30, 32, 0) is Black Forest, since z = 0 takes the forest
        // branch.
        Heightmap.m_biomeAt = p => p.x < 25f ? Heightmap.Biome.Meadows : p.z >= 0f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        m_scene = Add<ZNetScene>("ZNetScene");
        SpawnSystem spawns = Add<SpawnSystem>("SpawnSystem");
        spawns.m_spawnLists.AddRange(new[] { m_meadows, m_forest, m_swamp });
        Add<MessageHud>("MessageHud");
        Add<MusicMan>("MusicMan");
        Add<EnemyHud>("EnemyHud");
        Terminal = Add<Terminal>("Console");
        ZRoutedRpc.instance = new ZRoutedRpc();
        Minimap map = Add<Minimap>("Minimap");
        var image = new GameObject("small map");
        image.AddComponent<RectTransform>().position = new Vector3(1700f, 820f, 0f);
        image.GetComponent<RectTransform>().sizeDelta = new Vector2(200f, 200f);
        // With the position as its bottom-left corner, the small map spans x 1700 to 1900 and y
        // 820 to 1020.
        map.m_mapImageSmall = image.AddComponent<UnityEngine.UI.RawImage>();
        Add<EffectArea>("workbench", new Vector3(-10f, 32f, 30f)).m_type = EffectArea.Type.PlayerBase;

        Creature("Greyling", Character.Faction.ForestMonsters, 20f, Heightmap.Biome.Meadows);
        Creature("Neck", Character.Faction.ForestMonsters, 10f, Heightmap.Biome.Meadows);
        Creature("Deer", Character.Faction.AnimalsVeg, 10f, Heightmap.Biome.Meadows);
        Creature("Eikthyr", Character.Faction.Boss, 500f, Heightmap.Biome.Meadows).m_boss = true;
        Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, Heightmap.Biome.BlackForest);
        Creature("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f, Heightmap.Biome.BlackForest);
        Creature("Skeleton", Character.Faction.Undead, 40f, Heightmap.Biome.BlackForest);
        Creature("Troll", Character.Faction.ForestMonsters, 600f, Heightmap.Biome.BlackForest);
        Creature("Draugr", Character.Faction.Undead, 100f, Heightmap.Biome.Swamp);
        Creature("Leech", Character.Faction.Undead, 60f, Heightmap.Biome.Swamp);
        Creature("Abomination", Character.Faction.Undead, 800f, Heightmap.Biome.Swamp);
        Creature("Wraith", Character.Faction.Undead, 100f, Heightmap.Biome.Swamp).GetComponent<Character>().m_flying = true;
        // Wraith is the last swamp creature added, so only its spawner needs SwampRain.
        m_swamp.m_spawners.Last().m_requiredEnvironments.Add("SwampRain");

        Me = Add<Player>("Player", new Vector3(0f, 32f, 0f));
        Me.m_playerName = "Ragnar";
        Player.m_localPlayer = Me;
        // a grazing animal near you
        UnityEngine.Object.Instantiate(m_scene.GetPrefab("Deer"), new Vector3(12f, 32f, 8f), Quaternion.Euler(0f, 0f, 0f));
        // One frame at once, so Update, LateUpdate and OnGUI have all run before the first
        // command.
        Engine.RunFrame(FrameSeconds);
    }

    static T Add<T>(string name, Vector3 position = default) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    // A creature prefab (inactive, so not in the world) and its night spawner in its biome.
    Character Creature(string name, Character.Faction faction, float health, Heightmap.Biome biome)
    {
        var go = new GameObject(name);
        // Made inactive before any component is added, so the prefab's parts get no Awake; only
        // clones wake.
        go.SetActive(false);
        Character c = go.AddComponent<Character>();
        // Only the shown name loses the underscore; the object keeps 'Greydwarf_Elite'.
        c.m_name = name.Replace('_', ' ');
        c.m_faction = faction;
        c.m_health = health;
        go.AddComponent<ZNetView>();
        // Only AnimalsVeg, here Deer, gets BaseAI; all other creatures get MonsterAI, whose target
        // Look lists.
        if (faction == Character.Faction.AnimalsVeg) go.AddComponent<BaseAI>();
        else go.AddComponent<MonsterAI>();
        m_scene.m_prefabs.Add(go);
        SpawnSystemList list = biome == Heightmap.Biome.Meadows ? m_meadows : biome == Heightmap.Biome.BlackForest ? m_forest : m_swamp;
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = go, m_biome = biome });
        return c;
    }

    /// <summary>
    /// Runs whole frames until the time is covered; the 1 ms slack stops float drift from adding a
    /// frame. 'wait 1' runs 10 frames, 'wait 0.05' runs 1, and zero or less runs none.
    /// </summary>
    public void Wait(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-3f; t += FrameSeconds) Engine.RunFrame(FrameSeconds);
    }

    // One typed line; false on quit.
    public bool Do(string line)
    {
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string arg = w.Length > 1 ? w[1] : "";
        // Only the command word is lower-cased: 'WAIT 2' works, but 'roof ON' counts as off,
        // because arg must be exactly 'on'.
        switch (w.Length > 0 ? w[0].ToLowerInvariant() : "")
        {
            case "": return true;
            case "quit": return false;
            case "wait":
                // The invariant culture makes '1.5' read the same on any machine; a missing or bad
                // number prints the usage and runs no frame.
                if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) { Console.WriteLine("wait S: S seconds"); return true; }
                Wait(s);
                break;
            case "setkey":
                m_zones.SetGlobalKey(arg);
                Console.WriteLine("Global key " + arg + " set.");
                break;
            case "killall":
                int killed = 0;
                // Walks a list made first, so destroying inside the body leaves the walk alone;
                // players and the dead are skipped.
                foreach (Character c in Character.GetAllCharacters().ToList())
                {
                    if (c.IsPlayer() || c.IsDead()) continue;
                    c.SetHealth(0f);
                    UnityEngine.Object.Destroy(c.gameObject);
                    killed++;
                }
                Console.WriteLine("Killed " + killed + " creatures.");
                break;
            case "sleep":
                if (!EnvMan.instance.CanSleep()) { Console.WriteLine("You can't sleep now."); break; }
                // Wakes at 27% of a day: up to 900 s into a day that is the same day, after that
                // the next. At t = 12300 (day 6, 1500 s in) day becomes 7 and the time 13086; at t
                // = 10900 (100 s in) it stays 6 and the time becomes 11286.
                double day = Math.Floor(m_net.GetTimeSeconds() / DayLength);
                if (m_net.GetTimeSeconds() - day * DayLength >= DayLength / 2) day++;
                m_net.SetNetTime((day + 0.27) * DayLength);
                Console.WriteLine("You sleep until morning.");
                Engine.RunFrame(FrameSeconds);
                break;
            case "roof":
                Me.m_inShelter = arg == "on";
                Console.WriteLine(Me.m_inShelter ? "You are under a roof." : "You are under the open sky.");
                break;
            case "dungeon":
                Me.m_inInterior = arg == "on";
                Console.WriteLine(Me.m_inInterior ? "You are in a dungeon." : "You are outside.");
                break;
            case "join":
                Player friend = Add<Player>("Player", Me.transform.position + new Vector3(6f, 0f, 3f));
                friend.m_playerName = "Player" + Player.GetAllPlayers().Count;
                Console.WriteLine(friend.m_playerName + " joins you.");
                break;
            case "look":
                Console.WriteLine(Look());
                break;
            default:
                // Every other line goes whole to the console, and the usage prints only when
                // TryRunCommand returns false, so 'bloodmoon status' reaches the console.
                if (!Terminal.TryRunCommand(line)) Console.WriteLine("Unknown: " + w[0] + " (bloodmoon, wait S, setkey K, killall, sleep, roof on|off, dungeon on|off, join, look, quit)");
                break;
        }
        return true;
    }

    // What the screen shows now.
    public string Look()
    {
        double t = m_net.GetTimeSeconds();
        // At t = 11340 this gives day 6 and round(0.3 × 100) = 30%.
        int day = (int)(t / DayLength);
        var o = new System.Text.StringBuilder();
        o.AppendLine("Day " + day + ", " + Mathf.RoundToInt((float)(t / DayLength - day) * 100f) + "% of the day" + (EnvMan.instance.m_debugTimeOfDay ? " (your clock shows " + Mathf.RoundToInt(EnvMan.instance.m_debugTime * 100f) + "%)" : "") + ".");
        // Drawing is a struct, so with no text LastOrDefault gives a default whose Text is null;
        // Drawn holds only what the last frame's OnGUI drew.
        GUI.Drawing text = GUI.Drawn.LastOrDefault(d => d.Text != null);
        bool icon = GUI.Drawn.Any(d => d.Texture != null);
        // Called red when r beats g by over 0.3: (1, 0.2, 0.2) is red, (1, 1, 1) white.
        o.AppendLine(text.Text == null ? "Beside the minimap: nothing." : "Beside the minimap: \"" + text.Text + "\" in " + (text.Color.r > text.Color.g + 0.3f ? "red" : "white") + (icon ? ", beside the moon icon" : "") + ".");
        o.AppendLine("Sky: ambient " + RenderSettings.ambientLight + ", fog " + RenderSettings.fogColor + ", sun " + EnvMan.instance.m_dirLight.color + ".");
        AudioSource track = Resources.FindObjectsOfTypeAll<AudioSource>().FirstOrDefault(a => a.isPlaying);
        o.AppendLine("Music: " + (track != null ? "\"" + track.clip.name + "\" playing at volume " + track.volume.ToString("0.00", CultureInfo.InvariantCulture) + "; " : "")
            + "the game's music " + (MusicMan.instance.CurrentMusic() != null ? "\"" + MusicMan.instance.CurrentMusic() + "\"" : "stopped") + ".");
        o.AppendLine("Boss bars: " + (EnemyHud.instance.m_bossBars.Count > 0 ? string.Join(", ", EnemyHud.instance.m_bossBars.Select(c => c.m_name)) : "none") + ".");
        o.Append("Near you:");
        // Living characters other than you within 150 m, with one star per level above 1, so level
        // 3 shows '**'.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != Me && !c.IsDead()))
        {
            float dist = (c.transform.position - Me.transform.position).magnitude;
            if (dist > 150f) continue;
            MonsterAI ai = c.GetComponent<MonsterAI>();
            Character target = ai != null ? ai.GetTargetCreature() : null;
            o.Append("\n  " + (c.IsPlayer() ? ((Player)c).GetPlayerName() : c.m_name) + new string('*', c.GetLevel() - 1) + " at " + Mathf.RoundToInt(dist) + " m"
                + (ai == null ? "" : ", target " + (target == null ? "none" : target.IsPlayer() ? ((Player)target).GetPlayerName() : target.m_name) + (ai.HuntPlayer() ? ", hunting" : "")));
        }
        return o.ToString();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "-world");
        // '-world N' sets the world uid; with no flag, or nothing after it, the uid is 1, and a
        // value that isn't a whole number makes long.Parse throw.
        var world = new World(at >= 0 && at + 1 < args.Length ? long.Parse(args[at + 1]) : 1);
        Console.WriteLine("Type: bloodmoon [status|start|stop|big [name]], wait S, setkey K, killall, sleep, roof on|off, dungeon on|off, join, look, quit");
        string line;
        // Runs until input ends, when ReadLine gives null, or until Do returns false on 'quit'.
        while ((line = Console.ReadLine()) != null && world.Do(line)) { }
    }
}

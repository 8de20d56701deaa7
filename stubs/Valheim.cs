// STAND-IN for the game's own classes (global namespace, as in the game), not the game: only the
// members that the plug-in and the example call, each doing the plain thing its name says.
// Methods that the plug-in patches with Harmony are kept from being inlined past their patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every machine (FNV-1a).
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        // The game's own GetStableHashCode is not FNV-1a. It mixes two djb2-style hashes over
        // alternate characters, so a number made here differs from the game's for the same text.
        foreach (char c in s) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public class ZDO
{
    readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    public void Set(int key, bool value) { m_bools[key] = value; }
    public bool GetBool(int key, bool defaultValue) { return m_bools.TryGetValue(key, out bool v) ? v : defaultValue; }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    double m_netTime;
    void Awake() { instance = this; }
    void Update() { m_netTime += Time.deltaTime; }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
    public long GetWorldUID() { return m_worldUID; }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, SeaMonsters, Boss, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss, m_flying, m_tamed;
    public float m_health = 10f;
    float m_currentHealth;
    int m_level = 1;

    protected virtual void Awake() { m_currentHealth = m_health; s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public bool IsPlayer() { return this is Player; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public bool IsDead() { return m_currentHealth <= 0f; }
    public void SetHealth(float health) { m_currentHealth = health; }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
}

public class Player : Character
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "";
    // What the game works out from the world around the player; the host sets them.
    public bool m_inShelter, m_inInterior, m_ghostMode, m_debugFly, m_teleporting;

    protected override void Awake() { m_faction = Faction.Players; base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }

    public static List<Player> GetAllPlayers() { return s_players; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            float d = (p.transform.position - point).magnitude;
            if (d <= bestDist) { best = p; bestDist = d; }
        }
        return best;
    }
    public string GetPlayerName() { return m_playerName; }
    public bool InShelter() { return m_inShelter; }
    public bool InInterior() { return m_inInterior; }
    public bool InGhostMode() { return m_ghostMode; }
    public bool InDebugFlyMode() { return m_debugFly; }
    public bool IsTeleporting() { return m_teleporting; }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    ZNetView m_nview;
    protected Character m_character;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }

    // The nearest living character of another faction within view range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || (m_character != null && c.m_faction == m_character.m_faction)) continue;
            float d = (c.transform.position - transform.position).magnitude;
            if (d <= bestDist) { best = c; bestDist = d; }
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    bool m_huntPlayer, m_despawnInDay, m_sawNight;
    Character m_targetCreature;

    void Wakeup() { m_sleeping = false; }
    public bool IsSleeping() { return m_sleeping; }
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public bool HuntPlayer() { return m_huntPlayer; }
    public Character GetTargetCreature() { return m_targetCreature; }

    void Update()
    {
        // Despawning in day: gone at the first daybreak it lives through.
        bool night = EnvMan.instance != null && EnvMan.instance.IsNight();
        if (m_despawnInDay && m_sawNight && !night) { Destroy(gameObject); return; }
        m_sawNight |= night;
        if (!m_sleeping) m_targetCreature = FindEnemy();
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }

    // The world's biome at a point; the host's world sets it.
    public static Func<Vector3, Biome> m_biomeAt = p => Biome.None;
    public static Biome FindBiome(Vector3 point) { return m_biomeAt(point); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    // The world's ground height at a point; the host's world sets it.
    public Func<Vector3, float> m_groundHeight = p => 0f;
    readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    void Awake() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = m_groundHeight(p);
        return height > p.y - heightMargin;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public float m_activeArea = 128f;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p.name == name); }
    // Zones are loaded around the local player.
    public bool IsAreaReady(Vector3 point)
    {
        Player p = Player.m_localPlayer;
        return p != null && new Vector2(point.x - p.transform.position.x, point.z - p.transform.position.z).magnitude <= m_activeArea;
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_spawnAtNight = true, m_inLava, m_outsideLava = true;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "", m_requiredPersistentEvent = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minDistanceFromCenter, m_maxDistanceFromCenter, m_groundOffset = 0.5f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }
    static readonly List<EffectArea> s_areas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;
    void Awake() { s_areas.Add(this); }
    void OnDestroy() { s_areas.Remove(this); }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_areas)
            if ((a.m_type & type) != 0 && (a.transform.position - p).magnitude <= a.m_radius + radius) return a;
        return null;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public Light m_dirLight;

    void Awake() { instance = this; }
    void Update() { SetEnv(GetDayFraction()); }

    // 0 is midnight, 0.5 midday; debug time overrides the world clock.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double len = Math.Max(1L, m_dayLengthSec), t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)((t % len) / len);
    }
    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }

    // The light of the time of day: bright and warm at noon, dark blue at midnight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(float dayFraction)
    {
        float day = Mathf.Clamp01(0.5f - Mathf.Cos(dayFraction * 2f * Mathf.PI) * 0.7f);
        Color ambient = Color.Lerp(new Color(0.08f, 0.1f, 0.2f), new Color(0.55f, 0.55f, 0.5f), day);
        Color fog = Color.Lerp(new Color(0.05f, 0.06f, 0.12f), new Color(0.6f, 0.65f, 0.7f), day);
        Color sun = Color.Lerp(new Color(0.2f, 0.25f, 0.45f), new Color(1f, 0.95f, 0.85f), day);
        RenderSettings.ambientLight = ambient;
        RenderSettings.fogColor = fog;
        if (m_dirLight != null) m_dirLight.color = sun;
        Shader.SetGlobalColor(Shader.PropertyToID("_SunFogColor"), fog);
        Shader.SetGlobalColor(Shader.PropertyToID("_SunColor"), sun);
        Shader.SetGlobalColor(Shader.PropertyToID("_AmbientColor"), ambient);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSleep() { return IsNight(); }
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    string m_currentMusic;

    void Awake() { instance = this; }
    void Update() { UpdateCurrentMusic(); }

    // The game's own track for the time of day.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCurrentMusic()
    {
        if (EnvMan.instance == null) return;
        float f = EnvMan.instance.GetDayFraction();
        m_currentMusic = EnvMan.instance.IsNight() ? "night" : f < 0.4f ? "morning" : f < 0.65f ? "day" : "evening";
    }
    string GetCurrentMusic() { return m_currentMusic; }
    void StopMusic() { m_currentMusic = null; }
    public string CurrentMusic() { return m_currentMusic; }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    // The characters that had a boss bar at the last LateUpdate.
    public readonly List<Character> m_bossBars = new List<Character>();
    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        m_bossBars.Clear();
        foreach (Character c in Character.GetAllCharacters())
            if (c.m_boss && !c.IsDead()) m_bossBars.Add(c);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() { instance = this; }
    /// <summary>
    /// Writes "(Center message) text" to the console, where the game draws the text on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text) { Console.WriteLine("(" + type + " message) " + text); }
    // Sent to every client, this one included.
    public void MessageAll(MessageType type, string text) { ShowMessage(type, text); }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public UnityEngine.UI.RawImage m_mapImageSmall;
    void Awake() { instance = this; }
}

public class Hud : MonoBehaviour
{
    public static bool m_userHidden;
    public static bool IsUserHidden() { return m_userHidden; }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        public ConsoleEvent Action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; Action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Runs a typed line through the registered commands; false when no command has its first word.
    public bool TryRunCommand(string line)
    {
        string[] args = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // IsCheat is never checked here, so any registered command runs; the game refuses a cheat
        // command unless cheats are enabled.
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd)) return false;
        cmd.Action(new ConsoleEventArgs { Args = args, FullLine = line, Context = this });
        return true;
    }

    /// <summary>
    /// Prints to the process console, where the game adds the line to its in-game console window.
    /// </summary>
    public void AddString(string text) { Console.WriteLine(text); }
}

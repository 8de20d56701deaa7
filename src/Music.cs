using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace BloodMoon
{
    // Optional music track that plays instead of Valheim's own music while the moon is up.
    // Drop a music file (.ogg, .wav or .mp3) next to BloodMoon.dll: the first audio file found is used, unless one is named 'bloodmoon'.
    // Any error simply means silence.
    [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
    public static class Music
    {
        public const string Name = "bloodmoon";
        static AudioClip _clip;
        static AudioSource _src;
        static bool _played, _warned;
        static float _vol;

        // A file named 'bloodmoon' wins over any other audio file in the folder.
        // The file is loaded through a web request so the decode does not stall the game.
        public static System.Collections.IEnumerator Load(string dir)
        {
            string file = null;
            try
            {
                foreach (string f in System.IO.Directory.GetFiles(dir))
                {
                    string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".ogg" && ext != ".wav" && ext != ".mp3") continue;
                    // The first audio file found is kept, but a file named 'bloodmoon' always
                    // replaces it, whatever the order GetFiles returns.
                    if (file == null || System.IO.Path.GetFileNameWithoutExtension(f).ToLowerInvariant() == Name) file = f;
                }
            }
            catch (System.Exception e) { BloodMoonPlugin.Log.LogWarning("Could not look for a music file: " + e.Message); }
            if (file == null) { BloodMoonPlugin.Log.LogInfo("No music file (.ogg, .wav, .mp3) next to BloodMoon.dll; blood moons will be silent."); yield break; }
            string ext2 = System.IO.Path.GetExtension(file).ToLowerInvariant();
            // Any extension that is not .ogg or .wav falls through to MPEG; the filter above
            // leaves only .mp3 for that case.
            AudioType type = ext2 == ".ogg" ? AudioType.OGGVORBIS : ext2 == ".wav" ? AudioType.WAV : AudioType.MPEG;   // mp3 included
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
            {
                yield return req.SendWebRequest();
                AudioClip clip = null;
                // On a request error clip stays null, and the check below logs it.
                try { if (string.IsNullOrEmpty(req.error)) clip = DownloadHandlerAudioClip.GetContent(req); }
                catch (System.Exception e) { BloodMoonPlugin.Log.LogWarning("Music file could not be decoded: " + e.Message); }
                // A clip with zero length counts as a failed load, so _clip stays null and the
                // music stays off.
                if (clip == null || clip.length <= 0f) { BloodMoonPlugin.Log.LogWarning("Could not load music file " + System.IO.Path.GetFileName(file) + ": " + req.error); yield break; }
                clip.name = Name;
                _clip = clip;
                BloodMoonPlugin.Log.LogInfo("Music loaded: " + System.IO.Path.GetFileName(file) + " (" + Mathf.RoundToInt(clip.length) + " s).");
            }
        }

        /// <summary>
        /// StopMusic and GetCurrentMusic are looked up by name through reflection; if either is
        /// missing, Invoke throws in the Prefix and vanilla music runs as usual.
        /// </summary>
        static readonly System.Reflection.MethodInfo StopM = AccessTools.Method(typeof(MusicMan), "StopMusic");
        static readonly System.Reflection.MethodInfo CurrentM = AccessTools.Method(typeof(MusicMan), "GetCurrentMusic");

        static bool Wanted()
        {
            var p = Player.m_localPlayer;
            if (_clip == null || !BloodMoonPlugin.MusicOn.Value || p == null || !Moon.Active) return false;
            return BloodMoonPlugin.MusicInDungeons.Value || !p.InInterior();
        }

        // Starts the track once per moon and fades it in, then fades it out and stops it when it is no longer wanted.
        public static void Tick(float dt)
        {
            try
            {
                if (_clip == null) return;
                // _played only resets when the moon ends or there is no local player, so within
                // one moon the track is never restarted after it finishes or fades out.
                if (Player.m_localPlayer == null || !Moon.Active) _played = false;   // moon over: the next one gets its own chance
                bool want = Wanted();
                if (want && !_played)
                {
                    _played = true;
                    // One AudioSource is created the first time and kept across scene loads by
                    // DontDestroyOnLoad.
                    if (_src == null)
                    {
                        var go = new GameObject("BloodMoonMusic");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        _src = go.AddComponent<AudioSource>();
                        // With spatialBlend at 0 the track is not placed in the world; with loop
                        // off it plays through once per moon.
                        _src.spatialBlend = 0f; _src.loop = false; _src.playOnAwake = false;
                        _src.bypassReverbZones = true;
                        _src.priority = 0;
                    }
                    _src.clip = _clip;
                    _vol = 0f; _src.volume = 0f;
                    _src.Play();
                    BloodMoonPlugin.Log.LogInfo("Blood moon track playing.");
                }
                if (_src != null && _src.isPlaying)
                {
                    // Fades over two seconds, and the result is scaled by both the mod's volume
                    // and the game's master music volume.
                    _vol = Mathf.MoveTowards(_vol, want ? 1f : 0f, dt / 2f);
                    _src.volume = _vol * Mathf.Clamp01(BloodMoonPlugin.MusicVolume.Value) * Mathf.Clamp01(MusicMan.m_masterMusicVolume);
                    // The source only stops once the fade-out reaches silence, so leaving the
                    // moon, or going indoors when dungeon music is off, fades the track out rather
                    // than cutting it.
                    if (!want && _vol <= 0f) _src.Stop();
                }
            }
            catch (System.Exception e) { if (!_warned) { _warned = true; BloodMoonPlugin.Log.LogWarning("Music failed: " + e); } }
        }

        // While the track is wanted, vanilla's music update is skipped so it cannot play over it.
        [HarmonyPrefix]
        public static bool Prefix(MusicMan __instance)
        {
            try
            {
                // Returning false skips vanilla's music update; if anything throws, vanilla runs
                // as usual.
                if (!Wanted()) return true;
                // Stop vanilla's music only when something is playing.
                if (!string.IsNullOrEmpty(CurrentM.Invoke(__instance, null) as string)) StopM.Invoke(__instance, null);
                return false;
            }
            catch (System.Exception) { }
            return true;
        }
    }

    // A small red countdown under the minimap: "Blood moon tonight" on the day of one, "Blood moon in 3 days" before it.
    // It calls the same Moon.Clock/IsBloodDay/Active the mod uses, so a forced moon shows too.
    public static class Countdown
    {
        static GUIStyle _style;
        static Font _font;
        static bool _fontSearched;
        static string _text = "";
        static float _next;
        static Texture2D _moon;
        static bool _red;
        public static bool Failed;

        static void Refresh()
        {
            // Text is rebuilt at most once a second of unscaled time, so a paused game still
            // updates it.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            _text = "";
            _red = false;
            if (Moon.Active) { _text = "Blood moon"; _red = true; return; }
            // If the clock cannot be read, the text stays empty and nothing is drawn.
            if (!Moon.Clock(out int day, out float _)) return;
            if (Moon.Tonight) { _text = "Blood moon tonight"; _red = true; return; }
            // Looks ahead at most 399 days. If no blood day is found in that range, the text stays
            // empty.
            for (int d = day + 1; d < day + 400; d++)
                if (Moon.IsBloodDay(d)) { int n = d - day; _text = "Blood moon in " + n + (n == 1 ? " day" : " days"); return; }
        }

        // A small red moon, drawn once: a soft-edged disc shaded darker toward one corner.
        static Texture2D MoonIcon()
        {
            const int N = 32;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = x + 0.5f - N / 2f, dy = y + 0.5f - N / 2f;
                    // r is the distance from the center as a fraction of the radius: 0 at the
                    // center, 1 at the rim.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (N / 2f);
                    // Alpha goes from 1 to 0 over the outer eighth of the radius.
                    float disc = Mathf.Clamp01((1f - r) * 8f);                 // a touch of anti-aliasing at the rim
                    // Shade goes from 1 at one corner to 0.7 at the opposite one, following dx +
                    // dy.
                    float shade = Mathf.Lerp(1f, 0.7f, Mathf.Clamp01((dx + dy) / N + 0.5f));
                    tex.SetPixel(x, y, new Color(0.85f * shade, 0.12f * shade, 0.10f * shade, disc));
                }
            }
            tex.Apply();
            return tex;
        }

        public static void Draw()
        {
            // Drawing only on Repaint stops the labels from running for every IMGUI event.
            if (Event.current.type != EventType.Repaint || !BloodMoonPlugin.ShowCountdown.Value) return;
            if (Player.m_localPlayer == null || Failed) return;
            var mini = Minimap.instance;
            // Only while the small minimap is visible.
            if (mini == null || mini.m_mode != Minimap.MapMode.Small || mini.m_mapImageSmall == null
                || Hud.IsUserHidden() || !mini.m_mapImageSmall.gameObject.activeInHierarchy) return;
            Refresh();
            if (_text.Length == 0) return;
            RectTransform rt = mini.m_mapImageSmall.rectTransform;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            Canvas cv = rt.GetComponentInParent<Canvas>();
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null, c[1]);
            // GUI y counts down from the top of the screen, so the screen-point y is flipped.
            float right = screen.x, top = Screen.height - screen.y;
            // Scales against a 1080-pixel-high screen, but never below 0.6.
            float scale = Mathf.Max(0.6f, Screen.height / 1080f);
            if (!_fontSearched)
            {
                _fontSearched = true;
                // Prefer the game's Averia font, the bold one if there is one.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    // The first Averia font found is kept. The search stops early only when a Bold
                    // one turns up.
                    if (f == null || f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _font = f;
                    if (f.name.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0) break;
                }
            }
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label);
                _style.alignment = TextAnchor.MiddleRight;                      // hugs the right edge and grows to the left
                _style.fontStyle = _font != null ? FontStyle.Normal : FontStyle.Bold;
                if (_font != null) _style.font = _font;
                _style.clipping = TextClipping.Overflow;
                _style.wordWrap = false;
            }
            if (_moon == null) _moon = MoonIcon();
            _style.fontSize = Mathf.RoundToInt(17 * scale);
            float h = 24 * scale, icon = 15 * scale, gap = 6 * scale;
            float x = right - 10 * scale + BloodMoonPlugin.CountdownX.Value * scale;
            float y = top - h - 2 * scale + BloodMoonPlugin.CountdownY.Value * scale;
            // If the offsets would push the line above the top of the screen, it moves below the
            // minimap's top edge instead.
            if (y < 2 * scale) y = top + 2 * scale;             // never above the screen
            float w = _style.CalcSize(new GUIContent(_text)).x; // widens to the left as the line grows
            Rect box = new Rect(x - w, y, w, h);
            Rect iconRect = new Rect(box.x - gap - icon, y + (h - icon) / 2, icon, icon);
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);                   // soft shadow instead of a grey plate
            // The shadow is drawn 1.5 units down and to the right, before the text itself.
            GUI.Label(new Rect(box.x + 1.5f * scale, box.y + 1.5f * scale, box.width, box.height), _text, _style);
            GUI.color = _red ? new Color(1f, 0.42f, 0.36f, 1f) : new Color(0.95f, 0.9f, 0.82f, 1f);
            GUI.Label(box, _text, _style);
            GUI.color = Color.white;
            GUI.DrawTexture(iconRect, _moon);
            GUI.color = prev;
        }
    }

    // Gives blood-moon creatures a proper health bar: Valheim's own boss bar is drawn for every character with m_boss set,
    // so we flip it on just around EnemyHud's update and back off afterwards.
    [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
    public static class BigHud
    {
        static float _next;

        public static void Mark(Character c)
        {
            // The mark is stored on the ZDO, so it is shared through the network data rather than
            // kept only on this client.
            try { var zn = c.GetComponent<ZNetView>(); if (zn != null && zn.IsValid()) zn.GetZDO().Set(Key, true); }
            catch (System.Exception) { }
        }

        // Nearby marked creatures, refreshed once a second.
        static void Refresh()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            _marked.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Real bosses are skipped so that the Finalizer never clears their m_boss flag.
                if (c == null || c.m_boss || c.IsPlayer() || c.IsDead()) continue;
                var zn = c.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO().GetBool(Key, false)) _marked.Add(c);
            }
        }

        static void Prefix()
        {
            // _on is cleared first, so only the flags set during this frame are undone afterwards.
            _on.Clear();
            if (!BloodMoonPlugin.BigHealthBar.Value) return;
            try
            {
                Refresh();
                foreach (Character c in _marked)
                    if (c != null && !c.m_boss) { c.m_boss = true; _on.Add(c); }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// A Harmony finalizer runs even when LateUpdate throws, so the borrowed m_boss flags are
        /// always turned back off. Returning the exception passes it on unchanged.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            foreach (Character c in _on) if (c != null) c.m_boss = false;
            _on.Clear();
            return __exception;
        }

        /// <summary>
        /// The ZDO key is a stable hash of a fixed string, so every client computes the same key.
        /// </summary>
        static readonly int Key = "obdenia_bloodmoon_big".GetStableHashCode();
        static readonly System.Collections.Generic.List<Character> _marked = new System.Collections.Generic.List<Character>();
        static readonly System.Collections.Generic.List<Character> _on = new System.Collections.Generic.List<Character>();
    }

    // Wave creatures become player hunters: when the found target is not a player, the closest living player in range is taken instead.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    public static class HuntPatch
    {
        static readonly AccessTools.FieldRef<BaseAI, ZNetView> NView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        static void Postfix(BaseAI __instance, ref Character __result)
        {
            try
            {
                // Only MonsterAI is redirected, and only when no target was found or the target is
                // not a player.
                if ((__result != null && __result.IsPlayer()) || !BloodMoonPlugin.HuntPlayers.Value || !(__instance is MonsterAI)) return;
                ZNetView nv = NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(Spawner.WaveKey, false)) return;
                // The search range is never below 10, whatever the setting says.
                Player p = Player.GetClosestPlayer(__instance.transform.position, Mathf.Max(10f, BloodMoonPlugin.HuntRange.Value));
                // If no suitable player is found, vanilla's choice of target stays as it was.
                if (p != null && !p.InGhostMode() && !p.InDebugFlyMode() && !p.IsDead()) __result = p;
            }
            catch (System.Exception) { }
        }
    }
}

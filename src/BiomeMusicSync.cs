/*
 * Keeps each client's music in step with the host's. On the host, Update polls the music manager
 * every 0.1 s and sends biome, track name, clip index, playing flag, a send timestamp and the
 * playback position over a routed RPC, both when any of these changes and as a once-per-second
 * heartbeat. Clients store that state and estimate the clock time at which the host's clip
 * started. While the client is in the host's biome and the state is under 4 s old, a Harmony
 * prefix on the StartMusic overloads swaps in the host's track, and ClientTick seeks or bends
 * pitch to match the host's position. All of this state lives in static fields shared by Update,
 * the RPC handler and the patch.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class BiomeMusicSync : BaseUnityPlugin
{
    private const string PluginGUID = "velveren.valheim.biomemusicsync";
    private const string PluginName = "BiomeMusicSync";
    private const string PluginVersion = "0.5.0";
    /// <summary>
    /// The RPC handler reads fields in the order HostTick writes them, so host and client must run
    /// the same build with this exact name.
    /// </summary>
    private const string RpcName = "Velveren_BiomeMusicSync_State_v4";

    /// <summary>
    /// Set in Awake; the static methods use it only for logging.
    /// </summary>
    private static BiomeMusicSync _instance;
    /// <summary>
    /// Shared by the StartMusic patch search and GetMember, so that private and static members are
    /// found.
    /// </summary>
    private static readonly BindingFlags Flags =
        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// When ZRoutedRpc.instance becomes a different object, such as in a new session, RegisterRpc
    /// registers again and resets the sync state.
    /// </summary>
    private static ZRoutedRpc _registeredFor;
    /// <summary>
    /// These deadlines are in unscaled time; _nextStart limits how often a client asks the game to
    /// switch tracks.
    /// </summary>
    private static float _nextHostCheck;
    private static float _nextClient;
    private static float _nextStart;

    private const float HostCheckInterval = 0.1f;
    private const float HostHeartbeat = 1f;
    private const float ClientInterval = 0.1f;
    /// <summary>
    /// Once the last state is older than this, SyncActive turns false and the client's own music
    /// logic takes over.
    /// </summary>
    private const float StateTimeout = 4f;

    /// <summary>
    /// Drift beyond 0.5 s causes a seek; drift between 0.02 s and 0.5 s is corrected with pitch
    /// only.
    /// </summary>
    private const float HardSeekThreshold = 0.5f;
    private const float DriftDeadzone = 0.02f;
    /// <summary>
    /// A drift of 0.1 s gives a pitch offset of 0.1 × 0.1 = 0.01; a drift of 0.3 s gives 0.03,
    /// which is clamped to 0.02.
    /// </summary>
    private const float PitchGain = 0.1f;
    private const float MaxPitchOffset = 0.02f;
    private const float StartCooldown = 1.5f;

    /// <summary>
    /// Patches every overload named StartMusic that MusicMan declares itself, skipping inherited
    /// ones, with the same prefix. A failure is only logged, and Update keeps running without the
    /// patch.
    /// </summary>
    private void Awake()
    {
        _instance = this;
        try
        {
            Harmony harmony = new Harmony(PluginGUID);
            HarmonyMethod prefix = new HarmonyMethod(
                typeof(BiomeMusicSync).GetMethod("StartMusicPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic));

            int count = 0;
            foreach (MethodInfo method in typeof(MusicMan).GetMethods(Flags))
            {
                if (method.Name == "StartMusic" && method.DeclaringType == typeof(MusicMan))
                {
                    harmony.Patch(method, prefix: prefix);
                    count++;
                }
            }
            Logger.LogInfo("BiomeMusicSync loaded. StartMusic patches: " + count);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Harmony patch failed: " + e.Message);
        }
    }

    /// <summary>
    /// Unscaled time keeps polling going when the time scale changes. The server only ever
    /// broadcasts and a client only ever applies, and RegisterRpc runs first so the handler exists
    /// before any tick.
    /// </summary>
    private void Update()
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
        RegisterRpc();
        if (ZNet.instance.IsServer())
        {
            if (Time.unscaledTime >= _nextHostCheck)
            {
                _nextHostCheck = Time.unscaledTime + HostCheckInterval;
                HostTick();
            }
        }
        else if (Time.unscaledTime >= _nextClient)
        {
            _nextClient = Time.unscaledTime + ClientInterval;
            ClientTick();
        }
    }

    /// <summary>
    /// Setting _sentClip to -2 can never match GetClipIndex, whose lowest result is -1. The next
    /// HostTick therefore sees a change and broadcasts at once. Clearing _hasState stops client
    /// sync until fresh state arrives.
    /// </summary>
    private static void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null || _registeredFor == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register<ZPackage>(RpcName, RPC_ReceiveMusicState);
        _registeredFor = ZRoutedRpc.instance;
        _hasState = false;
        _sentClip = -2;
        _sentTrack = "";
        _sentBiome = "";
        ResetPitch();
    }

    // ---------------------------------------------------------------- clock

    private static MethodInfo _getTimeSeconds;
    /// <summary>
    /// Ensures the clock method is looked up only once; later calls reuse the cached result, which
    /// may be null.
    /// </summary>
    private static bool _netTimeChecked;

    // Shared network clock when available (same value on host and clients),
    // otherwise a monotonic local clock.
    private static double Now()
    {
        if (!_netTimeChecked)
        {
            _netTimeChecked = true;
            try
            {
                _getTimeSeconds = AccessTools.Method(typeof(ZNet), "GetTimeSeconds");
            }
            catch
            {
                _getTimeSeconds = null;
            }
        }

        // If the call throws, only that call falls back to the local clock; the method stays
        // cached.
        if (_getTimeSeconds != null && ZNet.instance != null)
        {
            try
            {
                return Convert.ToDouble(_getTimeSeconds.Invoke(ZNet.instance, null));
            }
            catch
            {
            }
        }
        return Time.unscaledTimeAsDouble;
    }

    /// <summary>
    /// Fields are checked before properties. A null instance or a missing member both give null, so
    /// callers treat absence like a null value.
    /// </summary>
    private static object GetMember(object instance, string name)
    {
        if (instance == null) return null;
        Type type = instance.GetType();
        FieldInfo field = type.GetField(name, Flags);
        if (field != null) return field.GetValue(instance);
        PropertyInfo prop = type.GetProperty(name, Flags);
        if (prop != null) return prop.GetValue(instance, null);
        return null;
    }

    // ---------------------------------------------------------------- game state

    private static string GetLocalBiome()
    {
        Player player = Player.m_localPlayer;
        // Empty when there is no local player, which then fails to match any non-empty host biome
        // in SyncActive.
        return player == null ? "" : player.GetCurrentBiome().ToString();
    }

    private static object GetCurrentMusic(object manager)
    {
        return GetMember(manager, "m_currentMusic");
    }

    private static AudioSource GetMusicSource(object manager)
    {
        return GetMember(manager, "m_musicSource") as AudioSource;
    }

    private static IList GetMusicList(object manager)
    {
        return GetMember(manager, "m_music") as IList;
    }

    private static string GetMusicName(object music)
    {
        if (music == null) return "";
        // The prefix can pass either a music object or a string argument, so both forms yield a
        // name.
        if (music is string s) return s;
        return GetMember(music, "m_name")?.ToString() ?? "";
    }

    /// <summary>
    /// Linear search that returns the first entry with the name, or null for an empty name or a
    /// missing list.
    /// </summary>
    private static object FindMusic(object manager, string name)
    {
        IList music = GetMusicList(manager);
        if (music == null || string.IsNullOrEmpty(name)) return null;
        foreach (object item in music)
        {
            if (GetMusicName(item) == name) return item;
        }
        return null;
    }

    private static int GetClipIndex(object music, AudioSource source)
    {
        if (music != null && source != null && source.clip != null)
        {
            IList clips = GetMember(music, "m_clips") as IList;
            if (clips != null)
            {
                for (int i = 0; i < clips.Count; i++)
                {
                    // Compares by reference against the playing clip; -1 means the clip or any
                    // lookup was missing.
                    if (clips[i] == source.clip) return i;
                }
            }
        }
        return -1;
    }

    // Client: start track via the game's own path so the game manages
    // its current music itself.
    private static void StartMusicOnManager(object manager, object music, string name)
    {
        // Uses the first one-parameter StartMusic that accepts the music object, or else a string
        // overload given the name; if neither exists, nothing happens. The call goes through the
        // patched method, whose prefix sees the host track and leaves it unchanged.
        foreach (MethodInfo method in manager.GetType().GetMethods(Flags))
        {
            if (method.Name != "StartMusic") continue;
            ParameterInfo[] p = method.GetParameters();
            if (p.Length != 1) continue;
            if (music != null && p[0].ParameterType.IsAssignableFrom(music.GetType()))
            {
                method.Invoke(manager, new object[] { music });
                return;
            }
            if (p[0].ParameterType == typeof(string))
            {
                method.Invoke(manager, new object[] { name });
                return;
            }
        }
    }

    // ---------------------------------------------------------------- protection

    private static bool SyncActive()
    {
        // Sync applies only on a client that has fresh, non-empty host state and stands in the
        // same biome as the host.
        if (ZNet.instance == null || ZNet.instance.IsServer()) return false;
        if (!_hasState || string.IsNullOrEmpty(_hostTrack)) return false;
        if (Time.unscaledTime - _lastRecv > StateTimeout) return false;
        return GetLocalBiome() == _hostBiome;
    }

    // Redirects the game's own track requests to the host's track while
    // sync is active on a client.
    private static void StartMusicPrefix(object[] __args)
    {
        // Harmony passes the original arguments in __args, so replacing element 0 changes what
        // StartMusic receives; the original method always runs.
        try
        {
            if (__args == null || __args.Length < 1 || __args[0] == null) return;
            if (!SyncActive()) return;

            object requested = __args[0];
            if (GetMusicName(requested) == _hostTrack) return; // exactly what we want
            if (requested is string)
            {
                __args[0] = _hostTrack;
                return;
            }
            // If the host track is missing from the local list, or its type doesn't fit the
            // argument, the request passes through unchanged.
            object match = FindMusic(MusicMan.instance, _hostTrack);
            if (match != null && requested.GetType().IsAssignableFrom(match.GetType()))
                __args[0] = match;
        }
        catch (Exception e)
        {
            _instance?.Logger.LogWarning("StartMusicPrefix: " + e.Message);
        }
    }

    // ---------------------------------------------------------------- host

    private static string _sentBiome = "";
    private static string _sentTrack = "";
    private static int _sentClip = -2;
    private static bool _sentPlaying;
    private static float _lastSend;

    /// <summary>
    /// When nothing changes, polling at 0.1 s still sends once per second, so clients stay inside
    /// the 4 s timeout.
    /// </summary>
    private static void HostTick()
    {
        try
        {
            MusicMan manager = MusicMan.instance;
            if (manager == null || Player.m_localPlayer == null) return;

            object music = GetCurrentMusic(manager);
            AudioSource source = GetMusicSource(manager);
            if (source == null) return;

            string biome = GetLocalBiome();
            string track = GetMusicName(music);
            int clip = GetClipIndex(music, source);
            bool playing = source.isPlaying;

            bool changed = biome != _sentBiome || track != _sentTrack
                || clip != _sentClip || playing != _sentPlaying;
            if (!changed && Time.unscaledTime - _lastSend < HostHeartbeat) return;

            _sentBiome = biome;
            _sentTrack = track;
            _sentClip = clip;
            _sentPlaying = playing;
            _lastSend = Time.unscaledTime;

            // A client subtracts the position from this timestamp to estimate when the clip
            // started on the shared clock.
            double sent = Now();
            ZPackage pkg = new ZPackage();
            pkg.Write(biome);
            pkg.Write(track);
            pkg.Write(clip);
            pkg.Write(playing);
            pkg.Write(sent);
            pkg.Write((double)source.time);
            // The server's own copy of the handler returns early through its IsServer check.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
        }
        catch (Exception e)
        {
            _instance?.Logger.LogWarning("Broadcast failed: " + e.Message);
        }
    }

    /// <summary>
    /// Tries the server peer's m_uid first, then a non-zero id from GetServerPeerID. If neither
    /// gives an id or a lookup throws, the sender is accepted.
    /// </summary>
    private static bool IsFromServer(long sender)
    {
        try
        {
            if (ZNet.instance != null)
            {
                object peer = AccessTools.Method(typeof(ZNet), "GetServerPeer")
                    ?.Invoke(ZNet.instance, null);
                if (peer != null)
                {
                    object uid = GetMember(peer, "m_uid");
                    if (uid != null) return Convert.ToInt64(uid) == sender;
                }
            }
            MethodInfo getServer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
            if (getServer != null && ZRoutedRpc.instance != null)
            {
                object id = getServer.Invoke(ZRoutedRpc.instance, null);
                if (id != null)
                {
                    long serverId = Convert.ToInt64(id);
                    if (serverId != 0) return serverId == sender;
                }
            }
        }
        catch
        {
        }
        // Server unknown: accept.
        return true;
    }

    private static bool _hasState;
    private static float _lastRecv;
    private static string _hostBiome = "";
    private static string _hostTrack = "";
    private static int _hostClip = -1;
    private static bool _hostPlaying;
    private static double _t0;

    private static void RPC_ReceiveMusicState(long sender, ZPackage package)
    {
        try
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (!IsFromServer(sender)) return;

            // Reads in exactly the order HostTick writes.
            string biome = package.ReadString();
            string track = package.ReadString();
            int clip = package.ReadInt();
            bool playing = package.ReadBool();
            double sent = package.ReadDouble();
            double hostTime = package.ReadDouble();

            // Clock value at which the host's track started. Noisy samples
            // (RTT spikes) only move the estimate slightly.
            double start = (_getTimeSeconds != null || !_netTimeChecked)
                ? sent - hostTime
                : Now() - hostTime;

            // With the shared clock, sent 100.0 and hostTime 12.5 give start 87.5. Without it, the
            // local receive time replaces sent. A new track or clip, or a jump of more than 1 s,
            // resets _t0; otherwise _t0 moves 20% toward the sample, so 87.5 and 87.6 give 87.52.
            if (!_hasState || track != _hostTrack || clip != _hostClip
                || Math.Abs(start - _t0) > 1.0)
            {
                _t0 = start;
            }
            else
            {
                _t0 += (start - _t0) * 0.2;
            }

            _hostBiome = biome;
            _hostTrack = track;
            _hostClip = clip;
            _hostPlaying = playing;
            _lastRecv = Time.unscaledTime;
            _hasState = true;
        }
        catch (Exception e)
        {
            _instance?.Logger.LogWarning("Receive failed: " + e.Message);
        }
    }

    /// <summary>
    /// Records whether the client changed pitch or time, so ResetPitch writes pitch 1 only after
    /// sync has touched the source.
    /// </summary>
    private static bool _pitchTouched;

    private static void ResetPitch()
    {
        if (!_pitchTouched) return;
        _pitchTouched = false;
        try
        {
            AudioSource s = MusicMan.instance != null
                ? GetMusicSource(MusicMan.instance)
                : null;
            if (s != null) s.pitch = 1f;
        }
        catch
        {
        }
    }

    private static void ClientTick()
    {
        try
        {
            // Leaving sync, such as after a biome change or a stale state, restores normal pitch.
            if (!SyncActive())
            {
                ResetPitch();
                return;
            }

            MusicMan manager = MusicMan.instance;
            if (manager == null) return;

            AudioSource source = GetMusicSource(manager);
            if (source == null) return;

            object music = FindMusic(manager, _hostTrack);
            if (music == null) return;

            object current = GetCurrentMusic(manager);
            // The game is playing another track: ask for the host's track at most once per 1.5 s,
            // then wait for a later tick to align position.
            if (GetMusicName(current) != _hostTrack)
            {
                if (Time.unscaledTime >= _nextStart)
                {
                    _nextStart = Time.unscaledTime + StartCooldown;
                    StartMusicOnManager(manager, music, _hostTrack);
                }
                return;
            }

            // While the host is stopped, pitch is restored and local playback is left alone.
            if (!_hostPlaying)
            {
                ResetPitch();
                return;
            }

            IList clips = GetMember(music, "m_clips") as IList;
            AudioClip clip = null;
            // A host clip index of -1 or out of range skips alignment.
            if (clips != null && _hostClip >= 0 && _hostClip < clips.Count)
                clip = clips[_hostClip] as AudioClip;
            if (clip == null || clip.length <= 0f) return;

            // With _t0 87.5 and Now 330, expected is 242.5; on a looping 120 s clip this wraps to
            // 2.5.
            double expected = Now() - _t0;
            float len = clip.length;
            if (source.loop)
            {
                expected %= len;
                if (expected < 0) expected += len;
            }
            else
            {
                // Skips alignment within 0.05 s of the end, and clamps negative values to the
                // start.
                if (expected >= len - 0.05) return; // host has already finished
                if (expected < 0) expected = 0;
            }

            // A different clip is switched in and started at the expected position at normal
            // pitch.
            if (source.clip != clip)
            {
                source.clip = clip;
                source.pitch = 1f;
                source.time = (float)expected;
                source.Play();
                return;
            }

            if (!source.isPlaying)
            {
                source.time = (float)expected;
                source.Play();
                return;
            }

            // With a loop length of 120, expected 1 and source.time 119 give 1 - 119 = -118, which
            // wraps to +2, so the local track is 2 s behind.
            float drift = (float)expected - source.time;
            if (source.loop)
            {
                // shortest signed distance on the loop circle
                if (drift > len * 0.5f) drift -= len;
                else if (drift < -len * 0.5f) drift += len;
            }

            float abs = Mathf.Abs(drift);
            // A drift of 0.7 s exceeds 0.5 and seeks directly, clamped short of the clip end.
            if (abs > HardSeekThreshold)
            {
                // jump / clock break
                source.time = Mathf.Clamp((float)expected, 0f, len - 0.05f);
                source.pitch = 1f;
                _pitchTouched = true;
                return;
            }

            float target = 1f;
            // Drift within 0.02 s targets pitch 1 and lets earlier correction wind down.
            if (abs > DriftDeadzone)
            {
                // behind(+)/ahead(-) -> pitch up/down: converges without
                // ever seeking on normal drift
                target = 1f + Mathf.Clamp(drift * PitchGain,
                    -MaxPitchOffset, MaxPitchOffset);
            }
            // A step of 0.005 per 0.1 s tick reaches the full 0.02 offset in 4 ticks, which avoids
            // audible jumps in pitch.
            source.pitch = Mathf.MoveTowards(source.pitch, target, 0.005f);
            _pitchTouched = true;
        }
        catch (Exception e)
        {
            _instance?.Logger.LogWarning("Apply failed: " + e.Message);
        }
    }
}

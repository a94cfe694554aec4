// The start: does the part of BepInEx, the engine and the game around the plug-in, as two peers
// in turn on one clock: first the host, then a client of it.
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Plays BepInEx, engine and game around the plug-in: a host peer, then a client of it, on one
/// shared clock.
/// </summary>
public static class Example
{
    private const long HostId = 1;
    /// <summary>
    /// One plug-in instance serves both peers, so Game swaps the game singletons under it without
    /// making a new plug-in.
    /// </summary>
    private static readonly BiomeMusicSync Plugin = new BiomeMusicSync();

    public static void Main()
    {
        Call("Awake");

        Console.WriteLine("-- host");
        MusicMan host = Game(true);
        host.StartMusic("forest");
        // The host plays the second forest clip at 42 s, so the package carries clip 1 and a
        // position near 42.
        host.m_musicSource.clip = host.m_music[0].m_clips[1];
        host.m_musicSource.time = 42f;
        for (int i = 0; i < 12; i++) Frame();
        foreach (var (target, _, data) in ZRoutedRpc.instance.m_sent)
        {
            ZPackage p = new ZPackage(data);
            // Fields are read in the order they were written: biome, track, clip, playing, send
            // time, position.
            Console.WriteLine($"sent to {target}: biome {p.ReadString()}, track {p.ReadString()}, clip {p.ReadInt()}, " +
                $"playing {p.ReadBool()}, at {p.ReadDouble():F2} s, position {p.ReadDouble():F2}");
        }
        // The newest package is replayed on the client as if it came from the host.
        var (_, method, last) = ZRoutedRpc.instance.m_sent[^1];

        Console.WriteLine("-- client");
        MusicMan client = Game(false);
        client.StartMusic("plains");
        // One update on the client's fresh routed RPC comes before the host's package is
        // delivered.
        Frame();
        ZRoutedRpc.instance.Receive(HostId, method, last);
        Show("the host's package arrives", 4);
        client.StartMusic("plains");
        Show("the game asks for plains", 3);
        // 0.3 s behind is corrected by raising the pitch, not by seeking.
        client.m_musicSource.time -= 0.3f;
        Show("the source falls 0.3 s behind", 4);
        // Outside the host's biome the client lets go of the host track.
        Player.m_localPlayer.m_biome = Biome.Meadows;
        Show("the player walks into the meadows", 2);
        client.StartMusic("plains");
        Show("the game asks for plains", 2);
    }

    private static MusicMan Game(bool isServer)
    {
        // The client only listens to its server peer, so that peer's id must equal the id the
        // package is received from.
        ZNet.instance = new ZNet { m_isServer = isServer, m_serverPeer = isServer ? null : new ZNetPeer { m_uid = HostId } };
        ZRoutedRpc.instance = new ZRoutedRpc();
        Player.m_localPlayer = new Player { m_biome = Biome.BlackForest };
        MusicMan music = MusicMan.instance = new MusicMan();
        music.m_music.Add(new MusicMan.NamedMusic { m_name = "forest", m_clips = new[] { new AudioClip { length = 90f }, new AudioClip { length = 120f } } });
        music.m_music.Add(new MusicMan.NamedMusic { m_name = "plains", m_clips = new[] { new AudioClip { length = 100f } } });
        return music;
    }

    private static void Show(string what, int frames)
    {
        Console.WriteLine(what + ":");
        for (int i = 0; i < frames; i++)
        {
            Frame();
            MusicMan music = MusicMan.instance;
            AudioSource source = music.m_musicSource;
            Console.WriteLine($"  {music.m_currentMusic.m_name}, clip {Array.IndexOf(music.m_currentMusic.m_clips, source.clip)}, " +
                $"position {source.time:F2}, pitch {source.pitch:F3}");
        }
    }

    // One frame: the clock moves on, the sound device plays the source, the plug-in updates.
    private static void Frame()
    {
        // Packages are stamped with this unscaled clock.
        Time.unscaledTimeAsDouble += 0.1;
        AudioSource source = MusicMan.instance.m_musicSource;
        // The source only moves while playing, scaled by pitch: at pitch 1.02 a frame gains 0.002
        // s on the host.
        if (source.isPlaying) source.time += 0.1f * source.pitch;
        Call("Update");
    }

    /// <summary>
    /// Awake and Update are private instance methods, so they are reached by reflection.
    /// </summary>
    private static void Call(string name) =>
        typeof(BiomeMusicSync).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
}

using System;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does what BepInEx, the engine and the game do around the plug-in. Each test is a new session of
// one peer, a client of HostId until it says otherwise, on a clock that only moves on.
public abstract class Harness
{
    protected const string RpcName = "Velveren_BiomeMusicSync_State_v4";
    protected const long HostId = 7;
    protected const float Step = 0.125f;
    private static readonly BiomeMusicSync Plugin = Call(new BiomeMusicSync(), "Awake");

    protected readonly MusicMan Music = MusicMan.instance = new MusicMan();
    protected readonly MusicMan.NamedMusic Forest = Track("forest", 2);
    protected readonly MusicMan.NamedMusic Plains = Track("plains", 1);
    private double _hostStart;

    protected Harness()
    {
        Time.unscaledTimeAsDouble = Math.Floor(Time.unscaledTimeAsDouble) + 10;
        Music.m_music.AddRange(new[] { Forest, Plains });
        Player.m_localPlayer = new Player { m_biome = Biome.BlackForest };
        ZNet.instance = new ZNet { m_serverPeer = new ZNetPeer { m_uid = HostId } };
        ZRoutedRpc.instance = new ZRoutedRpc();
        Frames(1);
    }

    protected AudioSource Source => Music.m_musicSource;

    // Where the host's clip is now, by the last package handed in.
    protected double HostPosition => Time.unscaledTimeAsDouble - _hostStart;

    protected static MusicMan.NamedMusic Track(string name, int clips)
    {
        MusicMan.NamedMusic music = new MusicMan.NamedMusic { m_name = name, m_clips = new AudioClip[clips] };
        for (int i = 0; i < clips; i++) music.m_clips[i] = new AudioClip { length = 60f };
        return music;
    }

    // Each frame: the clock moves on, the sound device plays the source, the plug-in updates.
    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.unscaledTimeAsDouble += Step;
            AudioSource source = MusicMan.instance.m_musicSource;
            if (source.isPlaying) source.time += Step * source.pitch;
            Call(Plugin, "Update");
        }
    }

    protected void Receive(long sender, string track = "forest", int clip = 1, double position = 10,
        bool playing = true, string biome = "BlackForest")
    {
        _hostStart = Time.unscaledTimeAsDouble - position;
        ZPackage package = new ZPackage();
        package.Write(biome);
        package.Write(track);
        package.Write(clip);
        package.Write(playing);
        package.Write(Time.unscaledTimeAsDouble);
        package.Write(position);
        ZRoutedRpc.instance.Receive(sender, RpcName, package.GetArray());
    }

    // The game plays its own track; the host's package arrives and the client follows it.
    protected void Follow(double position = 10)
    {
        Music.StartMusic(Plains);
        Receive(HostId, position: position);
        Frames(2);
    }

    private static BiomeMusicSync Call(BiomeMusicSync plugin, string method)
    {
        typeof(BiomeMusicSync).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(plugin, null);
        return plugin;
    }
}

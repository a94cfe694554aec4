// Stand-in for the game and its network, which are not rebuilt: only the members the plug-in
// calls, by name or by reflection. There is no network here: one process is one peer, and what it
// sends is kept on the routed RPC instance.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum Biome
{
    Meadows,
    BlackForest
}

public class Player
{
    public static Player m_localPlayer;
    public Biome m_biome;

    public Biome GetCurrentBiome() => m_biome;
}

public class MusicMan
{
    public static MusicMan instance;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public NamedMusic m_currentMusic;
    public AudioSource m_musicSource = new AudioSource();

    public class NamedMusic
    {
        public string m_name;
        public AudioClip[] m_clips;
    }

    public void StartMusic(NamedMusic music) => Play(music);

    public void StartMusic(string name) => Play(m_music.Find(m => m.m_name == name));

    // Makes the track current and plays its first clip from the start, unless it already is.
    private void Play(NamedMusic music)
    {
        if (m_currentMusic == music) return;
        m_currentMusic = music;
        m_musicSource.clip = music.m_clips[0];
        m_musicSource.time = 0f;
        m_musicSource.Play();
    }
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public ZNetPeer m_serverPeer; // none on the server

    public bool IsServer() => m_isServer;

    // The clock that host and clients share: one process, one clock.
    public double GetTimeSeconds() => Time.unscaledTimeAsDouble;

    public ZNetPeer GetServerPeer() => m_serverPeer;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long m_serverPeerID;
    public List<(long target, string method, byte[] data)> m_sent = new List<(long, string, byte[])>();
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> handler) => m_handlers[name] = handler;

    public void InvokeRoutedRPC(long target, string method, params object[] parameters) =>
        m_sent.Add((target, method, ((ZPackage)parameters[0]).GetArray()));

    // Hands a package arriving from sender to the handler registered under its name.
    public void Receive(long sender, string method, byte[] data) =>
        m_handlers[method].DynamicInvoke(sender, new ZPackage(data));

    public long GetServerPeerID() => m_serverPeerID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public double ReadDouble() => m_reader.ReadDouble();
    public byte[] GetArray() => m_stream.ToArray();
}

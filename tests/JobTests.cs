using System.Linq;
using HarmonyLib;
using Xunit;

public class JobTests : Harness
{
    [Fact]
    public void LoadPatchesBothStartMusicMethods()
    {
        // Both StartMusic overloads, by track object and by name, must carry the prefix.
        var methods = typeof(MusicMan).GetMethods().Where(m => m.Name == "StartMusic").ToList();
        Assert.Equal(2, methods.Count);
        foreach (var method in methods)
            Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.PatchMethod.Name == "StartMusicPrefix");
    }

    [Fact]
    public void HostBroadcastsItsMusicThenOnlyOnChangeOrHeartbeat()
    {
        // The host is the server and has no server peer.
        ZNet.instance.m_isServer = true;
        ZNet.instance.m_serverPeer = null;
        Music.StartMusic(Forest);
        Source.clip = Forest.m_clips[1];
        Source.time = 20f;
        Frames(1);

        var (target, method, data) = Assert.Single(ZRoutedRpc.instance.m_sent);
        // Target 0 addresses every peer.
        Assert.Equal(0L, target);
        Assert.Equal(RpcName, method);
        ZPackage package = new ZPackage(data);
        Assert.Equal("BlackForest", package.ReadString());
        Assert.Equal("forest", package.ReadString());
        Assert.Equal(1, package.ReadInt());
        Assert.True(package.ReadBool());
        Assert.Equal(UnityEngine.Time.unscaledTimeAsDouble, package.ReadDouble());
        // The position is read after one frame of play.
        Assert.Equal(20 + Step, package.ReadDouble(), 3);

        // Nothing is sent while nothing changes. A clip change sends on the next frame, and the
        // eighth frame after a send sends again.
        Frames(6);
        Assert.Single(ZRoutedRpc.instance.m_sent);
        Source.clip = Forest.m_clips[0];
        Frames(1);
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count);
        Frames(7);
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count);
        Frames(1);
        Assert.Equal(3, ZRoutedRpc.instance.m_sent.Count);
    }

    [Fact]
    public void ClientStartsHostTrackThenItsClipAtHostPosition()
    {
        Music.StartMusic(Plains);
        // The first frame starts the host's track, which begins on its first clip. The next frame
        // switches to the host's clip at the host's position.
        Receive(HostId);
        Frames(1);
        Assert.Same(Forest, Music.m_currentMusic);
        Assert.Same(Forest.m_clips[0], Source.clip);

        Frames(1);
        Assert.Same(Forest.m_clips[1], Source.clip);
        Assert.Equal(HostPosition, Source.time, 3);
        Assert.True(Source.isPlaying);

        // A stopped source is started again at the host's position.
        Source.isPlaying = false;
        Frames(1);
        Assert.True(Source.isPlaying);
        Assert.Equal(HostPosition, Source.time, 3);
    }

    [Fact]
    public void DriftIsCorrectedByPitchThenBySeeking()
    {
        Follow();
        Source.time -= 0.3f;
        Frames(1);
        // After one frame 0.3 s behind the pitch is 1.005, four frames later 1.02. One more second
        // behind and the client seeks instead, with pitch back at 1.
        Assert.Equal(1.005f, Source.pitch, 4);
        Frames(4);
        Assert.Equal(1.02f, Source.pitch, 4);

        Source.time -= 1f;
        Frames(1);
        Assert.Equal(1f, Source.pitch);
        Assert.Equal(HostPosition, Source.time, 3);
    }

    [Fact]
    public void GameRequestsPlayTheHostTrackWhileInSync()
    {
        Follow();
        // Requests by object and by name are both held to the host track.
        Music.StartMusic(Plains);
        Assert.Same(Forest, Music.m_currentMusic);
        Music.StartMusic("plains");
        Assert.Same(Forest, Music.m_currentMusic);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SyncReleasesInAnotherBiomeOrOnStaleState(bool stale)
    {
        Follow();
        Source.time -= 0.3f;
        Frames(1);
        Assert.NotEqual(1f, Source.pitch);

        // The hold ends in another biome or after 34 frames without a package.
        if (stale) Frames(33);
        else Player.m_localPlayer.m_biome = Biome.Meadows;
        Frames(1);
        Assert.Equal(1f, Source.pitch);
        Music.StartMusic(Plains);
        Assert.Same(Plains, Music.m_currentMusic);
    }
}

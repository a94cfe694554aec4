using Xunit;

public class RuleTests : Harness
{
    [Fact]
    public void OnlyTheServerIsHeard()
    {
        // A package that arrives while this peer is the server is dropped, not kept for later.
        ZNet.instance.m_isServer = true;
        Music.StartMusic(Plains);
        Receive(HostId);
        ZNet.instance.m_isServer = false;
        Frames(1);
        Assert.Same(Plains, Music.m_currentMusic);

        Receive(99);
        Frames(1);
        Assert.Same(Plains, Music.m_currentMusic);

        // Without a server peer, the routed RPC's server peer id decides whom to hear.
        ZNet.instance.m_serverPeer = null;
        ZRoutedRpc.instance.m_serverPeerID = HostId;
        Receive(99);
        Frames(1);
        Assert.Same(Plains, Music.m_currentMusic);
        Receive(HostId);
        Frames(1);
        Assert.Same(Forest, Music.m_currentMusic);
    }

    [Fact]
    public void StartEstimateIsReplacedOnChangeOrJumpElseBlended()
    {
        Follow();
        double before = HostPosition;
        // A report 0.5 s off the estimate only moves it 0.1 s.
        Receive(HostId, position: HostPosition + 0.5);
        Source.time += 5f;
        Frames(1);
        Assert.Equal(before + Step + 0.1, Source.time, 3);

        // A report far from the estimate, or one with another clip, replaces it, and the seek
        // lands on the reported position.
        Receive(HostId, position: 30);
        Source.time += 5f;
        Frames(1);
        Assert.Equal(HostPosition, Source.time, 3);

        Receive(HostId, clip: 0, position: HostPosition + 0.5);
        Frames(1);
        Assert.Same(Forest.m_clips[0], Source.clip);
        Assert.Equal(HostPosition, Source.time, 3);
    }

    [Fact]
    public void HostTrackStartsAtMostOncePerCooldown()
    {
        Follow();
        // After the game switches away, the host track comes back on the eleventh frame, not
        // sooner.
        Music.m_currentMusic = Plains;
        Frames(10);
        Assert.Same(Plains, Music.m_currentMusic);
        Frames(1);
        Assert.Same(Forest, Music.m_currentMusic);
    }

    [Fact]
    public void LoopingClipsWrapAndTakeTheShorterWay()
    {
        // On a looping clip the position wraps, and drift is measured the short way across the
        // loop point.
        Source.loop = true;
        Follow(130);
        Assert.Equal(HostPosition - 120, Source.time, 3);

        Receive(HostId, position: 0.1);
        Source.time = 59.8f;
        Frames(1);
        Assert.Equal(59.8f + Step, Source.time, 3);
        Assert.Equal(1.005f, Source.pitch, 4);

        Receive(HostId, position: 59.7);
        Source.time = 0.1f;
        Frames(1);
        Assert.InRange(Source.time, 0.2f, 0.3f);
    }

    [Fact]
    public void SmallDriftKeepsPitchAndAnEndingClipIsLeftAlone()
    {
        Follow();
        // 0.015 s of drift leaves the pitch alone.
        Source.time -= 0.015f;
        Frames(1);
        Assert.Equal(1f, Source.pitch);

        float time = Source.time;
        // A host position of 59.9 s is not sought to; the source plays on.
        Receive(HostId, position: 59.9);
        Frames(1);
        Assert.Equal(time + Step, Source.time, 3);
    }

    [Fact]
    public void HostPausedResetsPitchWithoutSeeking()
    {
        Follow();
        Source.time -= 0.3f;
        Frames(1);
        Receive(HostId, position: HostPosition, playing: false);
        float time = Source.time;
        // Updates run after the source moves, so this frame still plays at 1.005 before the pitch
        // drops to 1.
        Frames(1);
        Assert.Equal(1f, Source.pitch);
        Assert.Equal(time + 1.005f * Step, Source.time, 4);
    }

    [Fact]
    public void NewSessionRegistersAgainAndSendsInFull()
    {
        ZNet.instance.m_isServer = true;
        Music.StartMusic(Forest);
        Frames(1);
        // A new routed RPC makes the plug-in register again and send a full package on the next
        // frame.
        ZRoutedRpc.instance = new ZRoutedRpc();
        Frames(1);
        Assert.Single(ZRoutedRpc.instance.m_sent);

        ZNet.instance.m_isServer = false;
        Music.StartMusic(Plains);
        Receive(HostId);
        Frames(1);
        Assert.Same(Forest, Music.m_currentMusic);
    }

    [Fact]
    public void PrefixKeepsRequestsThatNameTheHostTrack()
    {
        // A request for a track with the host track's name passes even when it is another object.
        MusicMan.NamedMusic other = Track("forest", 2);
        Music.m_music.Add(other);
        Follow();
        Music.StartMusic(other);
        Assert.Same(other, Music.m_currentMusic);
    }
}

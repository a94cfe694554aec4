// Stand-in for the Unity engine, which is not rebuilt: only the members the plug-in calls.
// The clock is advanced by whoever runs the frames; nothing plays sound.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class AudioClip
    {
        public float length;
    }

    public class AudioSource
    {
        public AudioClip clip;
        public float time;
        public float pitch = 1f;
        public bool loop;
        public bool isPlaying;

        public void Play()
        {
            isPlaying = true;
        }
    }

    public static class Time
    {
        public static double unscaledTimeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }
}

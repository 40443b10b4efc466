// Stand-in for the Wwise sound engine: posted events are kept (name, emitter, playing id); nothing is played.
using System.Collections.Generic;
using UnityEngine;

public class AkGameObj : MonoBehaviour { }

public enum AkCurveInterpolation { AkCurveInterpolation_Linear = 4 }

public static class AkSoundEngine
{
    static uint nextId;
    public static readonly List<(uint id, string name, GameObject gameObject)> Posted = new List<(uint, string, GameObject)>();
    public static readonly List<uint> Stopped = new List<uint>();

    // A new playing id (from 1 up) for each event posted on a live object; 0 otherwise.
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (!in_gameObjectID) return 0;
        Posted.Add((++nextId, in_pszEventName, in_gameObjectID));
        return nextId;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration,
        AkCurveInterpolation in_eFadeCurve = AkCurveInterpolation.AkCurveInterpolation_Linear)
    { Stopped.Add(in_playingID); }
}

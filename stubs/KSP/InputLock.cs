// Stand-in of KSP's InputLockManager, ControlTypes and HighLogic, for running the plug-in without the game.
using System.Collections.Generic;
using UnityEngine;

public enum ControlTypes
{
    ALLBUTCAMERAS
}

public static class InputLockManager
{
    private static readonly Dictionary<string, ControlTypes> locks = new Dictionary<string, ControlTypes>();

    // Host: the locks set, by id.
    public static IReadOnlyDictionary<string, ControlTypes> Locks => locks;

    public static void SetControlLock(ControlTypes controlTypes, string lockId)
    {
        locks[lockId] = controlTypes;
    }

    public static void RemoveControlLock(string lockId)
    {
        locks.Remove(lockId);
    }

    internal static void Reset()
    {
        locks.Clear();
    }
}

public static class HighLogic
{
    public static GUISkin Skin { get; } = new GUISkin();
}

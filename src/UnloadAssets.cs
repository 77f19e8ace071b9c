/*
 * Runs unused-asset unloads one at a time. A call while one is in flight only sets a flag. On
 * completion, the callback forces a GC, clears the operation and reruns once if the flag was set.
 */
using System;
using UnityEngine;

public class UnloadAssets
{
    public static void UnloadUnusedAssetsAndTriggerGarbageCollection()
    {
        if (UnloadAssets._ao != null)
        {
            // Any number of calls during one unload collapse into a single rerun.
            UnloadAssets.triggerAgain = true;
            return;
        }
        UnloadAssets._ao = Resources.UnloadUnusedAssets();
        UnloadAssets._ao.completed += UnloadAssets.DoGCAndRetrigger;
    }

    private static void DoGCAndRetrigger(AsyncOperation ao)
    {
        GC.Collect();
        UnloadAssets._ao = null;
        if (UnloadAssets.triggerAgain)
        {
            UnloadAssets.triggerAgain = false;
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }
    }

    private static bool triggerAgain;

    private static AsyncOperation _ao;
}

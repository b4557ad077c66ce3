using System;
using System.Collections.Generic;
using System.Diagnostics;
using L47R;
using Mv5;
using x4Aw;

namespace vBR;

/// <summary>
///     Cache the process items to prevent repeated lookups
/// </summary>
public static class HBg
{
    /// <summary>
    ///     The logger
    /// </summary>
    private static readonly R4AV Logger = new R4AV("29VVX");

    /// <summary>
    ///     List of process items we have cached
    /// </summary>
    private static readonly Dictionary<int, uvS> processItems = new Dictionary<int, uvS>();

    /// <summary>
    ///     Gets (and caches) the process from the cache
    /// </summary>
    /// <param name="process"><see cref="Process" /> object for which the process info is required</param>
    public static uvS nBn(Process process)
    {
        try
        {
            // Keyed only by process id, and a cached entry is returned without checking that it is
            // the same process. Entries stay until cB3 removes them.
            if (processItems.ContainsKey(process.Id)) return processItems[process.Id];

            var processItem = new uvS(process);
            processItems.Add(process.Id, processItem);
            return processItem;
        }
        catch (Exception ex)
        {
            // Any failure, including a null process or one that has exited, yields null instead of
            // an exception.
            Logger.r43X($"Failed to get process item. {ex}", false);
            return null;
        }
    }

    /// <summary>
    ///     Gets (and caches) the process from the cache
    /// </summary>
    /// <param name="hWnd">Window handle for which the <see cref="uvS" /> is required</param>
    public static uvS KBA(nint hWnd)
    {
        try
        {
            // Failures in the lookup by window are caught here too, so callers get null.
            var process = K47g.u47N(hWnd);
            return nBn(process);
        }
        catch (Exception ex)
        {
            Logger.r43X($"Failed to get process item by hwnd. {ex}", false);
            return null;
        }
    }

    /// <summary>
    ///     Removes an item from cache
    /// </summary>
    /// <param name="processItem">The item to remove</param>
    public static void cB3(uvS processItem)
    {
        // Removing an id that is not in the cache does nothing.
        if (processItems.ContainsKey(processItem.pvG())) processItems.Remove(processItem.pvG());
    }
}

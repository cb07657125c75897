using System;
using System.Collections.Generic;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Profiles;

/// <summary>
/// Layer name to process-rule index bindings in layers.json, one set per user. Keys ignore case,
/// as Rhino's own layer-name comparison does. The index is the rule's position in
/// LaserSettings.ColorRules; readers range-check it, so a stale index is harmless.
/// </summary>
internal sealed class LayerProcessStore
{
    private static string FilePath => UserDataFile.PathFor("layers.json");

    private readonly Dictionary<string, int> _bindings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or unreadable file gives no bindings.
    /// </summary>
    public LayerProcessStore()
    {
        if (UserDataFile.TryRead(FilePath, out Dictionary<string, int> stored))
            foreach (KeyValuePair<string, int> pair in stored)
                if (!string.IsNullOrWhiteSpace(pair.Key))
                    _bindings[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Persists at once, because nothing calls a Save. A blank layer name is ignored.
    /// </summary>
    public void Set(string layerName, int processIndex)
    {
        if (string.IsNullOrWhiteSpace(layerName)) return;
        _bindings[layerName] = processIndex;
        UserDataFile.TryWrite(FilePath, _bindings);
    }

    /// <summary>
    /// True when a binding was removed; the file is only rewritten then.
    /// </summary>
    public bool Remove(string layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName) || !_bindings.Remove(layerName)) return false;
        UserDataFile.TryWrite(FilePath, _bindings);
        return true;
    }

    public bool TryGet(string layerName, out int processIndex)
    {
        // TryGetValue would report 0 for a miss; -1 cannot be mistaken for the first rule.
        if (!string.IsNullOrWhiteSpace(layerName) && _bindings.TryGetValue(layerName, out processIndex)) return true;
        processIndex = -1;
        return false;
    }
}

using System.Collections.Generic;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Profiles;

/// <summary>
/// Material presets in materials.json. The panel adds to Items itself and then calls Save, so the
/// list is handed out as it is; duplicate names are allowed, as the panel does not check them.
/// </summary>
internal sealed class MaterialPresetStore
{
    private static string FilePath => UserDataFile.PathFor("materials.json");

    public List<MaterialPreset> Items { get; } = new List<MaterialPreset>();

    /// <summary>
    /// A missing or unreadable file gives an empty list.
    /// </summary>
    public MaterialPresetStore()
    {
        if (UserDataFile.TryRead(FilePath, out List<MaterialPreset> stored))
            Items.AddRange(stored.FindAll(p => p != null));
    }

    /// <summary>
    /// Never throws; a failed write is logged.
    /// </summary>
    public void Save()
    {
        UserDataFile.TryWrite(FilePath, Items);
    }
}

using System;
using System.Collections.Generic;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Profiles;

/// <summary>
/// Machine profiles in machines.json. Nothing calls a Save, so every successful Add, Update and
/// DeleteAt writes the file itself. Names are unique, compared trimmed and ignoring case, the
/// same way the panel decides which profile is loaded.
/// </summary>
internal sealed class MachineProfileStore
{
    private static string FilePath => UserDataFile.PathFor("machines.json");

    private readonly List<MachineProfile> _items = new List<MachineProfile>();

    /// <summary>
    /// Read-only so that every change goes through the methods that validate and persist.
    /// </summary>
    public IReadOnlyList<MachineProfile> Items => _items;

    /// <summary>
    /// A missing or unreadable file gives an empty list. Blank-named entries from a hand-edited
    /// file are dropped, since they could never be selected by name.
    /// </summary>
    public MachineProfileStore()
    {
        if (UserDataFile.TryRead(FilePath, out List<MachineProfile> stored))
        {
            foreach (MachineProfile p in stored)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.Name) || FindIndexByName(p.Name) >= 0) continue;
                p.Name = p.Name.Trim();
                _items.Add(p);
            }
        }
    }

    /// <summary>
    /// Index of the profile with this name, or -1; null or blank never matches.
    /// </summary>
    public int FindIndexByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        string key = name.Trim();
        for (int i = 0; i < _items.Count; i++)
            if (string.Equals((_items[i].Name ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    public bool Add(MachineProfile profile, out string message)
    {
        if (!CheckProfile(profile, -1, out message)) return false;
        profile.Name = profile.Name.Trim();
        _items.Add(profile);
        message = Persist("Machine profile '" + profile.Name + "' added.");
        return true;
    }

    /// <summary>
    /// Replaces the profile at index. A rename is allowed as long as no other profile has the
    /// new name.
    /// </summary>
    public bool Update(int index, MachineProfile profile, out string message)
    {
        if (index < 0 || index >= _items.Count)
        {
            message = "The selected machine profile no longer exists.";
            return false;
        }
        if (!CheckProfile(profile, index, out message)) return false;
        profile.Name = profile.Name.Trim();
        _items[index] = profile;
        message = Persist("Machine profile '" + profile.Name + "' saved.");
        return true;
    }

    /// <summary>
    /// Deleting the last profile is allowed; an empty store is a normal state.
    /// </summary>
    public bool DeleteAt(int index, out string message)
    {
        if (index < 0 || index >= _items.Count)
        {
            message = "The selected machine profile no longer exists.";
            return false;
        }
        string name = _items[index].Name;
        _items.RemoveAt(index);
        message = Persist("Machine profile '" + name + "' deleted.");
        return true;
    }

    /// <summary>
    /// ownIndex is the slot being replaced, so an update may keep its own name.
    /// </summary>
    private bool CheckProfile(MachineProfile profile, int ownIndex, out string message)
    {
        if (profile == null)
        {
            message = "No machine profile was given.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            message = "Enter a name for the machine profile.";
            return false;
        }
        int existing = FindIndexByName(profile.Name);
        if (existing >= 0 && existing != ownIndex)
        {
            message = "A machine profile named '" + _items[existing].Name + "' already exists. Choose another name.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The change stays in memory even when the write fails; the message says so instead of
    /// pretending the profile was saved.
    /// </summary>
    private string Persist(string success)
    {
        return UserDataFile.TryWrite(FilePath, _items)
            ? success
            : success + " It could not be written to disk and lasts only until Rhino closes; see the log.";
    }
}

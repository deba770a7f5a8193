// Stand-in for Valheim (assembly_utils helpers: hashing, file sources, save flags, synced lists), not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class StringExtensionMethods
{
    // Two interleaved djb2-style hashes over the even and odd characters, combined at the end.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int even = 5381, odd = 5381;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                even = ((even << 5) + even) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                odd = ((odd << 5) + odd) ^ str[i + 1];
            }
            return even + odd * 1566083941;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local
    }
}

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    DisableSaving = 1
}

public static class SaveSystem
{
    // Plain session: nothing set, saving is allowed. A host or test may set flags.
    public static SaveSystemSessionFlags SessionFlags = SaveSystemSessionFlags.None;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (SessionFlags & flag) != 0;
}

// A list of ids kept in a text file (one per line, '//' starts a comment); re-read when the file changes.
public class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();
    private (DateTime, long) m_stamp = (DateTime.MinValue, -1);

    public SyncedList(string path, string description)
    {
        m_path = path;
        try
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!File.Exists(path) && Directory.Exists(dir)) File.WriteAllText(path, "// " + description + Environment.NewLine);
        }
        catch (IOException) { }
        Reload();
    }

    public bool Contains(string id)
    {
        Reload();
        return !string.IsNullOrEmpty(id) && m_list.Contains(id.Trim());
    }

    private void Reload()
    {
        var info = new FileInfo(m_path);
        var stamp = info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1L);
        if (stamp == m_stamp) return;
        m_stamp = stamp;
        m_list.Clear();
        if (!info.Exists) return;
        try
        {
            m_list.AddRange(File.ReadAllLines(m_path).Select(l => l.Trim())
                .Where(l => l.Length != 0 && !l.StartsWith("//")));
        }
        catch (IOException) { m_stamp = (DateTime.MinValue, -1); }
    }
}

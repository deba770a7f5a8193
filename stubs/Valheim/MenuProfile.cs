// Stand-in for Valheim (PlayerProfile: the character file), not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

// A character file "<filename>.fch" in SaveFolder: int version, string name, int length + player data bytes.
public class PlayerProfile
{
    private const int Version = 1;
    /// <summary>
    /// The save folder here defaults to the working directory, whereas the game keeps character
    /// files in a characters folder under Unity's persistent data path.
    /// </summary>
    public static string SaveFolder = Directory.GetCurrentDirectory();   // host sets it (--save DIR)

    private readonly string m_filename;
    public FileHelpers.FileSource m_fileSource;
    private string m_playerName = "";
    public byte[] m_playerData;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name ?? "";
    public string GetPath() => Path.Combine(SaveFolder, m_filename + ".fch");

    public bool Save() => SavePlayerToDisk();

    public bool SavePlayerToDisk()
    {
        if (m_filename.Length == 0 || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableSaving)) return false;
        Directory.CreateDirectory(SaveFolder);
        string path = GetPath(), temp = path + ".new";
        using (var writer = new BinaryWriter(File.Create(temp), Encoding.UTF8))
        {
            // Only the version, the name and the player data bytes are written here, whereas the
            // game's character file also holds per-world data, such as spawn points, and the
            // player's stats.
            writer.Write(Version);
            writer.Write(m_playerName);
            byte[] data = m_playerData ?? Array.Empty<byte>();
            writer.Write(data.Length);
            writer.Write(data);
        }
        File.Move(temp, path, true);
        return true;
    }

    public bool Load()
    {
        string path = GetPath();
        if (m_filename.Length == 0 || !File.Exists(path)) return false;
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                if (reader.ReadInt32() != Version) return false;
                string name = reader.ReadString();
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                if (data.Length != length) return false;
                m_playerName = name;
                m_playerData = length == 0 ? null : data;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            System.Console.Error.WriteLine("[PlayerProfile] cannot load " + path + ": " + ex.Message);
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var profiles = new List<PlayerProfile>();
        if (!Directory.Exists(SaveFolder)) return profiles;
        foreach (string file in Directory.GetFiles(SaveFolder, "*.fch"))
        {
            var profile = new PlayerProfile(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local);
            if (profile.Load()) profiles.Add(profile);
        }
        profiles.Sort((a, b) => string.Compare(a.GetName(), b.GetName(), StringComparison.OrdinalIgnoreCase));
        return profiles;
    }
}

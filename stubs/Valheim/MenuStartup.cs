// Stand-in for Valheim (FejdStartup: the main menu's character selection and creation), not the real game.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    // Set by Start; the host then enters the world with it.
    public static PlayerProfile StartedProfile;

    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;
    public bool m_creatingCharacter;
    /// <summary>
    /// The new name is a plain public field here, whereas the game reads it from an input field in
    /// its menu UI.
    /// </summary>
    public string m_newCharacterName = "";   // the creation screen's name box
    public string m_newCharacterError = "";  // why the last Create was refused, "" if it was not
    private Player m_previewPlayer;

    private void Awake()
    {
        m_instance = this;
        StartedProfile = null;
        UpdateCharacterList();
    }

    private void OnDestroy()
    {
        ClearCharacterPreview();
        if (m_instance == this) m_instance = null;
    }

    public Player GetPreviewPlayer() => m_previewPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterList()
    {
        string selected = m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex].GetFilename() : null;
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        int index = m_profiles.FindIndex(p => p.GetFilename() == selected);
        m_profileIndex = index >= 0 ? index : Mathf.Clamp(m_profileIndex, 0, Mathf.Max(0, m_profiles.Count - 1));
        if (m_profiles.Count > 0) SetupCharacterPreview(m_profiles[m_profileIndex]);
        else ClearCharacterPreview();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectCharacter(int index)
    {
        if (index < 0 || index >= m_profiles.Count) return;
        m_profileIndex = index;
        SetupCharacterPreview(m_profiles[index]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        m_previewPlayer = PlayerSpawner.Create(profile?.GetName() ?? "", null, false);
        profile?.LoadPlayerData(m_previewPlayer);
    }

    private void ClearCharacterPreview()
    {
        if (m_previewPlayer != null) Destroy(m_previewPlayer.gameObject);
        m_previewPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterNew()
    {
        m_creatingCharacter = true;
        m_newCharacterName = "";
        m_newCharacterError = "";
        SetupCharacterPreview(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterDone()
    {
        string name = (m_newCharacterName ?? "").Trim();
        string filename = name.ToLowerInvariant();
        if (name.Length == 0) m_newCharacterError = "Enter a name.";
        else if (!name.All(char.IsLetter)) m_newCharacterError = "Only letters are allowed in a name.";
        else if (m_profiles.Any(p => string.Equals(p.GetName(), name, System.StringComparison.OrdinalIgnoreCase))
                 || File.Exists(Path.Combine(PlayerProfile.SaveFolder, filename + ".fch")))
            m_newCharacterError = "A character with this name already exists.";
        else m_newCharacterError = "";
        if (m_newCharacterError.Length != 0)
        {
            System.Console.WriteLine("[FejdStartup] " + m_newCharacterError);
            return;
        }
        var profile = new PlayerProfile(filename, FileHelpers.FileSource.Local);
        profile.SetName(name);
        profile.SavePlayerData(GetPreviewPlayer());
        profile.Save();
        m_creatingCharacter = false;
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_profileIndex = System.Math.Max(0, m_profiles.FindIndex(p => p.GetFilename() == filename));
        UpdateCharacterList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterCancel()
    {
        m_creatingCharacter = false;
        UpdateCharacterList();
    }

    // Start: remembers the profile for the host and closes the menu scene (at the end of this frame).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterStart()
    {
        if (m_creatingCharacter || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        StartedProfile = m_profiles[m_profileIndex];
        // Starting here only records the profile and destroys this object for the host to act on,
        // whereas the game goes on to load its main scene itself.
        Destroy(gameObject);
    }
}

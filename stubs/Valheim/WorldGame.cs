// Stand-in for Valheim (Game session, GameCamera, Hud), not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    public float m_respawnTimer = -1f;

    // Host hook: enters the world with this character (the session as ZNet.SetServer/SetServerHost chose, the camera,
    // the HUD, the player).
    public static Game StartWorld(PlayerProfile profile)
    {
        ObjectDB.Ensure();
        if (ZNet.instance == null)
            new GameObject("_ZNet").AddComponent<ZNet>();
        var go = new GameObject("_GameMain");
        Game game = go.AddComponent<Game>();
        game.m_playerProfile = profile;
        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        new GameObject("Hud").AddComponent<Hud>();
        game.SpawnPlayer();
        return game;
    }

    // Host hook: saves the character and tears the world down.
    public static void Logout()
    {
        Game game = instance;
        if (game == null)
            return;
        game.SavePlayerProfile(true, true);
        if (Player.m_localPlayer != null)
            DestroyImmediate(Player.m_localPlayer.gameObject);
        if (ZNet.instance != null)
        {
            ZNet.instance.SetLocalPlayer(null, ZDOID.None);
            DestroyImmediate(ZNet.instance.gameObject);
        }
        if (GameCamera.instance != null)
            DestroyImmediate(GameCamera.instance.gameObject);
        if (Hud.instance != null)
            DestroyImmediate(Hud.instance.gameObject);
        DestroyImmediate(game.gameObject);
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer()
    {
        string name = m_playerProfile.GetName();
        ZDO zdo = ZNet.instance.CreateZDO();
        Player player = PlayerSpawner.Create(name, zdo, true);
        m_playerProfile.LoadPlayerData(player);
        if (player.GetHealth() <= 0f)
            player.SetHealth(player.GetMaxHealth());
        ZNet.instance.SetLocalPlayer(name, zdo.m_uid);
        return player;
    }

    // Writes the local player into the profile; saveToDisk also writes the profile file.
    public void SavePlayerProfile(bool setLogoutPoint, bool saveToDisk)
    {
        if (m_playerProfile == null)
            return;
        if (Player.m_localPlayer != null)
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (saveToDisk)
            m_playerProfile.Save();
    }

    // After a death: saves, then spawns a fresh player when the delay is over.
    public void RequestRespawn(float delay)
    {
        SavePlayerProfile(false, true);
        m_respawnTimer = delay;
    }

    private void Update()
    {
        if (m_respawnTimer < 0f)
            return;
        m_respawnTimer -= Time.deltaTime;
        if (m_respawnTimer <= 0f && Player.m_localPlayer == null)
        {
            m_respawnTimer = -1f;
            SpawnPlayer();
        }
    }
}

// Third-person camera behind the local player's eye.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_minWaterDistance = 0.3f;
    public float m_cameraShake;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (Player.m_localPlayer == null)
            return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
        if (m_camera != null)
            m_camera.fieldOfView = m_fov;
        m_cameraShake = Mathf.Max(0f, m_cameraShake - dt * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        rot = player.m_eye.rotation;
        pos = player.m_eye.position - rot * Vector3.forward * m_distance;
        pos.y = Mathf.Max(pos.y, World.GetGroundHeight(pos) + 0.3f);
        float water = player.GetLiquidLevel();
        if (pos.y < water + m_minWaterDistance)
            pos.y = water + m_minWaterDistance;
        pos.y += Mathf.Sin(Time.time * 40f) * m_cameraShake * 0.05f;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range)
            return;
        strength *= 1f - distance / Mathf.Max(range, 0.001f);
        m_cameraShake = Mathf.Max(m_cameraShake, strength);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public float m_staminaBarFlashTimer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update() => m_staminaBarFlashTimer = Mathf.Max(0f, m_staminaBarFlashTimer - Time.deltaTime);

    public void StaminaBarEmptyFlash() => m_staminaBarFlashTimer = 1f;
}

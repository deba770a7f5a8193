// Stand-in for Valheim (player model: skeleton, body, VisEquipment, item prefabs, spawning), not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

// Shows the body model and the worn hair, beard, helmet and armour items. The owner publishes the item
// hashes to the ZDO; other processes read them from there.
public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;   // joint for attached head items (the Head bone)
    public PlayerModel[] m_models = new PlayerModel[0];
    public int m_modelIndex;
    public int m_currentModelIndex = -1;

    public int m_hairItem;
    public int m_beardItem;
    public int m_helmetItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_currentHairItemHash;
    public int m_currentBeardItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public GameObject m_hairItemInstance;
    public GameObject m_beardItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;   // the stand-in has no shoulder or utility items
    public List<GameObject> m_utilityItemInstances;
    public List<Renderer> m_lodRenderers = new List<Renderer>();
    private ZNetView m_nview;

    private ZNetView NView => m_nview != null ? m_nview : (m_nview = GetComponent<ZNetView>());

    public int GetModelIndex() => m_modelIndex;

    // Host hooks (the game's names): choose the model and the worn items by prefab name ("" for none).
    public void SetModel(int index) => Publish("ModelIndex", m_modelIndex = index);
    /// <summary>
    /// Skin and hair colour have no setters or ZDO keys here, unlike Valheim, where a player's
    /// chosen skin tone and hair colour are synced so that other players see them.
    /// </summary>
    public void SetHairItem(string name) => Publish("HairItem", m_hairItem = Hash(name));
    public void SetBeardItem(string name) => Publish("BeardItem", m_beardItem = Hash(name));
    public void SetHelmetItem(string name) => Publish("HelmetItem", m_helmetItem = Hash(name));
    public void SetChestItem(string name) => Publish("ChestItem", m_chestItem = Hash(name));
    public void SetLegItem(string name) => Publish("LegItem", m_legItem = Hash(name));

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    private void Publish(string key, int value)
    {
        if (NView != null && NView.IsValid() && NView.IsOwner())
            NView.GetZDO().Set(key, value);
    }

    private void LateUpdate() => UpdateVisuals();

    public void UpdateVisuals()
    {
        if (NView != null && NView.IsValid() && !NView.IsOwner())
        {
            ZDO zdo = NView.GetZDO();
            m_modelIndex = zdo.GetInt("ModelIndex", 0);
            m_hairItem = zdo.GetInt("HairItem", 0);
            m_beardItem = zdo.GetInt("BeardItem", 0);
            m_helmetItem = zdo.GetInt("HelmetItem", 0);
            m_chestItem = zdo.GetInt("ChestItem", 0);
            m_legItem = zdo.GetInt("LegItem", 0);
        }
        UpdateBaseModel();
        if (UpdateEquipmentVisuals())
            UpdateLodgroup();
    }

    private void UpdateBaseModel()
    {
        if (m_bodyModel == null || m_currentModelIndex == m_modelIndex || m_modelIndex < 0 || m_modelIndex >= m_models.Length)
            return;
        m_currentModelIndex = m_modelIndex;
        m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
        m_bodyModel.sharedMaterial = m_models[m_modelIndex].m_baseMaterial;
    }

    private bool UpdateEquipmentVisuals()
    {
        bool changed = false;
        if (m_currentHairItemHash != m_hairItem)
        {
            Replace(ref m_hairItemInstance, m_hairItem);
            m_currentHairItemHash = m_hairItem;
            changed = true;
        }
        if (m_currentBeardItemHash != m_beardItem)
        {
            Replace(ref m_beardItemInstance, m_beardItem);
            m_currentBeardItemHash = m_beardItem;
            changed = true;
        }
        if (m_currentHelmetItemHash != m_helmetItem)
        {
            Replace(ref m_helmetItemInstance, m_helmetItem);
            m_currentHelmetItemHash = m_helmetItem;
            changed = true;
        }
        if (m_currentChestItemHash != m_chestItem)
        {
            m_chestItemInstances = ReplaceArmor(m_chestItemInstances, m_chestItem);
            m_currentChestItemHash = m_chestItem;
            changed = true;
        }
        if (m_currentLegItemHash != m_legItem)
        {
            m_legItemInstances = ReplaceArmor(m_legItemInstances, m_legItem);
            m_currentLegItemHash = m_legItem;
            changed = true;
        }
        return changed;
    }

    private void Replace(ref GameObject instance, int hash)
    {
        if (instance != null)
            Destroy(instance);
        instance = AttachItem(hash);
    }

    private List<GameObject> ReplaceArmor(List<GameObject> instances, int hash)
    {
        if (instances != null)
            foreach (GameObject go in instances)
                if (go != null) Destroy(go);
        GameObject prefab = Prefab(hash);
        if (prefab == null)
            return null;
        var list = new List<GameObject>();
        foreach (Transform child in prefab.transform)
            if (child.name == "attach_skin")
                list.Add(AttachSkinned(child.gameObject));
        return list;
    }

    private static GameObject Prefab(int hash) => hash == 0 ? null : ObjectDB.Ensure().GetItemPrefab(hash);

    // An item's "attach_skin" child is skinned to the body's bones under the body root;
    // otherwise its "attach" child hangs on the head joint.
    private GameObject AttachItem(int hash)
    {
        GameObject prefab = Prefab(hash);
        if (prefab == null || m_bodyModel == null)
            return null;
        Transform skin = prefab.transform.Find("attach_skin");
        if (skin != null)
            return AttachSkinned(skin.gameObject);
        Transform attach = prefab.transform.Find("attach");
        if (attach == null || m_helmet == null)
            return null;
        GameObject go = Instantiate(attach.gameObject, m_helmet);
        go.SetActive(true);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        return go;
    }

    private GameObject AttachSkinned(GameObject source)
    {
        GameObject go = Instantiate(source, m_bodyModel.transform.parent);
        go.SetActive(true);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            smr.rootBone = m_bodyModel.rootBone;
            smr.bones = m_bodyModel.bones;
        }
        return go;
    }

    // Collects the renderers that make up the character, after any change of worn items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLodgroup()
    {
        // This stub only gathers the enabled renderers into a list and touches no LODGroup,
        // whereas Valheim's UpdateLodgroup hands the renderers to the character's LODGroup.
        m_lodRenderers.Clear();
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            if (r.enabled) m_lodRenderers.Add(r);
    }
}

// The game-named skeleton, the "body" renderer and the two body meshes (0 male, 1 female).
public static class PlayerRig
{
    private static readonly (string name, string parent, Vector3 pos)[] s_bones =
    {
        ("Hips", "Armature", new Vector3(0f, 1f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.15f, 0f)),
        ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("Jaw", "Head", new Vector3(0f, 0.02f, 0.06f)),
        ("LeftShoulder", "Spine2", new Vector3(-0.06f, 0.1f, 0f)),
        ("LeftArm", "LeftShoulder", new Vector3(-0.12f, 0f, 0f)),
        ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)),
        ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)),
        ("RightShoulder", "Spine2", new Vector3(0.06f, 0.1f, 0f)),
        ("RightArm", "RightShoulder", new Vector3(0.12f, 0f, 0f)),
        ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)),
        ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.43f, 0f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.42f, 0f)),
        ("LeftToeBase", "LeftFoot", new Vector3(0f, -0.08f, 0.12f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)),
        ("RightLeg", "RightUpLeg", new Vector3(0f, -0.43f, 0f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.42f, 0f)),
        ("RightToeBase", "RightFoot", new Vector3(0f, -0.08f, 0.12f)),
    };

    private static Matrix4x4[] s_bindPoses;
    private static VisEquipment.PlayerModel[] s_models;
    private static Shader s_shader;

    public static string[] BoneNames
    {
        get
        {
            var names = new string[s_bones.Length];
            for (int i = 0; i < names.Length; i++) names[i] = s_bones[i].name;
            return names;
        }
    }

    // Builds Visual (optionally with an Animator), Visual/Armature/<bones> and Visual/body under owner
    // and wires them into vis.
    public static Transform Build(Transform owner, VisEquipment vis, bool withAnimator)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(owner, false);
        if (withAnimator)
        {
            Animator animator = visual.AddComponent<Animator>();
            animator.runtimeAnimatorController = Controller;
        }
        var armature = new GameObject("Armature");
        armature.transform.SetParent(visual.transform, false);
        var byName = new Dictionary<string, Transform> { ["Armature"] = armature.transform };
        var bones = new Transform[s_bones.Length];
        for (int i = 0; i < s_bones.Length; i++)
        {
            var bone = new GameObject(s_bones[i].name);
            bone.transform.SetParent(byName[s_bones[i].parent], false);
            bone.transform.localPosition = s_bones[i].pos;
            bones[i] = byName[s_bones[i].name] = bone.transform;
        }
        var bodyGo = new GameObject("body");
        bodyGo.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer body = bodyGo.AddComponent<SkinnedMeshRenderer>();
        body.bones = bones;
        body.rootBone = bones[0];
        if (s_bindPoses == null)
        {
            s_bindPoses = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                s_bindPoses[i] = bones[i].worldToLocalMatrix * bodyGo.transform.localToWorldMatrix;
        }
        VisEquipment.PlayerModel[] models = Models;
        body.sharedMesh = models[0].m_mesh;
        body.sharedMaterial = models[0].m_baseMaterial;
        vis.m_bodyModel = body;
        vis.m_helmet = byName["Head"];
        vis.m_models = models;
        vis.m_currentModelIndex = 0;
        return visual.transform;
    }

    public static Matrix4x4[] BindPoses
    {
        get
        {
            if (s_bindPoses == null)
            {
                // Measure them once on a throw-away rig.
                var go = new GameObject("_rig");
                go.SetActive(false);
                Build(go.transform, go.AddComponent<VisEquipment>(), false);
                Object.DestroyImmediate(go);
            }
            return s_bindPoses;
        }
    }

    private static VisEquipment.PlayerModel[] Models => s_models ??= new[]
    {
        new VisEquipment.PlayerModel { m_mesh = SkinnedMesh("body_male", BoneNames, 0.05f), m_baseMaterial = NewMaterial("PlayerMaterial_male") },
        new VisEquipment.PlayerModel { m_mesh = SkinnedMesh("body_female", BoneNames, 0.04f), m_baseMaterial = NewMaterial("PlayerMaterial_female") },
    };

    private static RuntimeAnimatorController s_controller;
    private static RuntimeAnimatorController Controller => s_controller ??= NewController();

    private static RuntimeAnimatorController NewController()
    {
        var clips = new List<AnimationClip>();
        foreach (string n in new[] { "Idle", "Walk", "Run", "Jump", "Falling", "Swim", "Flex", "Attack" })
            clips.Add(new AnimationClip { name = n });
        return new RuntimeAnimatorController(clips.ToArray()) { name = "PlayerAnimator" };
    }

    // The player shader's texture slots (skin and the armour overlays on the body).
    public static Material NewMaterial(string name)
    {
        s_shader ??= Shader.Find("Custom/Player") ?? new Shader("Custom/Player",
            ("_MainTex", ShaderPropertyType.Texture), ("_SkinBumpMap", ShaderPropertyType.Texture),
            ("_Color", ShaderPropertyType.Color), ("_SkinColor", ShaderPropertyType.Color),
            ("_ChestTex", ShaderPropertyType.Texture), ("_ChestBumpMap", ShaderPropertyType.Texture),
            ("_ChestMetal", ShaderPropertyType.Texture), ("_LegsTex", ShaderPropertyType.Texture),
            ("_LegsBumpMap", ShaderPropertyType.Texture), ("_LegsMetal", ShaderPropertyType.Texture));
        return new Material(s_shader) { name = name };
    }

    // A small triangle at each named bone, weighted fully to it, in the body's bind space.
    public static Mesh SkinnedMesh(string name, string[] boneNames, float size)
    {
        Matrix4x4[] bind = BindPoses;
        string[] all = BoneNames;
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();
        foreach (string boneName in boneNames)
        {
            int bone = System.Array.IndexOf(all, boneName);
            if (bone < 0)
                continue;
            Vector3 p = bind[bone].inverse.MultiplyPoint3x4(Vector3.zero);
            triangles.Add(vertices.Count); triangles.Add(vertices.Count + 1); triangles.Add(vertices.Count + 2);
            vertices.Add(p + new Vector3(-size, 0f, 0f));
            vertices.Add(p + new Vector3(0f, size, 0f));
            vertices.Add(p + new Vector3(size, 0f, 0f));
            for (int k = 0; k < 3; k++) weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bind;
        mesh.subMeshCount = 1;
        mesh.SetTriangles(triangles.ToArray(), 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Mesh RigidMesh(string name, float size)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-size, 0.1f, 0f), new Vector3(0f, 0.1f + size, 0f), new Vector3(size, 0.1f, 0f) };
        mesh.subMeshCount = 1;
        mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}

// The stand-in's own item prefabs (assets): skinned and attached hair, a beard, two helmets and a bronze armour set.
public static class PlayerItems
{
    public static List<GameObject> Create()
    {
        return new List<GameObject>
        {
            Skinned("Hair1", "$item_hair1", ItemDrop.ItemData.ItemType.Customization, "Head"),
            Attached("Hair2", "$item_hair2", ItemDrop.ItemData.ItemType.Customization),
            Skinned("Beard1", "$item_beard1", ItemDrop.ItemData.ItemType.Customization, "Jaw"),
            Attached("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet),
            Attached("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet),
            Skinned("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest,
                "Spine", "Spine1", "Spine2", "LeftShoulder", "LeftArm", "RightShoulder", "RightArm"),
            Skinned("ArmorBronzeLegs", "$item_legs_bronze", ItemDrop.ItemData.ItemType.Legs,
                "Hips", "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg"),
        };
    }

    private static GameObject Item(string name, string display, ItemDrop.ItemData.ItemType type)
    {
        var go = new GameObject(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = display, m_itemType = type };
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static GameObject Skinned(string name, string display, ItemDrop.ItemData.ItemType type, params string[] bones)
    {
        GameObject go = Item(name, display, type);
        var attach = new GameObject("attach_skin");
        attach.transform.SetParent(go.transform, false);
        var part = new GameObject(name + "_mesh");
        part.transform.SetParent(attach.transform, false);
        SkinnedMeshRenderer smr = part.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = PlayerRig.SkinnedMesh(name, bones, 0.06f);
        smr.sharedMaterial = PlayerRig.NewMaterial(name + "_mat");
        go.MarkAsset();
        return go;
    }

    private static GameObject Attached(string name, string display, ItemDrop.ItemData.ItemType type)
    {
        GameObject go = Item(name, display, type);
        var attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        var part = new GameObject(name + "_mesh");
        part.transform.SetParent(attach.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = PlayerRig.RigidMesh(name, 0.12f);
        part.AddComponent<MeshRenderer>().sharedMaterial = PlayerRig.NewMaterial(name + "_mat");
        go.MarkAsset();
        return go;
    }
}

public static class PlayerSpawner
{
    // Builds a player object: Rigidbody, ZNetView (zdo null for the menu preview), ZSyncAnimation, Skills,
    // VisEquipment, Player, PlayerController (local only), EyePos, and the Visual model.
    public static Player Create(string name, ZDO zdo, bool local)
    {
        ObjectDB.Ensure();
        var go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<ZNetView>().SetZDO(zdo);
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Skills>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        if (local)
            go.AddComponent<PlayerController>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        PlayerRig.Build(go.transform, vis, true);
        player.m_playerName = name ?? "";
        if (local && zdo != null)
            zdo.Set("playerName", player.m_playerName);
        if (local)
            Player.m_localPlayer = player;
        go.SetActive(true);
        return player;
    }
}

// Stand-in for Valheim (Humanoid, its equipment and melee attack, items, ObjectDB, ragdoll), not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    /// <summary>
    /// The game's Humanoid also keeps hand, shoulder and utility items; this stub has only these
    /// three armour slots, so EquipItem refuses every other item type.
    /// </summary>
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public float m_unarmedDamage = 4f;
    public Attack m_currentAttack;
    public bool m_handItemsHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // The stand-in humanoid carries nothing in its hands; this only records the request.
    public void HideHandItems(bool onlyRightHand = false, bool animateHolster = true) => m_handItemsHidden = true;

    // Equips a copy of the named item from ObjectDB into its armour slot (host hook).
    public bool EquipItem(string prefabName)
    {
        GameObject prefab = ObjectDB.Ensure().GetItemPrefab(prefabName);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return EquipItem(item);
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null)
            return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null)
            return;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_helmetItem);
        UnequipItem(m_chestItem);
        UnequipItem(m_legItem);
    }

    public virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
            return;
        visEq.SetHelmetItem(ItemName(m_helmetItem));
        visEq.SetChestItem(ItemName(m_chestItem));
        visEq.SetLegItem(ItemName(m_legItem));
        if (isRagdoll)
            visEq.UpdateVisuals();
    }

    private static string ItemName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    // A melee swing: a fresh Attack each time (as the game clones the weapon's attack), hit at once.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || IsSwimming())
            return false;
        m_currentAttack = new Attack { m_character = this, m_damageMultiplier = 1f, m_baseDamage = m_unarmedDamage };
        m_zanim?.SetTrigger(secondaryAttack ? "unarmed_secondary" : "unarmed_attack");
        m_currentAttack.DoMeleeAttack();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
        if (vis != null)
            SetupVisEquipment(vis, true);
    }
}

public class Attack
{
    public Humanoid m_character;
    public float m_damageMultiplier = 1f;
    public float m_baseDamage = 4f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_lastHitDamage;
    public int m_lastHitCount;

    // Hits every other living character in range in front of the attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        m_lastHitCount = 0;
        m_lastHitDamage = m_baseDamage * m_damageMultiplier;
        if (m_character == null)
            return;
        Transform self = m_character.transform;
        Vector3 origin = self.position + Vector3.up;
        foreach (Character target in Character.s_characters.ToArray())
        {
            if (target == null || target == m_character || target.IsDead())
                continue;
            Vector3 to = target.transform.position + Vector3.up - origin;
            if (to.magnitude > m_attackRange || Vector3.Angle(self.forward, new Vector3(to.x, 0f, to.z)) > m_attackAngle / 2f)
                continue;
            var hit = new HitData { m_point = target.transform.position + Vector3.up, m_dir = to.normalized, m_pushForce = 10f, m_attacker = m_character };
            hit.m_damage.m_damage = m_lastHitDamage;
            target.Damage(hit);
            m_lastHitCount++;
        }
        m_character.AddNoise(10f);
    }
}

// The corpse: a copy of the body (skeleton posed like the character, body renderer, worn items) that collapses.
public class Ragdoll : MonoBehaviour
{
    public Renderer m_mainModel;
    public float m_ttl = 8f;
    public float m_age;
    private Transform m_hips;
    private Vector3 m_hipsStart;
    private Quaternion m_hipsStartRot;

    public static Ragdoll Create(Character character)
    {
        var go = new GameObject(character.name + "_ragdoll");
        go.SetActive(false);
        go.transform.SetPositionAndRotation(character.transform.position, character.transform.rotation);
        Ragdoll ragdoll = go.AddComponent<Ragdoll>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        VisEquipment source = character.GetComponent<VisEquipment>();
        PlayerRig.Build(go.transform, vis, false);
        if (source != null)
        {
            vis.SetModel(source.GetModelIndex());
            CopyPose(source.m_bodyModel != null ? source.m_bodyModel.transform.parent : null, vis.m_bodyModel.transform.parent);
        }
        ragdoll.m_mainModel = vis.m_bodyModel;
        go.SetActive(true);
        return ragdoll;
    }

    private static void CopyPose(Transform from, Transform to)
    {
        if (from == null || to == null)
            return;
        var byName = new Dictionary<string, Transform>();
        foreach (Transform t in from.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;
        foreach (Transform t in to.GetComponentsInChildren<Transform>(true))
            if (t != to && byName.TryGetValue(t.name, out Transform src))
            {
                t.localPosition = src.localPosition;
                t.localRotation = src.localRotation;
            }
    }

    private void Awake()
    {
        Transform visual = m_mainModel != null ? m_mainModel.transform.parent : null;
        m_hips = visual != null ? visual.Find("Armature/Hips") : null;
        if (m_hips != null)
        {
            m_hipsStart = m_hips.localPosition;
            m_hipsStartRot = m_hips.localRotation;
        }
    }

    // Falls onto its back over the first second, then lies until its time is up.
    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_hips != null)
        {
            // The game's ragdoll lets physics drop its jointed bodies; this stub only blends the
            // hips over the first second. At m_age 0.5, for example, the hips are halfway down to
            // 0.15 m and tipped 45 degrees back.
            float t = Mathf.Clamp01(m_age);
            m_hips.localPosition = Vector3.Lerp(m_hipsStart, new Vector3(m_hipsStart.x, 0.15f, m_hipsStart.z), t);
            m_hips.localRotation = Quaternion.Slerp(m_hipsStartRot, Quaternion.Euler(-90f, 0f, 0f) * m_hipsStartRot, t);
        }
        if (m_ttl > 0f && m_age >= m_ttl)
            Destroy(gameObject);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            /// <summary>
            /// Lists only some of the game's item types, with the game's numbers; weapons, shields,
            /// shoulder and utility items have no entry here.
            /// </summary>
            None = 0, Helmet = 6, Chest = 7, Customization = 10, Legs = 11, Misc = 16
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        /// <summary>
        /// The game's Clone copies every field of the item; this one keeps only the shared data and
        /// the drop prefab, so the copy starts unequipped.
        /// </summary>
        public ItemData Clone() => new ItemData { m_shared = m_shared, m_dropPrefab = m_dropPrefab };
    }
}

// The item prefabs by name and by hash. Holds the stand-in's own hair, beard, helmet and armour items;
// more can be added to m_items (e.g. by Jotunn's ItemManager).
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    // The game's own sound clips, which mods find by name.
    public List<AudioClip> m_sounds = new List<AudioClip>
    {
        AudioClip.Create("Flap_Wing12", 22050, 1, 44100, false),
        AudioClip.Create("Wind_BlowingLoop3", 88200, 1, 44100, false)
    };
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_indexedCount = -1;

    // Host hook: the one ObjectDB, created on first use.
    public static ObjectDB Ensure()
    {
        if (instance != null)
            return instance;
        var go = new GameObject("_ObjectDB");
        go.AddComponent<ObjectDB>();
        return instance;
    }

    private void Awake()
    {
        instance = this;
        m_items.AddRange(PlayerItems.Create());
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null)
                m_itemByHash[item.name.GetStableHashCode()] = item;
        m_indexedCount = m_items.Count;
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_indexedCount != m_items.Count)
            UpdateItemHashes();
        return m_itemByHash.TryGetValue(hash, out GameObject item) && item != null ? item : null;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
}

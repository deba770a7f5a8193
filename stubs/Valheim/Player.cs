// Stand-in for Valheim (Player: stamina, stealth, controls, look, save data; PlayerController; Skills), not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public const int SaveVersion = 29;
    public static Player m_localPlayer;

    public string m_playerName = "";
    public Skills m_skills;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public int m_modelIndex;
    public string m_hairItem = "Hair1";
    public string m_beardItem = "";

    public float m_baseStamina = 50f;
    public float m_stamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 5f;
    public float m_stealthFactor = 1f;
    public float m_lookPitch;
    public bool m_autoRun;

    protected override void Awake()
    {
        m_skills = GetComponent<Skills>();
        base.Awake();
        SetupVisEquipment(m_visEquipment, false);
    }

    public override bool IsPlayer() => true;
    protected override float LookPitch => m_lookPitch;

    public string GetPlayerName()
    {
        if (m_nview != null && m_nview.IsValid())
            return m_nview.GetZDO().GetString("playerName", m_playerName);
        return m_playerName;
    }

    public override bool TakeInput() => this == m_localPlayer && !IsDead();
    public bool IsSleeping() => false;   // the stand-in world has no beds

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead())
            return;
        float dt = Time.fixedDeltaTime;
        UpdateStealth(dt);
        UpdateStats(dt);
    }

    private void UpdateStats(float dt)
    {
        // Regeneration is a flat m_staminaRegen per second up to m_baseStamina. In Valheim the
        // stamina cap also rises with eaten food, which this stub has no notion of.
        if (m_staminaRegenTimer > 0f)
            m_staminaRegenTimer -= dt;
        else if (!IsSwimming())
            m_stamina = Mathf.Min(m_baseStamina, m_stamina + m_staminaRegen * dt);
        m_nview.GetZDO().Set("stamina", m_stamina);
    }

    // Stealth falls towards 0.5 while sneaking and rises to 1 otherwise (full daylight).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStealth(float dt)
    {
        float target = IsSneaking() ? 0.5f : 1f;
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, target, dt / 4f);
        if (IsSneaking())
            RaiseSkill(Skills.SkillType.Sneak, dt);
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set("Stealth", m_stealthFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!base.CheckRun(moveDir, dt))
            return false;
        if (!HaveStamina())
        {
            Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        UseStamina(m_runStaminaDrain * dt);
        RaiseSkill(Skills.SkillType.Run, dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude > 0.1f)
        {
            UseStamina(m_swimStaminaDrain * dt);
            RaiseSkill(Skills.SkillType.Swim, dt);
        }
    }

    protected override void OnJump()
    {
        UseStamina(m_jumpStaminaUsage);
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }

    public override float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_baseStamina);

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f)
            return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    // Controls for this tick; move is local to the look yaw (x right, z forward).
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (!TakeInput())
        {
            movedir = Vector3.zero;
            attack = jump = crouch = run = autoRun = blockHold = false;
        }
        if (autoRun)
            m_autoRun = !m_autoRun;
        if (movedir.magnitude > 0.1f || jump || crouch)
            m_autoRun = false;
        Vector3 local = m_autoRun ? Vector3.forward : movedir;
        if (local.magnitude > 1f)
            local = local.normalized;
        m_moveDir = m_lookYaw * local;
        SetRun(run);
        SetCrouch(crouch);
        m_blocking = blockHold;
        if (jump)
            Jump();
        if (attack)
            StartAttack(null, secondaryAttack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEyeRotation();
        if (m_eye != null)
            m_lookDir = m_eye.forward;
        if (m_lookTransitionTime > 0f && mouseLook != Vector2.zero)
            m_lookTransitionTime = 0f;
    }

    // Turns the body towards the look yaw at the turn speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceLookDirection()
    {
        float angle = Quaternion.Angle(transform.rotation, m_lookYaw);
        float step = (m_run ? m_runTurnSpeed : m_turnSpeed) * Time.deltaTime;
        transform.rotation = angle <= step ? m_lookYaw : Quaternion.Slerp(transform.rotation, m_lookYaw, step / angle);
        UpdateEyeRotation();
    }

    // Customisation (the game's names): hair, beard and body model.
    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        m_visEquipment?.SetHairItem(m_hairItem);
    }

    public void SetBeard(string beard)
    {
        m_beardItem = beard ?? "";
        m_visEquipment?.SetBeardItem(m_beardItem);
    }

    public void SetPlayerModel(int index)
    {
        m_modelIndex = index;
        m_visEquipment?.SetModel(index);
    }

    public override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
            return;
        visEq.SetModel(m_modelIndex);
        visEq.SetHairItem(m_hairItem);
        visEq.SetBeardItem(m_beardItem);
        base.SetupVisEquipment(visEq, isRagdoll);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        if (this == m_localPlayer && Game.instance != null)
            Game.instance.RequestRespawn(10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    // Save layout (version 29): int version; float max health, health; int model index; string hair, beard,
    // helmet, chest, legs (the worn items stand in for the inventory); the Skills block (version, count,
    // type/level/accumulator); from 26: custom data (int count, key/value strings); from 27: float stamina.
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_health);
        pkg.Write(m_currentHealth);
        pkg.Write(m_modelIndex);
        pkg.Write(m_hairItem);
        pkg.Write(m_beardItem);
        pkg.Write(ItemPrefabName(m_helmetItem));
        pkg.Write(ItemPrefabName(m_chestItem));
        pkg.Write(ItemPrefabName(m_legItem));
        m_skills.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_stamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        m_health = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        int model = pkg.ReadInt();
        string hair = pkg.ReadString();
        string beard = pkg.ReadString();
        string helmet = pkg.ReadString();
        string chest = pkg.ReadString();
        string legs = pkg.ReadString();
        m_skills.Load(pkg);
        m_customData.Clear();
        if (version >= 26)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                m_customData[key] = pkg.ReadString();
            }
        }
        m_stamina = version >= 27 ? pkg.ReadSingle() : m_baseStamina;
        SetHealth(health);
        m_modelIndex = model;
        m_hairItem = hair;
        m_beardItem = beard;
        m_helmetItem = m_chestItem = m_legItem = null;
        foreach (string item in new[] { helmet, chest, legs })
            if (item.Length > 0)
                EquipItem(item);
        SetupVisEquipment(m_visEquipment, false);
    }

    private static string ItemPrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
}

// Reads the host's buttons into the local player's controls and mouse look.
public class PlayerController : MonoBehaviour
{
    public Player m_character;
    private bool m_lastJump, m_lastAttack, m_lastAutoRun;

    private void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_character == null || !m_character.TakeInput())
            return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward") || ZInput.GetButton("JoyLStickUp")) move.z += 1f;
        if (ZInput.GetButton("Backward") || ZInput.GetButton("JoyLStickDown")) move.z -= 1f;
        if (ZInput.GetButton("Left") || ZInput.GetButton("JoyLStickLeft")) move.x -= 1f;
        if (ZInput.GetButton("Right") || ZInput.GetButton("JoyLStickRight")) move.x += 1f;
        bool jump = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
        bool attack = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
        bool autoRun = ZInput.GetButton("AutoRun");
        bool crouch = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
        bool run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
        m_character.SetControls(move, attack && !m_lastAttack, attack, false, false, block, block,
            jump && !m_lastJump, crouch, run, autoRun && !m_lastAutoRun, false);
        m_lastJump = jump;
        m_lastAttack = attack;
        m_lastAutoRun = autoRun;
    }

    private void LateUpdate()
    {
        if (m_character == null || !m_character.TakeInput())
            return;
        m_character.SetMouseLook(ZInput.GetMouseDelta());
        m_character.FaceLookDirection();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        /// <summary>
        /// This stub has only these four movement skills, while Valheim's SkillType also lists
        /// weapon and gathering skills such as Swords and WoodCutting.
        /// </summary>
        None = 0, Jump = 100, Sneak = 101, Run = 102, Swim = 103
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;

        // Returns true on a level up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
                return false;
            m_accumulator += factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need)
                return false;
            m_level = Mathf.Min(100f, Mathf.Floor(m_level) + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    private const int SaveVersion = 2;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill { m_type = skillType };
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || factor <= 0f)
            return;
        GetSkill(skillType).Raise(factor);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_type);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}

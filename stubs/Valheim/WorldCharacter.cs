// Stand-in for Valheim (world: flat ground, water, input, Character motion and damage), not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The stand-in world: flat ground at height 0 and one water level the host may set.
public static class World
{
    public const float GroundHeight = 0f;
    public const float Gravity = 9.81f;   // Unity's default gravity
    public static float WaterLevel = -10000f;   // host hook: e.g. World.WaterLevel = 3f floods the ground

    public static float GetGroundHeight(Vector3 position) => GroundHeight;
}

// Buttons and mouse movement as the host holds them (SetButton/SetMouseDelta); the game reads them.
public class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static Vector2 s_mouseDelta;

    public static void SetButton(string name, bool down)
    {
        if (down) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool GetButton(string name) => s_held.Contains(name);

    // Degrees per frame while set (x: yaw, y: pitch up).
    public static void SetMouseDelta(Vector2 delta) => s_mouseDelta = delta;
    public static Vector2 GetMouseDelta() => s_mouseDelta;

    public static void ResetButtons()
    {
        s_held.Clear();
        s_mouseDelta = Vector2.zero;
    }
}

// Animator parameters set by the owner; names are kept by hash as the game does.
public class ZSyncAnimation : MonoBehaviour
{
    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    private Animator m_animator;

    public static int GetHash(string name)
    {
        int hash = Animator.StringToHash(name);
        s_names[hash] = name;
        return hash;
    }

    private void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    private Animator Target => m_animator != null ? m_animator : (m_animator = GetComponentInChildren<Animator>(true));

    /// <summary>
    /// In this stub these calls only set the local Animator; the game's ZSyncAnimation also sends
    /// triggers and parameters over the network so that other clients play them too.
    /// </summary>
    public void SetTrigger(string name) => Target?.SetTrigger(GetHash(name));
    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    public void SetBool(int hash, bool value) => Target?.SetBool(hash, value);
    public void SetFloat(int hash, float value) => Target?.SetFloat(hash, value);
}

public class HitData
{
    /// <summary>
    /// The game's DamageTypes splits damage into kinds such as blunt, slash, pierce, fire and
    /// poison and sums them in GetTotalDamage; this stub keeps a single total, so no resistance or
    /// weakness can change it.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;

        public float GetTotalDamage() => m_damage;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    public static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    public static readonly int s_inWater = ZSyncAnimation.GetHash("inWater");

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public Transform m_eye;

    // Tuning, with the player's values.
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_airControl = 0.1f;
    public float m_jumpForce = 5.6f;   // about 1.6 m high
    public float m_jumpStaminaUsage = 10f;
    public float m_swimDepth = 1.5f;
    public float m_swimSpeed = 2f;
    public float m_swimAcceleration = 0.05f;
    public float m_health = 25f;   // maximum health

    // Runtime state.
    public float m_currentHealth;
    public bool m_dead;
    public float m_noiseRange;
    public float m_waterLevel = -10000f;
    public float m_fallTimer;
    public float m_maxAirAltitude = -10000f;
    public bool m_groundContact;
    public float m_lastGroundTouch;
    public float m_swimTimer = 999f;
    public bool m_blocking;
    public bool m_run;
    public bool m_walk;
    public bool m_crouchToggled;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_lookDir = Vector3.forward;
    public float m_lookTransitionTime;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_eye = transform.Find("EyePos");
        m_currentHealth = m_health;
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_maxAirAltitude = transform.position.y;
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The owner moves the character; other processes only show it.
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead())
            return;
        float dt = Time.fixedDeltaTime;
        UpdateMotion(dt);
        UpdateNoise(dt);
        UpdateEyeRotation();
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("dead"));
    public bool IsCrouching() => m_crouchToggled;
    public bool IsSneaking() => IsCrouching() && m_currentVel.magnitude > 0.1f && IsOnGround();
    public bool IsSwimming() => m_swimTimer < 0.5f;
    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < 0.2f;
    public bool InWater() => m_waterLevel > World.GetGroundHeight(transform.position);

    // The stand-in world has no mounts, chairs, beds, portals, cutscenes, debug fly or build mode.
    public bool IsAttached() => false;
    public bool IsRiding() => false;
    public bool IsSitting() => false;
    public bool IsTeleporting() => false;
    public bool InIntro() => false;
    public bool InCutscene() => false;
    public bool IsDebugFlying() => false;
    public virtual bool InPlaceMode() => false;

    public virtual bool TakeInput() => true;
    public void SetRun(bool run) => m_run = run;
    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    public void UpdateEyeRotation()
    {
        if (m_eye != null)
            m_eye.rotation = m_lookYaw * Quaternion.Euler(LookPitch, 0f, 0f);
    }

    protected virtual float LookPitch => 0f;

    public bool GetGroundHeight(Vector3 p, out float height, out Vector3 normal)
    {
        height = World.GetGroundHeight(p);
        normal = Vector3.up;
        return true;
    }

    public float GetLiquidLevel() => World.WaterLevel;

    // Health and stamina; the player overrides stamina.
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_health);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set("health", m_currentHealth);
    }

    public virtual float GetStamina() => 0f;
    public virtual void AddStamina(float v) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    public void AddNoise(float range)
    {
        if (range > m_noiseRange)
            m_noiseRange = range;
    }

    private void UpdateNoise(float dt)
    {
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
        m_nview.GetZDO().Set("noise", m_noiseRange);
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    // Damage is applied by the owner; at zero health the character dies.
    public void Damage(HitData hit)
    {
        // The game's Damage sends the hit by RPC to the owner, who applies it there; this stub
        // drops a hit made on a process that does not own the character. It also applies no
        // blocking, armour or resistances.
        if (hit == null || IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
            return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
            return;
        SetHealth(m_currentHealth - damage);
        if (m_body != null && hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
            m_body.linearVelocity += hit.m_dir.normalized * (hit.m_pushForce * 0.1f);
        if (m_currentHealth <= 0f)
            OnDeath();
    }

    // Death: a ragdoll with this character's look replaces it.
    public virtual void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set("dead", true);
        Ragdoll ragdoll = Ragdoll.Create(this);
        OnRagdollCreated(ragdoll);
        Destroy(gameObject);
    }

    public virtual void OnRagdollCreated(Ragdoll ragdoll) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (m_body == null || IsDead() || (!force && !IsOnGround()) || !HaveStamina(m_jumpStaminaUsage))
            return;
        Vector3 velocity = m_body.linearVelocity;
        velocity.y = m_jumpForce;
        m_body.linearVelocity = velocity;
        m_groundContact = false;
        m_lastGroundTouch = 1f;
        m_zanim?.SetTrigger("jump");
        AddNoise(30f);
        OnJump();
    }

    protected virtual void OnJump() { }

    // Moves the character over the flat ground or through the water with its body velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_body == null)
            return;
        m_waterLevel = GetLiquidLevel();
        Vector3 pos = transform.position;
        // A swimmer stays afloat within 1 m of its swim depth (the body lags when the depth changes).
        if (InWater() && pos.y < m_waterLevel - m_swimDepth + (IsSwimming() ? 1f : 0.05f))
            m_swimTimer = 0f;
        else
            m_swimTimer += dt;

        Vector3 vel = m_body.linearVelocity;
        Vector3 horizontal = new Vector3(vel.x, 0f, vel.z);
        if (IsSwimming())
        {
            Vector3 targetVel = m_moveDir * m_swimSpeed;
            horizontal = Vector3.Lerp(horizontal, targetVel, m_swimAcceleration * dt / 0.02f);
            // Buoyancy holds the body at the swim depth.
            float targetY = m_waterLevel - m_swimDepth;
            vel.y = Mathf.Clamp((targetY - pos.y) * 3f, -3f, 3f);
            OnSwimming(targetVel, dt);
        }
        else
        {
            bool run = CheckRun(m_moveDir, dt);
            float speed = run ? m_runSpeed : IsCrouching() ? m_crouchSpeed : m_walk ? m_walkSpeed : m_speed;
            Vector3 targetVel = m_moveDir * speed;
            targetVel.y = 0f;
            if (IsOnGround())
            {
                horizontal = targetVel;
                if (targetVel.magnitude > 0.1f)
                    AddNoise(run ? 30f : IsCrouching() ? 10f : 15f);   // footsteps
            }
            else
            {
                horizontal = Vector3.Lerp(horizontal, targetVel, m_airControl * dt * 5f);
            }
            vel.y -= World.Gravity * dt;
        }
        vel.x = horizontal.x;
        vel.z = horizontal.z;
        pos += vel * dt;

        float ground = World.GetGroundHeight(pos);
        if (pos.y <= ground)
        {
            if (!m_groundContact)
                OnLanding(ground);
            pos.y = ground;
            if (vel.y < 0f)
                vel.y = 0f;
            m_groundContact = true;
            m_lastGroundTouch = 0f;
            m_fallTimer = 0f;
            m_maxAirAltitude = pos.y;
        }
        else
        {
            m_groundContact = false;
            m_lastGroundTouch += dt;
            if (IsSwimming())
                m_maxAirAltitude = pos.y;
            else
                m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            if (vel.y < 0f && !IsSwimming())
                m_fallTimer += dt;
        }
        m_body.linearVelocity = vel;
        transform.position = pos;
        m_currentVel = vel;

        if (m_zanim != null)
        {
            m_zanim.SetBool(s_onGround, IsOnGround());
            m_zanim.SetBool(s_inWater, IsSwimming());
            m_zanim.SetFloat(s_forwardSpeed, horizontal.magnitude);
        }
    }

    // Falling more than 4 m hurts, up to 100 damage at 20 m.
    private void OnLanding(float ground)
    {
        float fall = m_maxAirAltitude - ground;
        if (fall > 4f && !IsSwimming())
        {
            var hit = new HitData { m_point = transform.position, m_dir = Vector3.up };
            hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            Damage(hit);
        }
    }

    public virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && moveDir.magnitude > 0.1f && !IsCrouching();

    public virtual void OnSwimming(Vector3 targetVel, float dt) { }
}

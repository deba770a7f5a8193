// Stand-in for the DynamicBone asset (a small spring-chain solver and its colliders), not the real library.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    /// <summary>
    /// DynamicBone lists AnimatePhysics second, so UnscaledTime and Default have values one lower
    /// here than in DynamicBone.
    /// </summary>
    public enum UpdateMode { Normal, UnscaledTime, Default }

    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public UpdateMode m_UpdateMode = UpdateMode.Default;
    public float m_Damping = 0.1f;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity = 0.1f;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness = 0.1f;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    /// <summary>
    /// Never read here; DynamicBone uses it to add an extra particle past the last bone.
    /// </summary>
    public float m_EndLength;
    public Vector3 m_Gravity = Vector3.zero;
    public Vector3 m_Force = Vector3.zero;
    public List<DynamicBoneColliderBase> m_Colliders;
    /// <summary>
    /// Never read here, unlike DynamicBone, which stops simulating when the object is far from the
    /// camera.
    /// </summary>
    public bool m_DistantDisable;
    public bool m_Multithread = true;

    private class Particle
    {
        public Transform m_Transform;
        public int m_ParentIndex;
        public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius;
        public Vector3 m_Position, m_PrevPosition;
        public Vector3 m_InitLocalPosition;
        public Quaternion m_InitLocalRotation;
    }

    private readonly List<Particle> m_Particles = new List<Particle>();
    private Vector3 m_ObjectPrevPosition;
    private float m_Time;

    // Collects the chain under m_Root (depth first) with its rest pose and per-depth parameters.
    public void SetupParticles()
    {
        m_Particles.Clear();
        if (m_Root == null)
            return;
        var order = new List<(Transform t, int parent)>();
        void Walk(Transform t, int parent)
        {
            int index = order.Count;
            order.Add((t, parent));
            foreach (Transform child in t)
                Walk(child, index);
        }
        Walk(m_Root, -1);
        for (int i = 0; i < order.Count; i++)
        {
            // The curves are sampled at index over count, where DynamicBone samples at the bone's
            // length along the chain over the total length.
            float depth = order.Count > 1 ? (float)i / (order.Count - 1) : 0f;
            Transform t = order[i].t;
            m_Particles.Add(new Particle
            {
                m_Transform = t,
                m_ParentIndex = order[i].parent,
                m_Damping = Distrib(m_Damping, m_DampingDistrib, depth),
                m_Elasticity = Distrib(m_Elasticity, m_ElasticityDistrib, depth),
                m_Stiffness = Distrib(m_Stiffness, m_StiffnessDistrib, depth),
                m_Inert = Distrib(m_Inert, m_InertDistrib, depth),
                m_Radius = m_Radius,
                m_Position = t.position,
                m_PrevPosition = t.position,
                m_InitLocalPosition = t.localPosition,
                m_InitLocalRotation = t.localRotation,
            });
        }
        m_ObjectPrevPosition = transform.position;
    }

    private static float Distrib(float value, AnimationCurve curve, float depth) =>
        Mathf.Clamp01(curve != null ? value * curve.Evaluate(depth) : value);

    private void Start() => SetupParticles();

    // Puts the rest pose back, so the animation (or nothing) drives the bones before the solver runs.
    private void Update()
    {
        foreach (Particle p in m_Particles)
            if (p.m_Transform != null)
            {
                p.m_Transform.localPosition = p.m_InitLocalPosition;
                p.m_Transform.localRotation = p.m_InitLocalRotation;
            }
    }

    // Verlet step: inertia, damping, gravity and force; spring back towards the animated pose; colliders; length.
    private void LateUpdate()
    {
        if (m_Particles.Count == 0 || m_Root == null)
            return;
        float dt = m_UpdateMode == UpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        if (dt <= 0f)
            return;
        m_Time += dt;
        Vector3 objectMove = transform.position - m_ObjectPrevPosition;
        m_ObjectPrevPosition = transform.position;
        // One solver step per frame, with force scaled by dt over step, where DynamicBone runs
        // whole 1/m_UpdateRate steps, at most three a frame.
        float step = m_UpdateRate > 0f ? 1f / m_UpdateRate : dt;
        float timeScale = dt / step;

        for (int i = 0; i < m_Particles.Count; i++)
        {
            Particle p = m_Particles[i];
            if (p.m_ParentIndex < 0)
            {
                p.m_PrevPosition = p.m_Position;
                p.m_Position = p.m_Transform.position;
                continue;
            }
            Vector3 velocity = p.m_Position - p.m_PrevPosition;
            Vector3 inert = objectMove * p.m_Inert;
            p.m_PrevPosition = p.m_Position + inert;
            p.m_Position += velocity * (1f - p.m_Damping) + (m_Gravity + m_Force) * (timeScale * step * step) + inert;
        }

        for (int i = 1; i < m_Particles.Count; i++)
        {
            Particle p = m_Particles[i];
            if (p.m_ParentIndex < 0 || p.m_Transform == null)
                continue;
            Particle parent = m_Particles[p.m_ParentIndex];
            Vector3 rest = parent.m_Transform.TransformPoint(p.m_InitLocalPosition);
            float length = (rest - parent.m_Transform.position).magnitude;
            p.m_Position += (rest - p.m_Position) * p.m_Elasticity;
            if (p.m_Stiffness > 0f)
            {
                Vector3 d = p.m_Position - rest;
                float max = length * (1f - p.m_Stiffness) * 2f;
                if (d.magnitude > max)
                    p.m_Position = rest + d.normalized * max;
            }
            if (m_Colliders != null)
                foreach (DynamicBoneColliderBase c in m_Colliders)
                    if (c != null && c.enabled)
                        c.Collide(ref p.m_Position, p.m_Radius);
            Vector3 dir = p.m_Position - parent.m_Position;
            if (dir.magnitude > 0f)
                p.m_Position = parent.m_Position + dir.normalized * length;
        }

        // Aim each parent bone at its child particle.
        for (int i = 1; i < m_Particles.Count; i++)
        {
            Particle p = m_Particles[i];
            Particle parent = m_Particles[p.m_ParentIndex];
            if (parent.m_Transform == null || p.m_Transform == null || parent.m_Transform.childCount != 1)
                continue;
            Vector3 from = parent.m_Transform.TransformDirection(p.m_InitLocalPosition);
            Vector3 to = p.m_Position - parent.m_Position;
            if (from.sqrMagnitude > 0f && to.sqrMagnitude > 0f)
                parent.m_Transform.rotation = Quaternion.FromToRotation(from, to) * parent.m_Transform.rotation;
            p.m_Transform.position = p.m_Position;
        }
    }

    private void OnEnable()
    {
        foreach (Particle p in m_Particles)
            if (p.m_Transform != null)
                p.m_Position = p.m_PrevPosition = p.m_Transform.position;
        m_ObjectPrevPosition = transform.position;
    }

    private void OnDisable()
    {
        foreach (Particle p in m_Particles)
            if (p.m_Transform != null)
            {
                p.m_Transform.localPosition = p.m_InitLocalPosition;
                p.m_Transform.localRotation = p.m_InitLocalRotation;
            }
    }
}

public class DynamicBoneColliderBase : MonoBehaviour
{
    /// <summary>
    /// DynamicBone also has Z, so the forward axis in DynamicBoneCollider is never chosen here.
    /// </summary>
    public enum Direction { X, Y }
    /// <summary>
    /// DynamicBone also has Inside; with Outside alone, the else branch of
    /// DynamicBoneCollider.Collide never runs here.
    /// </summary>
    public enum Bound { Outside }

    public Direction m_Direction = Direction.Y;
    public Vector3 m_Center = Vector3.zero;
    public Bound m_Bound = Bound.Outside;

    public virtual void Collide(ref Vector3 particlePosition, float particleRadius) { }
}

// A sphere (m_Height <= 2 m_Radius) or capsule along m_Direction, in this transform's space.
public class DynamicBoneCollider : DynamicBoneColliderBase
{
    public float m_Radius = 0.5f;
    public float m_Height;

    public override void Collide(ref Vector3 particlePosition, float particleRadius)
    {
        float scale = Mathf.Abs(transform.lossyScale.x);
        float radius = m_Radius * scale;
        float half = Mathf.Max(0f, m_Height * 0.5f - m_Radius) * scale;
        Vector3 axis = m_Direction == Direction.X ? transform.right : m_Direction == Direction.Y ? transform.up : transform.forward;
        Vector3 center = transform.TransformPoint(m_Center);
        Vector3 a = center - axis * half, b = center + axis * half;
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(particlePosition - a, ab) / ab.sqrMagnitude) : 0f;
        Vector3 closest = a + ab * t;
        Vector3 d = particlePosition - closest;
        float distance = d.magnitude;
        if (m_Bound == Bound.Outside)
        {
            float min = radius + particleRadius;
            if (distance < min && distance > 0f)
                particlePosition = closest + d / distance * min;
        }
        else
        {
            float max = radius - particleRadius;
            if (distance > max && distance > 0f)
                particlePosition = closest + d / distance * Mathf.Max(0f, max);
        }
    }
}

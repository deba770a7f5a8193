/*
 * Attaches Dynamic Bone spring chains to the tail and ear bones of a beast bundle instance, and to
 * the wing bones when the species name starts with "dragon". It also adds pelvis and thigh
 * colliders that the tail chains collide with. BindToBundle stores a Bound per instance ID in a
 * static dictionary and builds chains and colliders from BepInEx config. Tick must then run each
 * frame to re-glue the colliders to their bones and to step or suspend the chains. Clear, ClearAll
 * and Release tear a binding down and restore recorded wing poses. Any config change triggers
 * RebuildAll, so Init has to run before any binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using StringComparer = System.StringComparer;
using Vector3 = UnityEngine.Vector3;
using Mathf = UnityEngine.Mathf;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Dynamic Bone: tail, ear and (grounded) dragon-wing physics for beast bodies.
    /// </summary>
    internal static class TailPhysics
    {
        // ---------------------------------------------------------------- config

        private sealed class ChainConfig
        {
            /// <summary>
            /// Values are in config units: percentages for the spring terms and EndLength, and
            /// 1/10000 model units for Radius and ForceY. Configure converts them into solver
            /// values.
            /// </summary>
            public ConfigEntry<float> Damping, Elasticity, Stiffness, Inert, Radius, EndLength, ForceY;
            public ConfigEntry<float> DampingTip, ElasticityTip, StiffnessTip, InertTip, GradientShape;
            /// <summary>
            /// Lists all twelve entries so BindConfig can hook each one's SettingChanged to
            /// RebuildAll. An entry added to the class but not here will not trigger a rebuild when
            /// edited.
            /// </summary>
            public IEnumerable<ConfigEntry<float>> All => new[]
            {
                Damping, Elasticity, Stiffness, Inert, Radius, EndLength, ForceY,
                DampingTip, ElasticityTip, StiffnessTip, InertTip, GradientShape
            };
        }

        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<string> TailRoots;
        private static ConfigEntry<string> EarRoots;
        private static ConfigEntry<string> WingRoots;
        private static ConfigEntry<bool> WingChains;
        private static ConfigEntry<bool> AddColliders;
        /// <summary>
        /// Handed unchanged to every solver's m_UpdateRate; its range allows 0 up to 240.
        /// </summary>
        private static ConfigEntry<float> UpdateRate;
        /// <summary>
        /// Divided in Configure by a chain root's lossyScale.x to get the factor that scales Radius
        /// and Gravity.
        /// </summary>
        private static ConfigEntry<float> ReferenceScale;
        /// <summary>
        /// Compared in AttachChains with a tail root's distance from the hip collider's axis.
        /// </summary>
        private static ConfigEntry<float> SpineColliderSkipWithin;
        private static ConfigEntry<float> HipColliderRadius;

        /// <summary>
        /// One entry set per chain kind, each filled by BindChain under its own section.
        /// </summary>
        private static ChainConfig Tail, Ear, Wing;
        /// <summary>
        /// Divisor that turns a percentage into a fraction; also the default 100% for the *AtTip
        /// parameters, which means uniform along the chain.
        /// </summary>
        private const float Pct = 100f;
        /// <summary>
        /// Divisor for the 1/10000 unit used by CollisionRadius and Gravity.
        /// </summary>
        private const float UiScale = 10000f;
        /// <summary>
        /// Strips an optional trailing _digits and then an optional .digits. "FoxTail1_2.003"
        /// becomes "FoxTail1", "Ear_L.001" becomes "Ear_L", and "Tail1" stays unchanged.
        /// </summary>
        private static readonly Regex Suffix = new Regex(@"(_\d+)?(\.\d+)?$");
        /// <summary>
        /// Matches cleaned names ending in "tail" plus optional digits, in any case, such as
        /// "LynxTail1" or "Tail".
        /// </summary>
        private static readonly Regex TailName = new Regex(@"tail\d*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches names that begin with "ear" followed by '.', '_', a digit or the end. "Ear_L"
        /// and "Ear2" match; "Earring" does not.
        /// </summary>
        private static readonly Regex EarName = new Regex(@"^ear([._]|\d|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches names ending in "wing", such as "LeftWing".
        /// </summary>
        private static readonly Regex WingName = new Regex(@"wing$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The body's deflectors: the pelvis, both thighs and the spine axis.
        /// The thigh colliders carry the dimensions of the original BeastTribes
        /// Dynamic Bone colliders; the hip capsule keeps their radius (a wider
        /// one would push the tail sideways off its own line).
        /// </summary>
        private static readonly (string Host, string Toward, float Radius, float Height, float Y)[] ColliderLayout =
        {
            ("Hips", "Spine", 0.12f, 20f, -0.285f),
            ("LeftUpLeg", "LeftLeg", 0.1425f, 0f, 0.19f),
            ("RightUpLeg", "RightLeg", 0.1425f, 0f, 0.19f),
        };

        /// <summary>
        /// Must be called once before any binding, because every config field stays null until
        /// BindConfig runs.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Binding comes first because the log line below reads Enabled, UpdateRate and
            // AddColliders.
            BindConfig(config);
            Plugin.Log.LogInfo($"[TailPhysics] Dynamic Bone: enabled={Enabled.Value}, step rate {UpdateRate.Value:F0} Hz, colliders={AddColliders.Value}. " +
                               "Tune live in the Configuration Manager (sections 'TailPhysics*').");
        }

        // ------------------------------------------------------ bundle binding

        /// <summary>
        /// Per-bundle-instance state: the chains this mod attached to that
        /// body, so a body swap (the LOD controller disables/enables branches
        /// rather than creating new objects, but be safe) detaches the old
        /// chains instead of leaking them.
        /// </summary>
        private sealed class Bound
        {
            /// <summary>
            /// Unity's overloaded null check on this field lets RebuildAll drop bindings whose
            /// GameObject has been destroyed.
            /// </summary>
            public GameObject Bundle;
            public string Species = "";
            /// <summary>
            /// Only used in log messages.
            /// </summary>
            public char Sex;
            /// <summary>Scripted dragon wings step themselves while airborne.</summary>
            public bool Flying;
            /// <summary>
            /// Every mounted chain in mount order. Wing chains are mounted last, which lets Build
            /// pick them out by index.
            /// </summary>
            public readonly List<DynamicBoneChain> Chains = new List<DynamicBoneChain>();
            /// <summary>
            /// Wing bones with their localRotation at bind time. Chain is null for pose-only
            /// entries added by BindStaticWings.
            /// </summary>
            public readonly List<(DynamicBoneChain Chain, Transform Bone, Quaternion Pose)> Wings = new List<(DynamicBoneChain Chain, Transform Bone, Quaternion Pose)>();
            /// <summary>
            /// Colliders created for this bundle; Release destroys their GameObjects.
            /// </summary>
            public readonly List<ColliderBinding> Colliders = new List<ColliderBinding>();
        }

        /// <summary>A body capsule kept glued to its leg / spine bone.</summary>
        private sealed class ColliderBinding
        {
            /// <summary>
            /// Toward may be null when the neighbour bone is absent; Axis then falls back to
            /// Host.up.
            /// </summary>
            public Transform Host, Toward;
            public DynamicBoneCollider Collider;
            public string Label = "";

            /// <summary>Axis of the capsule: from the host bone towards its neighbour.</summary>
            public Vector3 Axis => Toward != null && (Toward.position - Host.position).sqrMagnitude > 1e-12f
                ? (Toward.position - Host.position).normalized
                : Host.up;

            /// <summary>
            /// Copies the host's world position and turns the collider's local Y onto Axis. Build
            /// sets m_Direction to Y, so the capsule's length runs along the bone line.
            /// </summary>
            public void Sync()
            {
                // Does nothing while the host bone or the collider is unset or destroyed.
                if (Host == null || Collider == null) return;
                var t = Collider.transform;
                t.position = Host.position;
                t.rotation = Quaternion.FromToRotation(Vector3.up, Axis);
                var s = t.parent.lossyScale; // compensate, exactly like the old BeastTribes thigh colliders
                // Each local axis gets the reciprocal of the parent's lossy scale, so the
                // collider's world scale stays near 1. For a parent scale of 95, each axis becomes
                // 1/95.
                t.localScale = new Vector3(InverseScale(s.x), InverseScale(s.y), InverseScale(s.z));
            }

            /// <summary>
            /// Returns 1/|scale|, or 1 when |scale| is at most 1e-5, which avoids dividing by zero.
            /// A negative scale still yields a positive factor.
            /// </summary>
            private static float InverseScale(float scale) =>
                Mathf.Abs(scale) > 1e-5f ? 1f / Mathf.Abs(scale) : 1f;
        }

        /// <summary>
        /// Live bindings keyed by GameObject.GetInstanceID(). Tick, both Clear overloads, Suspend
        /// and RebuildAll all look up their Bound here.
        /// </summary>
        private static readonly Dictionary<int, Bound> _bound = new Dictionary<int, Bound>();

        /// <summary>
        /// Attach Dynamic Bone chains + colliders to a beast bundle instance;
        /// re-binding replaces any chains a previous call created.
        /// </summary>
        public static void BindToBundle(GameObject bundleInstance, string species, char sex)
        {
            // Clearing first releases the chains and colliders from an earlier bind and restores
            // wing poses before new components are added to the same bones.
            Clear(bundleInstance);
            // Clear also ignores null, so a null bundle changes nothing.
            if (bundleInstance == null) return;

            var bound = new Bound { Bundle = bundleInstance, Species = species, Sex = sex };
            // Clear has already removed any earlier entry under this ID, so this adds a fresh one.
            _bound[bundleInstance.GetInstanceID()] = bound;

            // An existing TailPhysicsLifetime is reused, so repeated binds keep a single component
            // per bundle, and the instance ID is stored on it.
            var lifetime = bundleInstance.GetComponent<TailPhysicsLifetime>();
            if (lifetime == null) lifetime = bundleInstance.AddComponent<TailPhysicsLifetime>();
            lifetime.BundleId = bundleInstance.GetInstanceID();

            // Only this first build logs; rebuilds triggered by config changes pass log: false.
            Build(bound, log: true);
        }

        /// <summary>
        /// Per-frame work for a tracked bundle: keeps the in-body colliders
        /// glued to the legs and spine and, while the beast is flying, suspends
        /// the wing and tail chains; on landing the wings get their modelled pose back.
        /// </summary>
        public static void Tick(GameObject bundleInstance, bool flying = false)
        {
            // Cheap exit when nothing at all is bound.
            if (bundleInstance == null || _bound.Count == 0) return;
            if (!_bound.TryGetValue(bundleInstance.GetInstanceID(), out var bound)) return;

            // Colliders are re-glued before any chain.Tick call, so the chains stepped below see
            // this frame's bone positions.
            foreach (var col in bound.Colliders) col.Sync();

            // On the frame flying turns false, every recorded wing bone is reset to its bind-time
            // localRotation, including pose-only entries. The reset runs before the chains tick
            // again.
            if (bound.Flying && !flying)
                foreach (var wing in bound.Wings)
                    if (wing.Bone != null) wing.Bone.localRotation = wing.Pose;
            // Storing the flag every call makes the landing reset run once per flight.
            bound.Flying = flying;
            foreach (var chain in bound.Chains)
            {
                // While flying, wing chains and chains whose cleaned root name matches TailName
                // are suspended. Ear chains keep ticking. For example, a root "WolfTail1.002"
                // cleans to "WolfTail1" and matches.
                if (flying && (bound.Wings.Any(w => w.Chain == chain) || TailName.IsMatch(Clean(chain.Solver.m_Root))))
                {
                    chain.Suspend();
                    continue;
                }
                // Grounded chains, and ear chains in flight, are stepped through their wrapper's
                // Tick.
                chain.Tick();
            }
        }

        /// <summary>
        /// Tear down every chain attached to this bundle instance and put the
        /// wing bones back into their modelled pose.
        /// </summary>
        public static void Clear(GameObject bundleInstance)
        {
            if (bundleInstance == null) return;
            Clear(bundleInstance.GetInstanceID());
        }

        /// <summary>
        /// Lets a caller that holds only the stored instance ID release a binding; an unknown ID is
        /// ignored. The entry is removed before Release runs.
        /// </summary>
        internal static void Clear(int id)
        {
            if (!_bound.TryGetValue(id, out var bound)) return;
            _bound.Remove(id);
            Release(bound);
        }

        /// <summary>
        /// 3LOD swaps only enable and disable child branches, so a suspended
        /// chain can safely wake up later without re-sampling the bundle.
        /// </summary>
        internal static void Suspend(int id)
        {
            // Unlike Clear, this keeps the Bound in _bound, so a later Tick calls Tick on these
            // same chains again. Unknown IDs are ignored.
            if (!_bound.TryGetValue(id, out var bound)) return;
            foreach (var chain in bound.Chains) chain.Suspend();
        }

        /// <summary>
        /// Releases every binding and then empties the dictionary. Release never touches _bound, so
        /// enumerating Values while releasing is fine.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var b in _bound.Values) Release(b);
            _bound.Clear();
        }

        // ----------------------------------------------------------- bind / bake

        private static void BindConfig(ConfigFile config)
        {
            // Higher ConfigurationManagerAttributes.Order values are listed first, so Enabled
            // (100) heads the section and HipColliderRadius (84) comes last.
            Enabled = config.Bind("TailPhysics", "Enabled", true, new ConfigDescription(
                "Tail, ear and grounded dragon-wing physics for beast bodies. Off leaves these bones in their modelled ground pose; " +
                "airborne dragon wings still flap.",
                null, new ConfigurationManagerAttributes { Order = 100 }));
            TailRoots = config.Bind("TailPhysics", "TailRoots", "auto", new ConfigDescription(
                "'auto' = every bone whose name ends in Tail<number> and whose parent does not (LynxTail1, FoxTail1, VixenTail1, WolfTail1, PantherTail1, ...). " +
                "Or a comma-separated list of exact bone names.", null,
                new ConfigurationManagerAttributes { Order = 90, IsAdvanced = true }));
            EarRoots = config.Bind("TailPhysics", "EarRoots", "auto", new ConfigDescription(
                "'auto' = every bone whose name starts with Ear and whose parent does not (Ear_L, Ear_R). " +
                "Or a comma-separated list of exact bone names. Empty = no ear physics.", null,
                new ConfigurationManagerAttributes { Order = 89, IsAdvanced = true }));
            WingChains = config.Bind("TailPhysics", "WingChains", true, new ConfigDescription(
                "Dynamic Bone inertia on dragon wings while grounded; airborne wings flap procedurally.", null,
                new ConfigurationManagerAttributes { Order = 83 }));
            WingRoots = config.Bind("TailPhysics", "WingRoots", "auto", new ConfigDescription(
                "'auto' finds LeftWing and RightWing roots. A comma-separated list selects exact wing bone names.", null,
                new ConfigurationManagerAttributes { Order = 82, IsAdvanced = true }));
            AddColliders = config.Bind("TailPhysics", "AddColliders", true, new ConfigDescription(
                "Keep the tail out of the pelvis and thighs (a tall capsule around the spine axis plus one sphere per thigh, sized like the original BeastTribes prefabs).", null,
                new ConfigurationManagerAttributes { Order = 88 }));
            // AcceptableValueRange keeps the rate between 0 and 240 Hz.
            UpdateRate = config.Bind("TailPhysics", "UpdateRate", 60f, new ConfigDescription(
                "Simulation steps per second. The physics is sub-stepped to this rate so it feels the same at any frame rate; 0 = one step per rendered frame (frame-rate dependent, the old behaviour).",
                new AcceptableValueRange<float>(0f, 240f),
                new ConfigurationManagerAttributes { Order = 87, IsAdvanced = true }));
            // With the default 95, a chain root whose lossyScale.x is 95 gets a unit factor of 1
            // in Configure.
            ReferenceScale = config.Bind("TailPhysics", "ReferenceScale", 95f, new ConfigDescription(
                "Model-unit scale of the BeastTribes rigs (bone lossyScale). Gravity and CollisionRadius are given in 1/10000 of a model unit like in the CompatShim; this converts them to metres.",
                new AcceptableValueRange<float>(1f, 1000f),
                new ConfigurationManagerAttributes { Order = 86, IsAdvanced = true }));
            SpineColliderSkipWithin = config.Bind("TailPhysics", "SpineColliderSkipWithin", 0.07f, new ConfigDescription(
                "Metres. A tail whose root bone sits closer than this to the spine axis gets no hip collider (the capsule around that axis would only push such a tail sideways off its own line).",
                new AcceptableValueRange<float>(0f, 0.5f),
                new ConfigurationManagerAttributes { Order = 85, IsAdvanced = true }));
            HipColliderRadius = config.Bind("TailPhysics", "HipColliderRadius", 0.12f, new ConfigDescription(
                "Metres. Radius of the capsule around the spine axis that keeps the tail out of the pelvis. The original 0.285 is wider than the distance between the spine and most tail roots and forces the tail base horizontal; 0.12 ≈ the pelvis.",
                new AcceptableValueRange<float>(0f, 0.5f),
                new ConfigurationManagerAttributes { Order = 84, IsAdvanced = true }));

            // Tail defaults: base Stiffness 3.5% and StiffnessAtTip 66, so the tip's stiffness is
            // 66% of the base value. Damping and Elasticity taper the same way with 75 and 78.
            Tail = BindChain(config, "TailPhysics - Dynamic Bone tail chain",
                damping: 15f, elasticity: 1.7f, stiffness: 3.5f, inert: 10f, gravity: -0.1f, endLength: 10f,
                dampingTip: 75f, elasticityTip: 78f, stiffnessTip: 66f);
            // Ear and wing sections leave every *AtTip at 100, so Gradient returns null and their
            // chains are uniform.
            Ear = BindChain(config, "TailPhysics - Dynamic Bone ear chains",
                damping: 25f, elasticity: 15f, stiffness: 50f, inert: 20f, gravity: 0f, endLength: 50f);
            Wing = BindChain(config, "TailPhysics - Dynamic Bone wing chains",
                damping: 20f, elasticity: 10f, stiffness: 70f, inert: 30f, gravity: 0f, endLength: 0f);

            // Applied live from the configuration manager.
            Enabled.SettingChanged += (_, _) => RebuildAll();
            // Each global entry triggers a full release-and-rebuild of all live bindings; the
            // lambdas ignore sender and event args.
            TailRoots.SettingChanged += (_, _) => RebuildAll();
            EarRoots.SettingChanged += (_, _) => RebuildAll();
            WingRoots.SettingChanged += (_, _) => RebuildAll();
            WingChains.SettingChanged += (_, _) => RebuildAll();
            AddColliders.SettingChanged += (_, _) => RebuildAll();
            UpdateRate.SettingChanged += (_, _) => RebuildAll();
            ReferenceScale.SettingChanged += (_, _) => RebuildAll();
            SpineColliderSkipWithin.SettingChanged += (_, _) => RebuildAll();
            HipColliderRadius.SettingChanged += (_, _) => RebuildAll();
            // The twelve per-chain entries of all three kinds are hooked the same way.
            foreach (var chain in new[] { Tail, Ear, Wing })
                foreach (var entry in chain.All) entry.SettingChanged += (_, _) => RebuildAll();
        }

        /// <summary>
        /// Binds the twelve entries of one chain kind under the given section. The gravity
        /// parameter is stored as the "Gravity" entry in ForceY, and CollisionRadius always
        /// defaults to 8.
        /// </summary>
        private static ChainConfig BindChain(ConfigFile config, string section, float damping, float elasticity,
            float stiffness, float inert, float gravity, float endLength = 50f,
            float dampingTip = Pct, float elasticityTip = Pct, float stiffnessTip = Pct, float inertTip = Pct)
        {
            // The local function post-decrements order on each bind, and the initializer runs in
            // textual order. Damping gets 50, Elasticity 49, and so on down to GradientShape at
            // 39, keeping the listed order.
            int order = 50;
            ConfigEntry<float> F(string name, float def, string desc, float min, float max) =>
                config.Bind(section, name, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { Order = order-- }));
            return new ChainConfig
            {
                Damping = F("Damping", damping, "% — how quickly swinging dies out (0 = swings forever, 100 = no swing).", 0f, Pct),
                Elasticity = F("Elasticity", elasticity, "% — how fast bones spring back to the modelled pose after being displaced (0 = never).", 0f, Pct),
                Stiffness = F("Stiffness", stiffness, "% — how far bones may leave the modelled pose at all (0 = fully free, 100 = rigid). Main 'hold the pose' knob.", 0f, Pct),
                Inert = F("Inert", inert, "% — how much of the character's own movement the chain follows instantly (0 = full lag/inertia, 100 = no lag).", 0f, Pct),
                EndLength = F("EndLength", endLength, "% — extra virtual bone appended at the chain tip, as a percentage of the last bone's length (0 = off).", 0f, 200f),
                ForceY = F("Gravity", gravity, "Constant downward pull, in 1/10000 model units per step (-1 = the original BeastTribes value, 0 = none). More negative = droops lower and falls faster; 0 = keeps its pose when idle.", -50f, 50f),
                Radius = F("CollisionRadius", 8f, "Collision radius of each bone against the hip/leg colliders, in 1/10000 model units (8 = the original value). Tails only.", 0f, 500f),
                DampingTip = F("DampingAtTip", dampingTip, "Gradient: Damping at the tail tip as % of the base value (100 = same along the whole chain). Bones in between blend according to GradientShape.", 0f, Pct),
                ElasticityTip = F("ElasticityAtTip", elasticityTip, "Gradient: Elasticity at the tip as % of the base value (100 = uniform).", 0f, Pct),
                StiffnessTip = F("StiffnessAtTip", stiffnessTip, "Gradient: Stiffness at the tip as % of the base value (100 = uniform). Lower = a firm base with a free-swinging tip.", 0f, Pct),
                InertTip = F("InertAtTip", inertTip, "Gradient: Inert at the tip as % of the base value (100 = uniform).", 0f, Pct),
                GradientShape = F("GradientShape", 50f, "How the gradients fall off from base to tip: 50 = straight line, lower = values drop quickly right after the base, higher = stay near the base value for longer and drop near the tip.", 5f, Pct),
            };
        }

        /// <summary>
        /// Dynamic Bone's gradient distribution for one tip/base ratio: the
        /// curve is 1 at bone fraction 0 and 1-(1-tip)*t^(shape/50) further
        /// along, so the tip ends at "%Tip of the base". Returns null for 100%
        /// tip (= uniform, no curve needed so the solver skips the per-bone
        /// evaluation).
        /// </summary>
        private static AnimationCurve Gradient(float tipPercent, float shapePercent)
        {
            // The tip share is clamped to 0..1. At 99.9% or more, null is returned and the
            // parameter stays uniform.
            var tip = Mathf.Clamp01(tipPercent / Pct);
            if (tip >= 0.999f) return null;
            // Example with tip 66 and shape 50: the exponent is 1, so keys run linearly from 1 at
            // t=0, through 0.83 at t=0.5, to 0.66 at t=1. With shape 25 the exponent is 0.5, and
            // t=0.25 already reaches 0.83.
            var exponent = Mathf.Max(0.05f, shapePercent / 50f); // 50% = straight line, less = fades to the tip, more = stays at the base
            var keyframes = new Keyframe[9];
            for (int i = 0; i < 9; i++)
            {
                // Nine evenly spaced samples, at t = 0, 0.125, … 1.
                var t = i / 8f;
                keyframes[i] = new Keyframe(t, 1f - (1f - tip) * Mathf.Pow(t, exponent));
            }
            var curve = new AnimationCurve(keyframes);
            // SmoothTangents with weight 0 on every key lets the curve pass smoothly through the
            // nine samples.
            for (int i = 0; i < 9; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }

        /// <summary>
        /// Mount one Dynamic Bone chain on <paramref name="root"/> following the
        /// Inspector key order: Root/Bones, Update/Timing, Spring/Damping, Force, Collider, Rarely Used.
        /// </summary>
        private static void Configure(DynamicBone solver, Transform root, ChainConfig cfg, List<ColliderBinding> colliders)
        {
            // Only the x axis of the root's lossy scale is used, floored at 1e-5 so the division
            // below cannot blow up.
            var ownScale = Mathf.Max(Mathf.Abs(root.lossyScale.x), 1e-5f);
            // Example: a ReferenceScale of 95 with a root scale of 95 gives 1, so Radius 8 becomes
            // 0.0008 and Gravity -0.1 becomes -0.00001. A root scale of 47.5 gives 2 and doubles
            // both.
            var unitScale = ReferenceScale.Value / ownScale;
            var shape = cfg.GradientShape.Value;
            solver.m_Root = root;
            solver.m_UpdateRate = UpdateRate.Value;
            solver.m_UpdateMode = DynamicBone.UpdateMode.Normal;
            // Percentages become fractions, so Damping 15 gives 0.15 and EndLength 10 gives 0.1.
            solver.m_Damping = cfg.Damping.Value / Pct;
            solver.m_Elasticity = cfg.Elasticity.Value / Pct;
            solver.m_Stiffness = cfg.Stiffness.Value / Pct;
            solver.m_Inert = cfg.Inert.Value / Pct;
            solver.m_EndLength = cfg.EndLength.Value / Pct;
            solver.m_Radius = cfg.Radius.Value / UiScale * unitScale;
            // Gravity is zeroed; the configured pull goes through m_Force instead, on the Y axis
            // only.
            solver.m_Gravity = Vector3.zero;
            solver.m_Force = new Vector3(0f, cfg.ForceY.Value / UiScale * unitScale, 0f);
            // Dynamic Bone's own base/end gradients: the chain's base keeps the
            // configured value and the tail tip is eased towards the *AtTip share,
            // so a firm base can carry a free-swinging tip.
            solver.m_DampingDistrib = Gradient(cfg.DampingTip.Value, shape);
            solver.m_ElasticityDistrib = Gradient(cfg.ElasticityTip.Value, shape);
            solver.m_StiffnessDistrib = Gradient(cfg.StiffnessTip.Value, shape);
            solver.m_InertDistrib = Gradient(cfg.InertTip.Value, shape);
            // The colliders are copied into a new list typed as the base class the solver stores.
            solver.m_Colliders = colliders.Select(c => (DynamicBoneColliderBase)c.Collider).ToList();
            // Chains keep simulating at any camera distance.
            solver.m_DistantDisable = false;
            solver.m_Multithread = false;     // keep main-thread deterministic
        }

        /// <summary>
        /// Strips the suffix matched by Suffix from the bone name, so "Hips.001" looks up as
        /// "Hips".
        /// </summary>
        private static string Clean(Transform t) => Suffix.Replace(t.name, "");

        private static void Build(Bound bound, bool log)
        {
            var bundleInstance = bound.Bundle;
            if (bundleInstance == null) return;
            // With physics off, no chains or colliders are created. BindStaticWings still records
            // dragon wing poses, so Tick and Release can restore them after flight.
            if (!Enabled.Value)
            {
                BindStaticWings(bound);
                if (log) Plugin.Log.LogInfo($"[TailPhysics] '{bound.Species}' ({bound.Sex}): disabled by config, bones stay in the modelled pose.");
                return;
            }

            try
            {
                // includeInactive also finds bones on disabled LOD branches.
                var transforms = bundleInstance.GetComponentsInChildren<Transform>(includeInactive: true);
                // Keeps the first transform per cleaned name in GetComponentsInChildren order, so
                // "Hips" and "Hips.001" resolve to the first. Lookups are ordinal and
                // case-sensitive, so explicit root names must match case.
                var byClean = new Dictionary<string, Transform>(StringComparer.Ordinal);
                foreach (var t in transforms)
                {
                    var c = Clean(t);
                    if (!byClean.ContainsKey(c)) byClean[c] = t;
                }

                // 1) body colliders first - the tail chains need them
                var bodyColliders = bound.Colliders;
                var colliderReport = new List<string>();
                // A layout entry whose host bone is missing adds nothing. A missing neighbour
                // leaves Toward null, and Axis then uses Host.up.
                if (AddColliders.Value)
                    foreach (var (hostName, towardName, radius, height, y) in ColliderLayout)
                    {
                        if (!byClean.TryGetValue(hostName, out var host)) continue;
                        byClean.TryGetValue(towardName, out var toward);
                        var go = new GameObject("btfix_physics_" + hostName);
                        // Parented to the bundle root rather than the bone, which is why every
                        // Tick has to re-sync the collider.
                        go.transform.SetParent(bundleInstance.transform, worldPositionStays: false);
                        var col = go.AddComponent<DynamicBoneCollider>();
                        var binding = new ColliderBinding { Host = host, Toward = toward, Label = hostName, Collider = col };
                        bodyColliders.Add(binding);
                        // Synced at once so the collider already sits on its bone before the first
                        // chain step.
                        binding.Sync();

                        // Only the pelvis radius comes from config; the thighs keep 0.1425 from
                        // ColliderLayout.
                        var r = hostName == "Hips" ? HipColliderRadius.Value : radius;
                        col.m_Direction = DynamicBoneColliderBase.Direction.Y;
                        col.m_Bound = DynamicBoneColliderBase.Bound.Outside;
                        col.m_Radius = r;
                        // The hips entry (height 20, r 0.12) gives a capsule height of 2*(20+0.12)
                        // = 40.24. The thighs have height 0 and stay spheres.
                        col.m_Height = height > 0f ? 2f * (height + r) : 0f;
                        // Offset along the capsule's local Y: -0.285 for the hips and 0.19 for
                        // each thigh.
                        col.m_Center = new Vector3(0f, y, 0f);
                        colliderReport.Add($"{host.name}→{(toward != null ? toward.name : "up")}");
                    }

                // 2) tail / ear chains. Matching chains are attached independently:
                // missing ears must not prevent a valid wing hierarchy from loading.
                var chainReport = new List<string>();
                // Tails are attached first and get the body colliders. Ears get an empty list, so
                // they collide with nothing.
                int tails = AttachChains(bound, transforms, byClean, TailRoots.Value, TailName, Tail, bodyColliders, chainReport, "tail");
                int ears = AttachChains(bound, transforms, byClean, EarRoots.Value, EarName, Ear, new List<ColliderBinding>(), chainReport, "ear");
                // Wings are dragon-only and get no colliders (body collisions at
                // wingspan range scatter the wings into an implausible spread).
                var wingsStart = bound.Chains.Count;
                // Wing chains are only attempted for species starting with "dragon" and only while
                // WingChains is on; otherwise the count is 0.
                int wings = bound.Species.StartsWith("dragon", StringComparison.OrdinalIgnoreCase) && WingChains.Value
                    ? AttachChains(bound, transforms, byClean, WingRoots.Value, WingName, Wing, new List<ColliderBinding>(), chainReport, "wing")
                    : 0;
                // Indexing from wingsStart picks exactly the chains added by the wing call. Each
                // root's current localRotation is recorded as the pose restored on landing and on
                // release.
                for (var i = wingsStart; i < bound.Chains.Count; i++)
                {
                    var chain = bound.Chains[i];
                    var root = chain.Solver.m_Root;
                    bound.Wings.Add((chain, root, root.localRotation));
                }
                // Covers non-dragons, WingChains off and dragons with no wing roots found.
                // BindStaticWings returns at once for non-dragons.
                if (bound.Wings.Count == 0) BindStaticWings(bound);

                if (log)
                {
                    // When nothing was mounted, up to 20 distinct cleaned names containing tail,
                    // ear or wing are logged, which helps when writing explicit root lists.
                    if (tails + ears + wings == 0)
                    {
                        var candidates = transforms.Select(Clean)
                            .Where(n => n.IndexOf("tail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        n.IndexOf("ear", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        n.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Distinct().Take(20);
                        Plugin.Log.LogInfo($"[TailPhysics] '{bound.Species}' ({bound.Sex}): no tail/ear/wing chain found among {transforms.Length} bones. Candidates: {string.Join(", ", candidates)}");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"[TailPhysics] '{bound.Species}' ({bound.Sex}): {tails} tail chain(s), {ears} ear chain(s), {wings} wing chain(s), {bodyColliders.Count} collider(s) on [{string.Join(", ", colliderReport)}]. Chains: {string.Join("; ", chainReport)}");
                    }
                }
            }
            catch (Exception e)
            {
                // Release undoes whatever was built before the failure. The Bound stays in _bound,
                // so a later config change rebuilds it.
                Plugin.Log.LogError($"[TailPhysics] Failed to bind '{bound.Species}': {e}");
                Release(bound);
            }
        }

        /// <summary>
        /// Find chain roots by name pattern (or exact names from a config
        /// list) and mount one configured DynamicBone on each. Root bones
        /// with children or an end bone are mounted; childless standalone end
        /// bones are skipped (they have nothing to simulate).
        /// </summary>
        private static int AttachChains(Bound bound, Transform[] all, Dictionary<string, Transform> byClean, string rootsSetting, Regex pattern, ChainConfig cfg, List<ColliderBinding> colliders, List<string> report, string kind)
        {
            var roots = new List<Transform>();
            // "auto" is compared trimmed and case-insensitively. Anything else is treated as a
            // comma list of cleaned bone names.
            if (string.Equals(rootsSetting.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
            {
                // 'Tail' is also mesh/material noise, 'Ear' could appear inside unrelated
                // names: never attach chains to Renderer objects, and only accept a chain
                // top whose parent is not itself part of the chain.
                foreach (var t in all)
                    if (t != null && t.GetComponent<Renderer>() == null && pattern.IsMatch(Clean(t)) &&
                        (t.parent == null || !pattern.IsMatch(Clean(t.parent))))
                        roots.Add(t);
            }
            else
            {
                // Blank items are dropped, so an empty setting yields no roots. Names missing from
                // byClean only produce a warning.
                foreach (var part in rootsSetting.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    if (byClean.TryGetValue(part, out var t)) roots.Add(t);
                    else Plugin.Log.LogWarning($"[TailPhysics] {kind} root '{part}' not found in the bundle skeleton.");
                }
            }

            int mounted = 0;
            // Distinct stops a bone listed twice from being mounted twice.
            foreach (var root in roots.Distinct())
            {
                // A childless root is only mounted when EndLength is above 0, because then the
                // solver has an appended virtual bone to move.
                if (root.childCount == 0 && cfg.EndLength.Value <= 0f) continue; // standalone end bone
                // Checks against every chain already in this Bound, including chains of other
                // kinds, since ears are attached after tails and wings after both. A root equal
                // to, inside or above an existing chain root is skipped.
                if (bound.Chains.Any(c => root.IsChildOf(c.Solver.m_Root) || c.Solver.m_Root.IsChildOf(root)))
                {
                    Plugin.Log.LogWarning($"[TailPhysics] Skipping overlapping {kind} chain '{root.name}'.");
                    continue;
                }
                var chainColliders = colliders;
                var spineInfo = "";
                // A "Hips" binding only exists when AddColliders is on and the bundle has a Hips
                // bone. The skip rule below applies to tails only.
                var hips = colliders.FirstOrDefault(c => c.Label == "Hips");
                if (hips != null && kind == "tail")
                {
                    // The hip capsule is drawn around the spine's own axis; a tail whose
                    // root sits that close to the axis would only be pushed sideways off
                    // its own line by it, so such a tail gets no hip collider.
                    var offset = Vector3.ProjectOnPlane(root.position - hips.Host.position, hips.Axis).magnitude;
                    // The offset is measured perpendicular to the hip axis. With the default 0.07,
                    // a root 0.05 m off the axis loses the hip capsule but keeps both thigh
                    // colliders.
                    var withinColliderReach = offset < SpineColliderSkipWithin.Value;
                    if (withinColliderReach)
                        chainColliders = colliders.Where(c => c != hips).ToList();
                    spineInfo = $", root {offset:F2} m off the spine axis{(withinColliderReach ? " → hip collider skipped" : "")}";
                }
                // The component is created disabled so it never runs with unconfigured values.
                var solver = root.gameObject.AddComponent<DynamicBone>();
                solver.enabled = false;    // configure first, then enable
                try
                {
                    Configure(solver, root, cfg, chainColliders);
                    bound.Chains.Add(new DynamicBoneChain(solver));
                }
                catch
                {
                    // On failure the half-set-up solver is destroyed, and the exception goes on to
                    // Build, which releases the whole binding.
                    UnityEngine.Object.Destroy(solver);
                    throw;
                }
                mounted++;
                // A report entry reads like "FoxTail1 (Dynamic Bone, scale 95, 3 colliders)", with
                // the spine info appended for tails.
                report.Add($"{root.name} (Dynamic Bone, scale {root.lossyScale.x:F0}{(chainColliders.Count > 0 ? $", {chainColliders.Count} colliders" : "")}{spineInfo})");
            }
            return mounted;
        }

        /// <summary>
        /// Record the dragon wing bones and their modelled pose even when no
        /// wing chain is mounted, so the pose can be restored after flight
        /// regardless of whether physics is switched off.
        /// </summary>
        private static void BindStaticWings(Bound bound)
        {
            // Non-dragons record no wing poses at all.
            if (!bound.Species.StartsWith("dragon", StringComparison.OrdinalIgnoreCase)) return;
            var transforms = bound.Bundle.GetComponentsInChildren<Transform>(true);
            // Explicit names are compared with cleaned bone names. With "auto", a bone is taken
            // when its name matches WingName and its parent's does not.
            var explicitRoots = WingRoots.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            var auto = string.Equals(WingRoots.Value.Trim(), "auto", StringComparison.OrdinalIgnoreCase);
            foreach (var transform in transforms)
            {
                var clean = Clean(transform);
                var selected = auto
                    ? WingName.IsMatch(clean) && (transform.parent == null || !WingName.IsMatch(Clean(transform.parent)))
                    : explicitRoots.Contains(clean);
                // A null Chain marks a pose-only entry; Tick never suspends it but restores it on
                // landing.
                if (selected) bound.Wings.Add((null, transform, transform.localRotation));
            }
        }

        /// <summary>
        /// Restores wing poses, releases every chain, then destroys the collider objects.
        /// Afterwards the Bound is empty and can be rebuilt in place.
        /// </summary>
        private static void Release(Bound bound)
        {
            foreach (var wing in bound.Wings)
                if (wing.Bone != null) wing.Bone.localRotation = wing.Pose;
            foreach (var chain in bound.Chains)
            {
                // An exception from one chain is swallowed so the remaining chains and the
                // colliders are still torn down.
                try { chain.Release(); } catch { }
            }
            bound.Chains.Clear();
            bound.Wings.Clear();
            // A rebuilt binding starts grounded, so no stale landing reset fires.
            bound.Flying = false;

            foreach (var col in bound.Colliders)
            {
                if (col.Collider == null) continue;
                // Object.Destroy only takes effect at the end of the frame, so the collider is
                // disabled first to stop it acting in the meantime.
                col.Collider.enabled = false;
                UnityEngine.Object.Destroy(col.Collider.gameObject);
            }
            bound.Colliders.Clear();
        }

        private static void RebuildAll()
        {
            // Iterates over a snapshot of the keys, because Clear(id) removes entries during the
            // loop.
            foreach (var id in _bound.Keys.ToList())
            {
                var bound = _bound[id];
                // Bindings whose bundle has been destroyed are dropped instead of rebuilt.
                if (bound.Bundle == null) { Clear(id); continue; }
                Release(bound);
                // The same Bound object is rebuilt, so its dictionary entry stays valid, and the
                // rebuild stays silent in the log.
                Build(bound, log: false);
            }
        }
    }
}

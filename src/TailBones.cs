/*
 * Drives a DynamicBone solver by hand instead of letting Unity run it. The constructor disables
 * the component and turns off its multithreading. Tick then calls the solver's private Update and
 * LateUpdate at most once per frame. When the object is inactive or time is stopped, Suspend calls
 * its OnDisable and flags a reset, which Tick performs with OnEnable between Update and LateUpdate
 * on the next active frame.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BeastTribesFixesMod
{
    internal sealed class DynamicBoneChain
    {
        /// <summary>
        /// These are open delegates over non-public parameterless instance methods; if any method
        /// is absent, Message throws while the class is first initialised.
        /// </summary>
        private static readonly Action<DynamicBone> UpdateSolver =
            Message("Update");
        private static readonly Action<DynamicBone> LateUpdateSolver =
            Message("LateUpdate");
        private static readonly Action<DynamicBone> RestoreTransforms =
            Message("OnDisable");
        private static readonly Action<DynamicBone> ResetPositions =
            Message("OnEnable");

        internal DynamicBone Solver { get; }

        private bool _needsReset = true;
        private int _lastFrame = -1;

        internal DynamicBoneChain(DynamicBone solver)
        {
            Solver = solver;
            // Disabling stops Unity from calling the solver's own Update and LateUpdate, so only
            // Tick advances it.
            solver.enabled = false;
            solver.m_Multithread = false;
            solver.SetupParticles();
        }

        internal void Suspend()
        {
            if (Solver == null) return;
            RestoreTransforms(Solver);
            _needsReset = true;
        }

        internal void Tick()
        {
            if (Solver == null || Solver.m_Root == null) return;
            if (!Solver.gameObject.activeInHierarchy || Time.deltaTime <= 0f)
            {
                Suspend();
                return;
            }
            // Repeated Tick calls within the same frame are ignored.
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;

            UpdateSolver(Solver);
            if (_needsReset) { ResetPositions(Solver); _needsReset = false; }
            LateUpdateSolver(Solver);
        }

        internal void Release()
        {
            if (Solver == null) return;
            RestoreTransforms(Solver);
            UnityEngine.Object.Destroy(Solver);
        }

        private static Action<DynamicBone> Message(string name)
        {
            var m = typeof(DynamicBone).GetMethod(name,
                BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(typeof(DynamicBone).FullName, name);
            return (Action<DynamicBone>)Delegate.CreateDelegate(typeof(Action<DynamicBone>), m);
        }
    }
}

/*
 * Decides which clip a Croco skin plays and, optionally, how fast that clip's phase advances.
 * CrocoStateMotionSource maps grounded, sprinting and planar speed values to one of eight clip
 * names, and CrocoModelMotionSource reads those values from Animator parameters.
 * CrocoModelGaitTiming drives gait clips from the renderer's measured horizontal world movement,
 * using a GaitCalibration that is validated against the bank when the timing is built, and it
 * plays other clips at their own length. Advance keeps position, clip and rate between calls, so
 * it expects one call per frame with that frame's delta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    public interface IMotionSource
    {
        string Clip { get; }
        bool Airborne { get; }
    }

    public interface IMotionTiming
    {
        /// <summary>Returns the clip's phase in [0,1) after the given seconds.</summary>
        float Advance(string clip, float seconds);
        /// <summary>
        /// Gives the root bone's shift for the clip at the given phase.
        /// </summary>
        V3 RootOffset(string clip, float phase);
    }

    public abstract class CrocoStateMotionSource : IMotionSource
    {
        /// <summary>
        /// The clip names Clip can return, which ValidateBank requires the bank to hold.
        /// </summary>
        private static readonly string[] Clips = { "idle", "walk", "run", "sprint", "backpedal", "strafe_left", "strafe_right", "air" };
        /// <summary>
        /// When false, strafe and backpedal are never chosen, and sideways or backward movement
        /// plays walk, run or sprint.
        /// </summary>
        private readonly bool directional;
        protected CrocoStateMotionSource(bool directional) { this.directional = directional; }
        protected abstract bool Grounded { get; }
        protected abstract bool Sprinting { get; }
        protected abstract float ForwardSpeed { get; }
        protected abstract float RightSpeed { get; }
        public bool Airborne { get { return !Grounded; } }

        public string Clip
        {
            get
            {
                if (!Grounded) return "air";
                float forward = ForwardSpeed, right = RightSpeed;
                float speed = (float)Math.Sqrt(forward * forward + right * right);
                // Example: forward 0.3 and right 0.4 give speed 0.5. A directional source picks
                // strafe_right; otherwise, without sprinting, 0.5 is not below 0.5, so the clip is
                // run.
                if (speed < 0.1f) return "idle";
                if (directional && Math.Abs(right) > Math.Abs(forward)) return right > 0 ? "strafe_right" : "strafe_left";
                if (directional && forward < 0) return "backpedal";
                // Sprinting is checked only after the directional cases, so a strafe still wins
                // over sprint.
                if (Sprinting) return "sprint";
                return speed < 0.5f ? "walk" : "run";
            }
        }

        public static void ValidateBank(MotionBank bank)
        {
            if (bank == null) throw new ArgumentNullException("bank");
            // Find throws InvalidDataException for the first missing name.
            foreach (var clip in Clips) bank.Find(clip);
        }
    }

    public sealed class CrocoModelMotionSource : CrocoStateMotionSource
    {
        private readonly Animator animator;
        public CrocoModelMotionSource(Animator animator, MotionBank bank, bool directional) : base(directional)
        {
            if (!animator) throw new ArgumentException("A Croco model motion source needs the model's Animator");
            this.animator = animator;
        }
        /// <summary>
        /// Each property reads an Animator parameter by its string name.
        /// </summary>
        protected override bool Grounded { get { return animator.GetBool("isGrounded"); } }
        protected override bool Sprinting { get { return animator.GetBool("isSprinting"); } }
        protected override float ForwardSpeed { get { return animator.GetFloat("forwardSpeed"); } }
        protected override float RightSpeed { get { return animator.GetFloat("rightSpeed"); } }
    }

    public sealed class GaitCalibration
    {
        /// <summary>
        /// Index into the bank's bones; the contact cue carrying that bone's name sets the phase
        /// when a gait clip is entered.
        /// </summary>
        public int ReferenceFoot;
        public MotionCue[] ContactCues;
        /// <summary>
        /// Root travel over one full cycle for each gait clip, used by RootOffset.
        /// </summary>
        public readonly Dictionary<string, V3> TravelPerCycle = new Dictionary<string, V3>(StringComparer.Ordinal);
        public double MaximumCyclesPerSecond, Acceleration;
        /// <summary>
        /// A clip counts as a gait clip only if it has a rate here.
        /// </summary>
        public readonly Dictionary<string, float> CyclesPerWorldMetre = new Dictionary<string, float>(StringComparer.Ordinal);

        public void Validate(MotionBank bank)
        {
            if (bank == null) throw new ArgumentNullException("bank");
            if (ReferenceFoot < 0 || ReferenceFoot >= bank.Bones.Length) throw new InvalidDataException("Gait reference foot is not a bone of the bank");
            if (ContactCues == null || !ContactCues.Any(c => c.Name == bank.Bones[ReferenceFoot].Name)) throw new InvalidDataException("No contact cue names the reference foot");
            // Both tables must name the same clips: equal counts, and every travel key present
            // among the rates.
            if (TravelPerCycle.Count != CyclesPerWorldMetre.Count || TravelPerCycle.Keys.Any(k => !CyclesPerWorldMetre.ContainsKey(k))) throw new InvalidDataException("Gait tables name different clips");
            foreach (var pair in CyclesPerWorldMetre)
            {
                if (!bank.Contains(pair.Key)) throw new InvalidDataException("Gait clip missing from the bank: " + pair.Key);
                // The negated comparison also rejects NaN.
                if (!(pair.Value > 0)) throw new InvalidDataException("Gait rate must be positive: " + pair.Key);
            }
            if (!(MaximumCyclesPerSecond > 0) || !(Acceleration > 0)) throw new InvalidDataException("Gait limits must be positive");
        }
    }

    /// <summary>
    /// Gait clips advance with the renderer's planar world speed; other clips play at their own
    /// length from 0 on each change.
    /// </summary>
    public sealed class CrocoModelGaitTiming : IMotionTiming
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly MotionBank bank;
        private readonly GaitCalibration gait;
        private readonly float contact;
        private Vector3? lastPosition;
        private string lastClip;
        private float phase, elapsed;
        private double rate;

        public CrocoModelGaitTiming(SkinnedMeshRenderer renderer, MotionBank bank, GaitCalibration gait)
        {
            if (!renderer || bank == null || gait == null) throw new ArgumentException("Gait timing needs a renderer, a bank and a calibration");
            gait.Validate(bank);
            this.renderer = renderer; this.bank = bank; this.gait = gait;
            // First cannot fail here, because Validate has already found this cue.
            contact = gait.ContactCues.First(c => c.Name == bank.Bones[gait.ReferenceFoot].Name).Time;
        }

        public float Advance(string clip, float seconds)
        {
            var position = renderer.transform.position;
            float speed = 0;
            // The first call, or a zero time step, counts as standing still.
            if (lastPosition.HasValue && seconds > 0)
            {
                var moved = position - lastPosition.Value;
                // Vertical movement is ignored; only the x and z distance per second counts.
                speed = (float)Math.Sqrt(moved.x * moved.x + moved.z * moved.z) / seconds;
            }
            lastPosition = position;
            bool entering = clip != lastClip;
            lastClip = clip;
            float perMetre;
            if (!gait.CyclesPerWorldMetre.TryGetValue(clip, out perMetre))
            {
                // Resetting the rate makes a later return to a gait clip ramp up from rest.
                rate = 0;
                elapsed = entering ? 0 : elapsed + seconds;
                return phase = Wrap(elapsed / bank.Find(clip).Seconds);
            }
            // The rate moves toward the speed's rate, capped, at the calibrated acceleration.
            double target = Math.Min(speed * perMetre, gait.MaximumCyclesPerSecond), step = gait.Acceleration * seconds;
            // Example: with rate 1, target 3, Acceleration 4 and 0.25 seconds, the step is 1, so
            // the rate becomes 2. The same step is used when slowing toward a lower target.
            rate = rate < target ? Math.Min(target, rate + step) : Math.Max(target, rate - step);
            // Entering a gait clip jumps to the reference foot's contact time. Otherwise, for
            // example, a phase of 0.9 plus rate 2 times 0.1 seconds gives 1.1, which wraps to 0.1.
            return phase = entering ? contact : Wrap(phase + (float)(rate * seconds));
        }

        public V3 RootOffset(string clip, float phase)
        {
            V3 travel;
            // Example: a travel of (0, 0, 1.2) at phase 0.5 gives (0, 0, -0.6). Clips without a
            // travel entry get no offset.
            return gait.TravelPerCycle.TryGetValue(clip, out travel) ? travel * -phase : new V3();
        }

        /// <summary>
        /// Keeps the fraction in [0, 1) for negative values too: -0.25 becomes 0.75.
        /// </summary>
        private static float Wrap(float value) { return value - (float)Math.Floor(value); }
    }
}

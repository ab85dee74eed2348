/*
 * Turns a gym session's start time, tempo and set length into animation cycle counts, then maps
 * cycles or crank angles to local positions of feet, grips and handles on each station. The Cycles
 * helpers read only the session and the current time, so any client with the same session data
 * gets the same pose. A null or resting session gives zero cycles, so the props stay at their rest
 * pose.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyGym
{
    static class GymMotion
    {
        const float StrideLength = .72f;

        /// <summary>
        /// Cycles eases in and out. Within .32 tempo-seconds of the start, distance is t²/.64,
        /// reaching .16 at t = .32 with slope 1. The end mirrors this, and the middle is t − .16,
        /// so the curve has no jumps. Example: full = 10 and t = 5 give distance 4.84, and with
        /// count 7 the result is 7 × 4.84 / 9.68 = 3.5 cycles.
        /// </summary>
        static float Cycles(GymSession session, double now, int count)
        {
            if (session == null || session.Resting) return 0;
            float full = (float)session.SetSeconds * session.Tempo;
            // Clamping t to full stops the motion once the set time has passed.
            float t = Mathf.Clamp((float)(now - session.Started) * session.Tempo, 0, full);
            float left = full - t, distance = t < .32f ? t * t / .64f :
                left < .32f ? full - .32f - left * left / .64f : t - .16f;
            return count * distance / 9.68f;
        }

        internal static float PedalCycles(GymSession session, double now) => Cycles(session, now, 7);
        internal static float PedalAngle(GymSession session, double now) =>
            2 * Mathf.PI * PedalCycles(session, now);

        /// <summary>
        /// Reps advance linearly with no easing: for example, 20 s at tempo 1 with 10 repetitions
        /// per set gives 20 × 1 × 10 / 10 = 20.
        /// </summary>
        internal static float RepCycles(GymSession session, double now)
        {
            if (session == null || session.Resting) return 0;
            return Mathf.Clamp((float)(now - session.Started), 0, (float)session.SetSeconds) *
                   session.Tempo * GymWorld.RepetitionsPerSet(session.Station) / 10f;
        }

        /// <summary>
        /// This path does no null check and has no upper clamp, so balance motion keeps growing
        /// after SetSeconds.
        /// </summary>
        internal static float BalanceCycles(GymSession session, double now) =>
            session.Resting ? 0 : Mathf.Max(0, (float)(now - session.Started)) * session.Tempo * .3f;

        internal static Vector3 PedalFoot(int station, int side, float angle)
        {
            // Station 10 uses a larger crank radius, a higher hub and a circular fore-aft path.
            // The other stations use a .43 reach, which stretches the path front to back. Side is
            // ±1 to mirror the two feet.
            float radius = station == 10 ? .205f : .18f;
            return new Vector3(side * .24f, (station == 10 ? .56f : .4f) + side * radius * Mathf.Sin(angle),
                .12f - side * (station == 10 ? radius : .43f) * Mathf.Cos(angle));
        }

        internal static Vector3 BikeGrip(int side) => new Vector3(side * .34f, 1.53f, .43f);
        internal static Vector3 EllipticalGrip(int side, float angle)
        {
            // Side flips the sign of the cosine, so the two grips move in opposite directions as
            // the pedals turn.
            float leg = side * Mathf.Cos(angle);
            return new Vector3(side * .36f, 1.71f - .035f * leg, .41f + .14f * leg);
        }

        internal static float RunCycles(GymSession session, double now) => Cycles(session, now, 12);
        /// <summary>
        /// One cycle is a step with each foot, so the belt moves two stride lengths per cycle.
        /// </summary>
        internal static float BeltTravel(float cycles) => cycles * (2 * StrideLength);

        internal static Vector3 RunFoot(int side, float cycles)
        {
            // The left foot is offset by half a cycle. In the first half of its phase, a foot is
            // planted at a fixed height and slides back linearly from +.36 to −.36.
            float phase = Mathf.Repeat(cycles + (side < 0 ? .5f : 0), 1);
            if (phase < .5f) return new Vector3(side * .18f, .38f, StrideLength * (.5f - 2 * phase));
            float t = phase * 2 - 1, lift = Mathf.Sin(Mathf.PI * t);
            // During the swing, t − sin(2πt)/2π moves the foot from −.36 back to +.36 with zero
            // speed at both ends. The lift follows sin² and peaks .29 above the belt.
            float run = t - Mathf.Sin(2 * Mathf.PI * t) / (2 * Mathf.PI);
            return new Vector3(side * .18f, .38f + .29f * lift * lift, StrideLength * (run - .5f));
        }

        /// <summary>
        /// The slide is complete at rep .77 and the pull starts at .45, so the two phases overlap.
        /// </summary>
        internal static float RowSlide(float rep) => Mathf.SmoothStep(0, 1, Mathf.Clamp01(rep / .77f));
        internal static float RowPull(float rep) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.45f, 1, rep));
        internal static Vector3 RowHandle(float rep)
        {
            float slide = RowSlide(rep), pull = RowPull(rep);
            return new Vector3(0, .98f + .2f * pull, .55f - .5f * slide - .24f * pull);
        }

        internal static Vector3 JumpFoot(int side, float rep)
        {
            // Height rises smoothly by .44 up to rep .68, with an extra sine hump on top. The foot
            // moves forward from −.34 to .43 between rep .25 and .93.
            float lift = Mathf.Sin(Mathf.PI * rep);
            float clear = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.25f, .93f, rep));
            return new Vector3(side * .22f,
                .14f + .44f * Mathf.SmoothStep(0, 1, Mathf.Clamp01(rep / .68f)) + .26f * lift,
                -.34f + .77f * clear);
        }
    }
}

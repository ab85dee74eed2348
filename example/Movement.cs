// The host's part for movement: a ramp and a pool on the quay, and what walking, jumping and `show` tell of the player's body.
using UnityEngine;

namespace Example
{
    public partial class Host
    {
        // West of the ship, clear of the gym's spots: a 20° ramp rising north from its foot, and 3 m deep water standing on the quay.
        public static readonly Vector3 RampFoot = new Vector3(-17, Top, -30), Pool = new Vector3(-17, Top, -50);
        float lastJump, lastSpeed, lastTop;

        static void Playground()
        {
            const float slope = 20, length = 14;
            var ramp = Box("Ramp", null, Vector3.zero, new Vector3(6, 1, length), "Colliders").transform;
            ramp.rotation = Quaternion.Euler(-slope, 0, 0);
            ramp.position = RampFoot + ramp.forward * (length / 2) - ramp.up * .5f;
            var water = Box("Pool water", null, Pool + Vector3.up * 1.5f, new Vector3(4, 3, 4), "Water");
            water.GetComponent<Collider>().isTrigger = true;
        }

        // Runs the frames of a walk, keeping its mean and top speed over the ground.
        void Stride(int frames, System.Action<int> each = null)
        {
            Vector3 from = Player.transform.position;
            lastTop = 0;
            for (int i = 0; i < frames; i++)
            {
                each?.Invoke(i);
                Frames(1);
                var v = Player.thisController.velocity;
                lastTop = Mathf.Max(lastTop, new Vector2(v.x, v.z).magnitude);
            }
            Vector3 d = Player.transform.position - from;
            lastSpeed = frames > 0 ? new Vector2(d.x, d.z).magnitude / (frames * Step) : 0;
            each?.Invoke(frames);
            Print("Walked " + F(lastSpeed * frames * Step) + " m: " + F(lastSpeed) + " m/s, top " + F(lastTop) + " m/s, uphill " + F(Player.slopeIntensity)
                + ", sprint x" + F(Player.sprintMultiplier) + ".");
        }

        void ShowMovement()
        {
            var p = Player;
            var step = p.movementAudio ? p.movementAudio.LastOneShot : default;
            var noises = RoundManager.Instance ? RoundManager.Instance.noises : null;
            var noise = noises != null && noises.Count > 0 ? noises[noises.Count - 1] : default;
            Print("body: last walk " + F(lastSpeed) + " m/s, top " + F(lastTop) + " m/s, last jump " + F(lastJump) + " m, carrying " + F(p.carryWeight)
                + ", fov " + p.gameplayCamera.fieldOfView.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + ", air " + F(p.drowningTimer) + (p.isUnderwater ? " under water" : ""));
            if (step.clip) Print("footstep: volume " + F(step.volume) + ", noise " + F(noise.range) + " m at " + F(noise.loudness));
        }
    }
}

using RoR2;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Wall run: airborne against a world-layer surface and moving along it, he runs along it at
    /// Tuning.WallSpeed, scaled by his move speed. Travel steeper downward than
    /// Tuning.WallMinimumAngle drops him off; a jump on the wall pushes him off it. The owner drives
    /// the motor; every peer fills the View values, copies it does not drive from their measured
    /// motion and the same raycasts.
    /// </summary>
    public sealed class WallRun : MonoBehaviour
    {
        public static float Reach = 0.55f;          // probe length past the body radius
        public static float MaxNormalY = 0.6f;      // surfaces whose normal rises less than this are walls
        public static float MinAlong = 0.35f;       // share of the wish that must lie along the wall
        public static float Stick = 1.5f;           // most m/s toward or off the wall that holds his distance
        public static float Hold = 0.05f;           // gap kept between his radius and the wall
        public static float Regrab = 0.35f;         // seconds after leaving before a wall is taken again
        public static float JumpOut = 0.6f, JumpAlong = 0.5f;
        public static float JumpGrace = 0.15f;      // the jump stays the wall run's this long after a wall jump
        public static float RemoteMinSpeed = 1.5f, RemoteStill = 0.6f, RemoteSlack = 5f;
        public static float Ballistic = 8f;         // measured downward acceleration (m/s²) that marks free flight

        private CharacterBody body;
        private CharacterMotor motor;
        private RMadaraRemoteMotion motion;
        private bool running, jumpWasDown;
        private float regrabAt = -9f, graceUntil = -9f, lastVy;
        private readonly Vector3[] dirs = new Vector3[7];

        public bool ViewRunning { get; private set; }
        public bool ViewStanding { get; private set; }
        public Vector3 ViewTravel { get; private set; } = Vector3.forward;
        public Vector3 ViewNormal { get; private set; } = Vector3.back;
        public Vector3 ViewContact { get; private set; }
        public string ViewSurface { get; private set; } = "";

        /// <summary>
        /// Nothing is needed globally: each body carries its own component.
        /// </summary>
        public static void Install() { }

        private void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        private bool Authority { get { return motor && motor.hasEffectiveAuthority; } }

        /// <summary>
        /// True while he is on a wall, and briefly after a wall jump, so the main state leaves the
        /// jump button to the wall run.
        /// </summary>
        public bool OwnsJump()
        {
            return Authority && (running || Time.fixedTime < graceUntil);
        }

        private float Speed
        {
            get { return Tuning.WallSpeed.Value * (body.baseMoveSpeed > 0.01f ? body.moveSpeed / body.baseMoveSpeed : 1f); }
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.zero; }

        // The nearest wall among rays toward the wall held last, along the given directions and to
        // both sides of them.
        private bool FindWall(Vector3 a, Vector3 b, bool held, out RaycastHit best)
        {
            int n = 0;
            if (held) dirs[n++] = -ViewNormal;
            foreach (var d in new[] { Flat(a), Flat(b) })
                if (d != Vector3.zero) { dirs[n++] = d; var side = Vector3.Cross(Vector3.up, d); dirs[n++] = side; dirs[n++] = -side; }
            best = default(RaycastHit);
            bool found = false;
            float reach = body.radius + Reach;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h;
                if (!Physics.Raycast(body.corePosition, dirs[i], out h, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(h.normal.y) >= MaxNormalY) continue;
                if (!found || h.distance < best.distance) { best = h; found = true; }
            }
            return found;
        }

        // The wished travel: move input tilted by the aim's pitch as far as the input runs along
        // the aim, so pressing forward while looking up climbs.
        private Vector3 Wish()
        {
            var bank = body.inputBank;
            if (!bank) return Vector3.zero;
            var m = Flat(bank.moveVector);
            if (m == Vector3.zero) return m;
            var aim = bank.aimDirection.normalized;
            float lead = Vector3.Dot(m, Flat(aim));
            float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * lead;
            return m * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
        }

        private static float Pitch(Vector3 v) { return Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg; }

        private void Take(RaycastHit hit)
        {
            ViewNormal = hit.normal;
            ViewContact = hit.point;
            ViewSurface = hit.collider ? hit.collider.name : "";
        }

        // A travel that never lies along the normal, for the view's rotation.
        private void SetTravel(Vector3 t)
        {
            if (t.sqrMagnitude < 0.0001f) t = Vector3.ProjectOnPlane(ViewTravel, ViewNormal);
            if (t.sqrMagnitude < 0.0001f) t = Vector3.Cross(ViewNormal, Vector3.up);
            ViewTravel = t.normalized;
        }

        private void Stop(string why)
        {
            if (running) Combat.Trace?.Invoke("WALLRUN stop " + why + " t=" + Time.fixedTime.ToString("0.000"));
            running = false;
            regrabAt = Time.fixedTime + Regrab;
        }

        private void FixedUpdate()
        {
            if (!body || !motor) return;
            if (!motion) motion = RMadaraRemoteMotion.For(body);
            if (Authority) Drive();
            if (!Authority || (motion && motion.Remote)) Measure();
            else { ViewRunning = running; }
        }

        private void Drive()
        {
            var bank = body.inputBank;
            bool jumpDown = bank && bank.jump.down;
            // Only a press made while already on the wall jumps off it; the press that left the
            // ground is not one.
            bool jumpPressed = jumpDown && !jumpWasDown && running;
            jumpWasDown = jumpDown;
            bool alive = body.healthComponent && body.healthComponent.alive;
            if (motor.isGrounded || !alive) { if (running) Stop(alive ? "ground" : "dead"); ViewStanding = false; return; }

            var wish = Wish();
            RaycastHit hit;
            if (!running && Time.fixedTime < regrabAt) return;
            if (!FindWall(wish, motor.velocity, running, out hit)) { if (running) Stop("edge"); return; }
            var along = Vector3.ProjectOnPlane(wish, hit.normal);
            bool moving = along.magnitude >= MinAlong;
            if (moving && Pitch(along) < Tuning.WallMinimumAngle.Value) { if (running) Stop("angle"); return; }
            if (!running)
            {
                // He only takes a wall while moving along it, and not while he still rises faster
                // than the run would carry him, so a jump beside a wall keeps its height.
                if (!moving || motor.velocity.y > along.normalized.y * Speed + 1f) return;
                running = true;
                Combat.Trace?.Invoke("WALLRUN start surface=" + (hit.collider ? hit.collider.name : "?") + " speed=" + Speed.ToString("0.0") + " t=" + Time.fixedTime.ToString("0.000"));
            }
            Take(hit);
            SetTravel(moving ? along : Vector3.zero);
            ViewStanding = !moving;

            if (jumpPressed)
            {
                float jp = body.jumpPower;
                motor.velocity = Vector3.up * jp + ViewNormal * jp * JumpOut + Flat(ViewTravel) * Speed * JumpAlong;
                // The wall jump counts as the first jump, so the second is still his.
                motor.jumpCount = 1;
                graceUntil = Time.fixedTime + JumpGrace;
                Stop("jump");
                ViewStanding = false;
                return;
            }
            // He is held a little off the surface: pulled in when the gap grows, eased out when it
            // closes, so the motor never grinds his travel against the wall.
            float gap = hit.distance - body.radius - Hold;
            var v = (moving ? ViewTravel * Speed : Vector3.zero) - ViewNormal * Mathf.Clamp(gap * 10f, -Stick, Stick);
            motor.velocity = v;
            // The motor steers toward the same horizontal speed, so its air control does not pull
            // against the run.
            motor.moveDirection = new Vector3(v.x, 0f, v.z) / Mathf.Max(0.01f, body.moveSpeed);
        }

        // Copies this peer does not drive: the wall from the same raycasts, travel and stillness
        // from the measured motion.
        private void Measure()
        {
            var vel = motion ? motion.Velocity : motor.velocity;
            bool grounded = motion ? motion.Grounded : motor.isGrounded;
            // Falling under gravity, as in a jump beside a wall, is flight, not a run.
            bool flying = (vel.y - lastVy) / Time.fixedDeltaTime < -Ballistic;
            lastVy = vel.y;
            RaycastHit hit;
            if (grounded || flying || !FindWall(vel, transform.forward, ViewRunning, out hit)) { ViewRunning = ViewStanding = false; return; }
            var along = Vector3.ProjectOnPlane(vel, hit.normal);
            bool still = vel.magnitude < RemoteStill;
            bool run = along.magnitude >= RemoteMinSpeed && Pitch(along) >= Tuning.WallMinimumAngle.Value - RemoteSlack;
            // Stillness only counts on a wall already held, so the top of a jump beside a wall
            // is not taken for standing on it.
            if (!run && !(still && ViewRunning)) { ViewRunning = ViewStanding = false; return; }
            Take(hit);
            SetTravel(run ? along : Vector3.zero);
            ViewStanding = !run;
            ViewRunning = true;
        }
    }
}

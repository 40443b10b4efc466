using System;
using System.Collections.Generic;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// A hit absorbed by the barrier.
    ///   t0   palm FLASH; hit FLASH on the shell at the impact point, facing the camera
    ///   t0-.28 ripple spreading out on the shield surface at the impact point
    ///   t0-.42 the STREAKS: filaments that curve from around the impact point to the palm, bowing sideways
    ///          and carried there by an EASE-IN - slow at the struck face, fast by the end.
    ///   ring, glow   when barrier was gained: a ring at the feet and one point light that swell and fade
    /// Per-particle integration in LateUpdate after the body has been posed, so the palm and the streaks
    /// read the same frame. The particle system does not simulate; max 160 particles. Gone after 0.9s.
    /// </summary>
    public sealed class PretaAbsorbFx : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// a is where a streak starts near the impact point and c is the Bezier control point that
        /// bows it. born is the value of t when it was spawned.
        /// </summary>
        private struct Streak { public UnityEngine.Vector3 a, c; public float born, size; }

        // ---- tuning of the streak stream.
        public static float StreakN = 40, RingR = 3.2f, StreamRate = 120f, StreamFor = 0.42f,
                            StreakLife = 0.42f, EaseIn = 1.7f, Bow = 1.1f;

        private readonly System.Collections.Generic.List<Streak> streaks = new System.Collections.Generic.List<Streak>();
        private UnityEngine.Vector3 palm, from, contact, centre;
        private float t;
        private bool gained;
        private bool streaked2;
        private UnityEngine.ParticleSystem stream;
        private UnityEngine.GameObject flash, pulse, ripple, ring, hit;
        private UnityEngine.Light glow;
        private UnityEngine.Camera cam;
        private RoR2.CharacterBody body;
        /// <summary>
        /// Reused every frame. Its 160 slots match maxParticles, so streaks beyond that are kept
        /// but not drawn that frame.
        /// </summary>
        private UnityEngine.ParticleSystem.Particle[] buf;
        private float emitAcc;

        private void Start()
        {
            var eff = GetComponent<RoR2.EffectComponent>();
            var data = eff ? eff.effectData : null;
            palm = data != null ? data.origin : transform.position;
            from = data != null ? data.start : palm + UnityEngine.Vector3.forward * 3f;
            // genericFloat above 0.5 marks a hit that gained barrier, which adds the ring and the
            // glow. With no effect data the effect still plays from the transform.
            gained = data != null && data.genericFloat > 0.5f;
            cam = Fx.Cam();
            var root = data != null ? data.rootObject : null;
            body = root ? root.GetComponent<RoR2.CharacterBody>() : null;
            centre = body ? body.corePosition : palm;
            UnityEngine.Vector3 toFrom = from - centre;
            // If the attacker is within 0.1 of the centre, the direction falls back to forward so
            // normalizing never yields zero.
            toFrom = toFrom.sqrMagnitude > 0.01f ? toFrom.normalized : UnityEngine.Vector3.forward;
            // contact is fixed here and never updated, so the ripple and the shell flash stay
            // where the hit landed even if the body moves.
            contact = centre + toFrom * PretaStanceLook.ShieldR;

            // the streaks: particles are placed by hand each frame, so the system neither emits nor
            // simulates on its own (max=160).
            stream = TengaiLook.Ps(transform,
                Fx.Additive(Fx.Soft), WithAlpha(PretaStanceLook.LightC, 1f),
                0.09f, 0.16f, 0.3f, 0.36f, 0f, 160, UnityEngine.ParticleSystemSimulationSpace.World);
            var pr = stream.GetComponent<UnityEngine.ParticleSystemRenderer>();
            pr.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.05f;
            pr.lengthScale = 1.6f;
            var main = stream.main;
            // With simulation speed 0 the system never moves, ages or emits particles itself.
            // DriveStreaks writes every position each frame.
            main.simulationSpeed = 0f;
            main.maxParticles = 160;

            ripple = Fx.Quad(transform, Fx.Additive(Fx.Ring), "ripple");
            ripple.GetComponent<UnityEngine.Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, 1f));
            ripple.transform.position = contact;
            ripple.transform.rotation = UnityEngine.Quaternion.LookRotation(toFrom);

            flash = Fx.Quad(transform, Fx.Additive(Fx.Soft), "flash");
            flash.GetComponent<UnityEngine.Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(PretaStanceLook.MainC, 1f));
            flash.transform.position = palm;

            // the hit: a short flash ON the shell at the impact point.
            hit = Fx.Quad(transform, Fx.Additive(Fx.Soft), "shield flash");
            hit.GetComponent<UnityEngine.Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, 1f));
            hit.transform.position = contact;

            pulse = Fx.Quad(transform, Fx.Additive(Fx.Ring), "pulse");
            pulse.GetComponent<UnityEngine.Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(PretaStanceLook.DeepC, 0.55f));
            pulse.transform.position = palm;

            if (gained)
            {
                ring = Fx.Quad(transform, Fx.Additive(Fx.Ring), "barrier ring");
                ring.GetComponent<UnityEngine.Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, 1f));
                var foot = body ? body.footPosition : centre - UnityEngine.Vector3.up;
                ring.transform.position = foot + UnityEngine.Vector3.up * 0.15f;
                ring.transform.rotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.up);
                var g = new UnityEngine.GameObject("barrier glow");
                g.transform.SetParent(transform, false);
                g.transform.position = centre;
                glow = g.AddComponent<UnityEngine.Light>();
                glow.type = UnityEngine.LightType.Point;
                glow.color = PretaStanceLook.MainC;
                glow.range = 6f;
                glow.intensity = 0f;
            }

            Snd.Sfx("Preta_Absorb", gameObject);
        }

        private static UnityEngine.Color WithAlpha(UnityEngine.Color c, float a) { return new UnityEngine.Color(c.r, c.g, c.b, a); }

        /// <summary>Spawns n streaks starting around the impact point, each with a control point beside the
        /// midpoint to the palm, so the curve bows sideways by a random amount (less for short spans).</summary>
        private void EmitStreaks(float n)
        {
            for (int i = 0; i < n; i++)
            {
                var a = contact + UnityEngine.Random.insideUnitSphere * 0.8f;
                var mid = (a + palm) * 0.5f;
                var span = palm - a;
                // If the random axis is parallel to span, or the span is zero, side is zero and
                // that streak runs straight.
                var side = UnityEngine.Vector3.Cross(span, UnityEngine.Random.onUnitSphere).normalized;
                streaks.Add(new Streak
                {
                    a = a,
                    c = mid + side * Bow * UnityEngine.Random.Range(0.3f, 1f) * UnityEngine.Mathf.Min(1f, span.magnitude / 2.5f),
                    born = t,
                    size = UnityEngine.Random.Range(0.08f, 0.15f)
                });
            }
        }

        private void DriveStreaks(float dt)
        {
            // The fractional remainder carries between frames. For example, 120/s at dt 0.016
            // emits 1 and keeps 0.92. Emission stops after 0.42s, roughly 50 streaks in all.
            if (t < StreamFor) { emitAcc += dt * StreamRate; int n = (int)emitAcc; emitAcc -= n; EmitStreaks(n); }
            if (buf == null) buf = new UnityEngine.ParticleSystem.Particle[160];
            int c = 0;
            // Walk backwards so RemoveAt does not skip an entry. Expired streaks are removed even
            // after the buffer is full.
            for (int i = streaks.Count - 1; i >= 0; i--)
            {
                var s = streaks[i];
                float lf = (t - s.born) / StreakLife;
                if (lf >= 1f) { streaks.RemoveAt(i); continue; }
                if (c >= buf.Length) continue;
                // eased travel along the quadratic curve from the impact to the palm.
                float e = UnityEngine.Mathf.Pow(lf, EaseIn);
                float u = 1f - e;
                // This is a quadratic Bezier from a through c to the palm. palm is re-read every
                // frame, so the end follows the hand.
                UnityEngine.Vector3 cv = u * u * s.a + 2f * u * e * s.c + e * e * palm;
                UnityEngine.Vector3 cvel = 2f * u * (s.c - s.a) + 2f * e * (palm - s.c);
                // de/dt by the chain rule. The floor of 0.01 keeps velocity non-zero at birth, so
                // the stretched quad still has a direction.
                float easeRate = EaseIn * UnityEngine.Mathf.Pow(UnityEngine.Mathf.Max(lf, 0.01f), EaseIn - 1f) / StreakLife;
                // This envelope is 0 at birth and at death, and 1 at mid-life.
                float env = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Sin(lf * UnityEngine.Mathf.PI), 0.8f);
                UnityEngine.Color col = UnityEngine.Color.Lerp(PretaStanceLook.LightC, PretaStanceLook.MainC, lf);
                col.a = env;
                buf[c++] = new UnityEngine.ParticleSystem.Particle
                {
                    position = cv, velocity = cvel * easeRate,
                    startSize = s.size * (1f - 0.45f * lf), startColor = col, remainingLifetime = 1f, startLifetime = 2f,
                    randomSeed = (uint)i,
                };
            }
            // This replaces the whole particle set, so a streak removed from streaks disappears the
            // same frame.
            stream.SetParticles(buf, c);
        }

        private void LateUpdate()
        {
            t += UnityEngine.Time.deltaTime;
            if (body) { centre = body.corePosition; palm = Preta.Palm(body); }
            var face = cam ? UnityEngine.Quaternion.LookRotation(palm - cam.transform.position) : UnityEngine.Quaternion.identity;

            // open rises from 0 to 1 between t = 0.18 and t = 0.48.
            float open = UnityEngine.Mathf.Clamp01((t - 0.18f) / 0.30f);

            DriveStreaks(UnityEngine.Time.deltaTime);

            // the impact: a bright flash ON the shell that expands and dies.
            if (hit)
            {
                // Over 0.3s the flash grows from 1.2 to 2.8 and its alpha falls as (1-h)². It is
                // then hidden for good.
                float h = UnityEngine.Mathf.Clamp01(t / 0.30f);
                // the contact flash faces the camera.
                hit.transform.rotation = cam
                    ? UnityEngine.Quaternion.LookRotation(contact - cam.transform.position)
                    : face;
                hit.transform.localScale = UnityEngine.Vector3.one * (1.2f + 1.6f * h);
                hit.GetComponent<UnityEngine.Renderer>().sharedMaterial
                    .SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, (1f - h) * (1f - h)));
                if (h >= 1f) hit.SetActive(false);
            }

            // the ripple spreads over the shield surface and dies quickly.
            float rp = UnityEngine.Mathf.Clamp01(t / 0.28f);
            ripple.transform.localScale = UnityEngine.Vector3.one * (0.6f + 2.4f * rp);
            ripple.GetComponent<UnityEngine.Renderer>().sharedMaterial
                .SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, 1f - rp));

            // the palm flash grows then shrinks while the pulse opens, both facing the camera.
            flash.transform.rotation = face;
            // The flash grows from 0.4 to 1.2 by t = 0.2, then jumps to about 3.0 (open ≈ 0.07)
            // and shrinks to 0 by t = 0.48.
            flash.transform.localScale = UnityEngine.Vector3.one * (t < 0.2f ? 0.4f + t * 4f : 3.2f * (1f - open));
            pulse.transform.rotation = face;
            // The pulse is zero-sized until t = 0.2 and is disabled once open reaches 1.
            pulse.transform.localScale = UnityEngine.Vector3.one * (t < 0.2f ? 0f : 0.6f + 2.6f * open);
            pulse.SetActive(open < 1f);

            if (ring)
            {
                // g runs from t = 0.22 to t = 0.72. Alpha is held at 0 before that, so the ring
                // appears at RingR*0.3 ≈ 0.96 and swells to RingR*2.0 = 6.4.
                float g = UnityEngine.Mathf.Clamp01((t - 0.22f) / 0.5f);
                var foot = body ? body.footPosition : centre - UnityEngine.Vector3.up;
                // Re-placed every frame so the ring follows the feet.
                ring.transform.position = foot + UnityEngine.Vector3.up * 0.15f;
                ring.transform.localScale = UnityEngine.Vector3.one * RingR * (0.3f + 1.7f * g);
                ring.GetComponent<UnityEngine.Renderer>().sharedMaterial
                    .SetColor("_TintColor", WithAlpha(PretaStanceLook.LightC, g > 0f ? 1f - g : 0f));
            }
            if (glow)
            {
                glow.transform.position = centre;
                float glowT = UnityEngine.Mathf.Clamp01((t - 0.2f) / 0.5f);
                // The glow is 0 at t = 0.2 and t = 0.7 and peaks at 4 at t = 0.45.
                glow.intensity = 4.0f * UnityEngine.Mathf.Sin(glowT * UnityEngine.Mathf.PI);
            }

            // The last streak is born before 0.42s and lives 0.42s, so everything has finished
            // before 0.9s.
            if (t > 0.9f) Destroy(gameObject);
        }
    }
}

/*
 * Two ground-level effects built on FxBase: an expanding shockwave ring with dust, debris, glow
 * and camera shake, and a softer smoke puff with a glow. Each overrides Begin, sets its own life,
 * and sizes its particle systems and emit counts from data.scale around data.origin. Only
 * ShockwaveFx keeps per-frame state: LateUpdate grows and fades its ring quad from Age. The ring
 * material is shared by all instances, and each instance applies its own fade through its
 * MaterialPropertyBlock.
 */
using RoR2;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    // Expanding ground ring: sprite quad flat on terrain + spark burst + dark debris.
    public sealed class ShockwaveFx : FxBase
    {
        /// <summary>
        /// Created on the first Begin that finds it missing and reused by every later shockwave, so
        /// the tint is never written to the material itself.
        /// </summary>
        static Material sharedRingMat;
        GameObject ringObj;
        Renderer ringR;
        MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 1.1f;
            float s = data.scale;
            if (!sharedRingMat) sharedRingMat = Fx.Additive(Fx.Ring);
            ringObj = Fx.Quad(transform, sharedRingMat, "Shockwave");
            ringR = ringObj.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
            // An X rotation of 90 degrees lays the quad flat, and it sits 0.15 above the origin.
            ringObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.position = data.origin + Vector3.up * 0.15f;

            // dust ring: sizeOverLifetime makes particles expand in world space
            var puff = Fx.Particles(transform, Fx.SmokeMat, new Color(0.72f, 0.64f, 0.54f, 0.6f), 2.6f, 0.95f, 6f, 30);
            var shp = puff.shape;
            shp.shapeType = ParticleSystemShapeType.Circle;
            shp.radius = s * 0.45f;
            // The shape rotation and the identity transform rotation together set the plane of the
            // dust ring in world space.
            shp.rotation = new Vector3(-90f, 0, 0);
            puff.transform.rotation = Quaternion.identity;
            puff.transform.position = data.origin + Vector3.up * 0.6f;
            var main = puff.main;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.gravityModifier = -0.05f;
            var sol = puff.sizeOverLifetime;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.5f, 1, 1.5f));
            // Puff count is scale times 2.2, clamped to 10..24: scale 2 gives 4.4, raised to 10;
            // scale 5 gives 11; scale 20 gives 44, capped at 24.
            puff.Emit(Mathf.RoundToInt(Mathf.Clamp(s * 2.2f, 10, 24)));

            // Debris count is scale times 1.4, clamped to 6..14: scale 5 gives 7.
            Fx.Debris(data.origin, s * 0.35f, Mathf.RoundToInt(Mathf.Clamp(s * 1.4f, 6, 14)), 7f, 1f, 1f);
            Fx.Particles(transform, Fx.Glow, new Color(1f, 0.85f, 0.55f), s * 1.1f, 0.18f, 0f, 2).Emit(1);
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
                new Wave { amplitude = 1.1f, frequency = 26f }, 0.32f, 45f, true);
        }

        void LateUpdate()
        {
            if (!ringObj) return;
            // k goes from 0 to 1 over the first 0.55 s of the 1.1 s life, then stays at 1, so the
            // ring is fully transparent for the rest. At Age 0.1375, k is 0.25 and its square root
            // is 0.5, so the scale is 1.0 times data.scale and the alpha is 0.5625.
            float k = Mathf.Clamp01(Age / 0.55f);
            ringObj.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.5f, Mathf.Sqrt(k)) * data.scale;
            mpb.SetColor("_TintColor", new Color(1f, 0.88f, 0.62f, (1f - k) * 0.75f));
            ringR.SetPropertyBlock(mpb);
        }
    }

    // Soft smoke puff with a faint glow.
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            // Scale is floored at 0.5, so tiny or zero scales still give a visible puff.
            float s = Mathf.Max(0.5f, data.scale);
            var p = Fx.Particles(transform, Fx.SmokeMat, new Color(0.97f, 0.97f, 0.95f, 0.92f),
                1.05f * s, 0.7f, 2.6f * s, 40);
            var shp = p.shape; shp.radius = 0.35f * s;
            var main = p.main; main.gravityModifier = -0.1f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var sol = p.sizeOverLifetime;
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0, 0.55f, 1, 1.35f));
            // Count is 16 times scale clamped to 0.7..1.5: scale 0.5 gives 11.2, rounded to 11;
            // scale 3 gives 16 times 1.5, which is 24.
            p.Emit(Mathf.RoundToInt(16 * Mathf.Clamp(s, 0.7f, 1.5f)));
            Fx.Particles(transform, Fx.Glow, new Color(1f, 1f, 1f, 0.45f), 1.4f * s, 0.16f, 0f, 2).Emit(1);
        }
    }
}

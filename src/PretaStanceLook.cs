/*
 * Draws the stance visuals for one body. Start finds the hand and head bones and builds a palm orb
 * quad, an eye quad, a world-space particle system and a private copy of a sphere mesh for the
 * shield. Each LateUpdate follows the body, scales the shield by open and close factors, recolors
 * every vertex by how edge-on it faces the camera and emits particles that swirl into the palm.
 * Closing begins when closeAt is set, either by Close or through the closeReq deadline set by
 * CloseFor; 0.22 s later the object destroys itself, as it also does once the body is gone. Live
 * maps each body to its look, and OnDestroy removes that entry.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;

// Stance look: a rim-lit shield bubble around the body, glowing eyes and a
// palm orb that draws a swirl of particles inward.
namespace ReanimatedMadaraMod
{
    public sealed class PretaStanceLook : MonoBehaviour
    {
        /// <summary>
        /// Shield radius in world units; the scale set in LateUpdate is 2 * r because the primitive
        /// sphere is one unit across.
        /// </summary>
        public static float ShieldR = 2.1f;
        /// <summary>
        /// Rim exponent; RimA, BaseA and FlowA are alpha weights for the rim, every vertex and the
        /// flowing band, and Breathe is the pulse amplitude.
        /// </summary>
        public static float RimPow = 2.6f;
        public static float BaseA = 0.06f;
        public static float RimA = 0.95f;
        public static float FlowA = 0.25f;
        public static float Breathe = 0.03f;
        /// <summary>
        /// Switches every palette colour below from blue to pale grey-white.
        /// </summary>
        public static bool White = false;
        public static readonly Dictionary<CharacterBody, PretaStanceLook> Live = new Dictionary<CharacterBody, PretaStanceLook>();

        public CharacterBody body;
        private GameObject eyes;
        private GameObject orb;
        private ParticleSystem swirl;
        private float t;
        private Transform hand;
        private Transform head;
        private Mesh mesh;
        private Vector3[] v0;
        private Vector3[] n0;
        private Color[] cols;
        private Material mat;
        private Transform shield;
        /// <summary>
        /// closeAt is on the local clock t and marks when closing began; closeReq is a Time.time
        /// deadline. Both are -1 when unset.
        /// </summary>
        private float closeAt = -1f;
        private float closeReq = -1f;
        /// <summary>
        /// Template sphere, created once and shared; each look copies it.
        /// </summary>
        private static Mesh sphere;

        public static Color ShieldC => White ? new Color(0.62f, 0.68f, 0.78f) : new Color(0.2f, 0.5f, 1f);
        public static Color RimC => White ? new Color(1f, 1f, 1f) : new Color(0.62f, 0.88f, 1f);
        public static Color MainC => White ? new Color(0.88f, 0.92f, 1f) : new Color(0.3f, 0.62f, 1f);
        public static Color LightC => White ? new Color(1f, 1f, 1f) : new Color(0.75f, 0.93f, 1f);
        public static Color DeepC => White ? new Color(0.55f, 0.6f, 0.72f) : new Color(0.12f, 0.36f, 1f);

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        public void Close()
        {
            // Only the first call counts, so repeated calls do not restart the fade.
            if (closeAt < 0f) closeAt = t;
        }

        // closes the look at once, or after the delay
        public static void CloseFor(CharacterBody b, float delay)
        {
            if (b && Live.TryGetValue(b, out var look) && look)
            {
                if (delay <= 0f) { look.Close(); return; }
                // A later call replaces an earlier deadline.
                look.closeReq = Time.time + delay;
            }
        }

        // cancels a pending close while the look has not started closing
        public static void KeepFor(CharacterBody b)
        {
            // Once closing has begun it cannot be cancelled.
            if (b && Live.TryGetValue(b, out var look) && look && look.closeAt < 0f) look.closeReq = -1f;
        }

        private static Mesh Sphere()
        {
            if (!sphere)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Copies the mesh because the primitive that owns it is destroyed next.
                sphere = Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
                Object.Destroy(go);
            }
            return sphere;
        }

        private void Start()
        {
            var cv = CharVisual.Find(body);
            if (cv)
            {
                var tr = cv.GetComponentsInChildren<Transform>();
                hand = tr.FirstOrDefault(x => x.name == "3mdr00t0 r hand");
                head = tr.FirstOrDefault(x => x.name == "3mdr00t0 head");
            }
            orb = Fx.Quad(transform, Fx.Additive(Fx.Soft), "palm orb");
            orb.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(MainC, 0.9f));
            eyes = Fx.Quad(transform, Fx.Additive(Fx.Soft), "eyes");
            eyes.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", WithAlpha(MainC, 0.8f));
            swirl = TengaiLook.Ps(transform, Fx.Additive(Fx.Soft), WithAlpha(DeepC, 0.8f), 0.06f, 0.14f, 0.35f, 0.55f, 0f, 120, ParticleSystemSimulationSpace.World);
            // Each look owns its copy because the vertex colours are rewritten per instance every
            // frame.
            mesh = Object.Instantiate(Sphere());
            mesh.MarkDynamic();
            v0 = mesh.vertices;
            n0 = mesh.normals;
            cols = new Color[v0.Length];
            var go = new GameObject("shield");
            shield = go.transform;
            shield.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mat = Fx.Additive(Texture2D.whiteTexture);
            mat.EnableKeyword("VERTEXCOLOR");
            mat.SetFloat("_VertexColorOn", 1f);
            mat.EnableKeyword("VERTEXALPHA");
            mat.SetFloat("_VertexAlphaOn", 1f);
            // Only the outward faces of the bubble draw.
            mat.SetInt("_Cull", (int)CullMode.Back);
            // Sits just below the standard transparent queue of 3000.
            mat.renderQueue = 2995;
            mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            mr.sharedMaterial = mat;
        }

        private void LateUpdate()
        {
            if (!body) { Destroy(gameObject); return; }
            t += Time.deltaTime;
            // Turns the delayed request into closeAt on the local clock.
            if (closeReq >= 0f && Time.time >= closeReq) { closeReq = -1f; Close(); }
            var cam = Fx.Cam();
            var fwd = body.inputBank ? Aim.Flat(body.inputBank.aimDirection) : body.transform.forward;
            float open = WoodKit.Ease(t / 0.2f);
            // Runs from 0 to 1 over 0.22 s; with closeAt = 1.0, t = 1.11 gives 0.5.
            float close = closeAt >= 0f ? Mathf.Clamp01((t - closeAt) / 0.22f) : 0f;
            if (close >= 1f) { Destroy(gameObject); return; }
            transform.position = body.corePosition;
            // The vertex loop offsets v0 without a rotation, so the shield must stay unrotated for
            // those positions to match the drawn mesh.
            transform.rotation = Quaternion.identity;
            var palm = (hand ? hand.position : body.corePosition) + fwd * 0.45f;

            // shield bubble: pops open, breathes, rim-lit toward the camera with a flowing band
            float r = ShieldR * (open * (1f + 0.08f * Mathf.Sin(Mathf.Clamp01(t / 0.35f) * Mathf.PI)) * (1f - close * 0.6f));
            // The pulse starts after 0.35 s with a period of about 2.6 s (2π / 2.4).
            r *= 1f + Breathe * Mathf.Sin(Mathf.Max(0f, t - 0.35f) * 2.4f);
            shield.localScale = Vector3.one * r * 2f;
            var eye = cam ? cam.transform.position : body.corePosition - fwd * 6f;
            // A flash fades out over the first 0.15 s and rises again to 1.5 while closing.
            float flash = close > 0f ? close * 1.5f : Mathf.Clamp01(1f - t / 0.15f);
            for (int i = 0; i < v0.Length; i++)
            {
                var p = body.corePosition + v0[i] * r * 2f;
                var view = (eye - p).normalized;
                // Abs treats both sides alike: a vertex facing the viewer gives rim 0, an edge-on
                // one gives rim 1.
                float facing = Mathf.Abs(Vector3.Dot(n0[i], view));
                float rim = Mathf.Pow(1f - facing, RimPow);
                float flow = 0.5f + 0.5f * Mathf.Sin(v0[i].y * 14f - t * 5f + Mathf.Sin(v0[i].x * 9f + t * 2.3f) * 2f);
                // Example with open 1, close 0, no flash: rim 0 gives alpha 0.06; rim 1 with flow
                // 1 gives 0.06 + 0.95 + 0.2 = 1.21, clamped to 1.
                float alpha = Mathf.Clamp01((BaseA + RimA * rim + FlowA * flow * rim * 0.8f) * (1f - close) + flash * 0.4f * rim) * open;
                var c = Color.Lerp(ShieldC, RimC, rim);
                cols[i] = new Color(c.r, c.g, c.b, alpha);
            }
            mesh.colors = cols;

            if (head)
            {
                eyes.transform.position = head.position + fwd * 0.16f + Vector3.up * 0.06f;
                eyes.transform.rotation = cam ? Quaternion.LookRotation(eyes.transform.position - cam.transform.position) : eyes.transform.rotation;
                eyes.transform.localScale = Vector3.one * 0.32f * open * (1f - close);
            }
            if (orb)
            {
                orb.transform.position = palm;
                orb.transform.rotation = cam ? Quaternion.LookRotation(palm - cam.transform.position) : orb.transform.rotation;
                orb.transform.localScale = Vector3.one * (0.75f + 0.12f * Mathf.Sin(t * 13f)) * open * (1f - close);
            }
            // Three particles per frame, only until closing begins.
            if (swirl && close <= 0f)
            {
                var ep = new ParticleSystem.EmitParams();
                for (int s = 0; s < 3; s++)
                {
                    float ang = Random.value * 6.283f;
                    // Picks a point on a 1.3-unit circle around the palm in the plane facing fwd;
                    // the velocity pulls inward at 2.4× the offset and adds a sideways spin.
                    var off = Quaternion.LookRotation(fwd) * new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0.1f) * 1.3f;
                    ep.position = palm + off;
                    ep.velocity = -off * 2.4f + Vector3.Cross(fwd, off) * 2.5f;
                    swirl.Emit(ep, 1);
                }
            }
        }

        private void OnDestroy()
        {
            // The mesh copy and shield material belong to this instance alone, so they are
            // destroyed with it.
            if (mesh) Destroy(mesh);
            if (mat) Destroy(mat);
            // Removes the entry only if it still points to this look, so a newer look for the same
            // body stays registered. A destroyed body is still its key, so only a missing one is
            // skipped.
            if ((object)body != null && Live.TryGetValue(body, out var look) && look == this) Live.Remove(body);
        }
    }
}

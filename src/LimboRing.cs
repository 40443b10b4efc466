/*
 * Animates a ring quad. Once its delay has passed it grows from 20% to 100% of size with an
 * ease-out and fades linearly to transparent; until then its alpha is zero. It turns to face cam
 * each frame when a camera is set.
 */
using UnityEngine;

namespace ReanimatedMadaraMod {
    // camera-facing quad that expands and fades out over its life.
    public sealed class LimboRing : MonoBehaviour {
        public float size = 3f, life = 0.32f, delay;
        public float t;
        public Camera cam;
        Renderer r;
        MaterialPropertyBlock mpb;
        Color c0;
        void Start() {
            r = GetComponent<Renderer>();
            c0 = r.sharedMaterial.GetColor("_TintColor");
            mpb = new MaterialPropertyBlock();
            transform.localScale = Vector3.zero;
        }
        void LateUpdate() {
            t += Time.deltaTime;
            float k = Mathf.Clamp01((t - delay) / life);
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
            transform.localScale = Vector3.one * size * (0.2f + 0.8f * (1 - (1 - k) * (1 - k)));
            var col = c0;
            // Alpha stays zero until t passes delay; life must be nonzero.
            col.a *= (1 - k) * (t > delay ? 1 : 0);
            mpb.SetColor("_TintColor", col);
            r.SetPropertyBlock(mpb);
        }
    }
}

using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// The storm motion of the Susanoo's right arm for the four construct strikes, 33 floats a
    /// frame in the construct's facing frame (x right, y up, z forward), offsets from the shoulder
    /// for an arm 2.646 long: 3-5 elbow, 6-8 wrist, 9-11 hand forward, 12-14 hand back, 15 finger
    /// flex, 32 rib yaw in degrees; the other slots are unread and stay 0.
    /// Each move is given as key poses spread over its frames. A key is: frame, wrist (3), elbow
    /// pole (3), hand forward (3), hand back (3), finger flex, rib yaw. Between keys the values ease
    /// across, and the elbow sits where an arm of two 1.323 halves bends toward the pole.
    /// </summary>
    public static class SusMotionData
    {
        const float Half = 1.323f;

        // Thrust: drawn back, driven straight out at frame 14, eased back to the guard.
        public static readonly float[] cmb01 = Build(46, new float[]
        {
             0,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
             8,  1.10f, 0.20f,-0.90f,   1.0f,-0.4f,-0.6f,   0.1f, 0.1f, 1f,   0.2f, 1f, 0f,   160f, -18f,
            14,  0.15f, 0.10f, 2.55f,   1.0f,-0.5f, 0.0f,   0.0f, 0.0f, 1f,   0.0f, 1f, 0f,    40f,  22f,
            22,  0.25f, 0.00f, 2.45f,   1.0f,-0.6f, 0.0f,   0.0f,-0.1f, 1f,   0.0f, 1f, 0f,    60f,  16f,
            34,  0.80f,-0.40f, 1.30f,   1.0f,-0.6f,-0.2f,   0.2f,-0.2f, 1f,   0.2f, 1f, 0f,    90f,   4f,
            45,  0.90f,-0.65f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
        });

        // Smash: raised high over the shoulder, brought down forward at frame 10.
        public static readonly float[] cmb02 = Build(45, new float[]
        {
             0,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
             6,  0.60f, 2.30f,-0.50f,   1.0f, 0.3f,-0.5f,   0.0f, 1.0f,-0.3f, 0.0f, 0.3f,-1f, 180f, -14f,
            10,  0.20f,-0.40f, 2.55f,   1.0f, 0.4f, 0.0f,   0.0f,-0.4f, 1f,   0.0f, 1f, 0.4f, 220f,  18f,
            16,  0.30f,-1.40f, 2.00f,   1.0f, 0.2f, 0.2f,   0.0f,-1.0f, 0.6f, 0.0f, 0.6f,1f,  220f,  14f,
            30,  0.80f,-0.50f, 1.20f,   1.0f,-0.4f,-0.2f,   0.2f,-0.3f, 1f,   0.2f, 1f, 0f,   120f,   4f,
            44,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
        });

        // Sweep: wound out wide, through the front at frame 10 and across the body (mirrored onto
        // the left arm by the construct).
        public static readonly float[] cmb03 = Build(47, new float[]
        {
             0,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
             6,  2.20f, 0.40f,-1.00f,   0.3f, 1.0f,-0.4f,   0.6f, 0.0f, 1f,   0.0f, 1f, 0f,    60f, -24f,
            10,  0.60f, 0.20f, 2.50f,   0.3f, 1.0f, 0.0f,  -0.4f, 0.0f, 1f,   0.0f, 1f, 0f,    40f,   6f,
            16, -1.60f, 0.10f, 1.90f,   0.0f, 1.0f,-0.3f,  -1.0f, 0.0f, 0.4f, 0.0f, 1f, 0f,    50f,  28f,
            30,  0.40f,-0.30f, 1.40f,   1.0f,-0.3f,-0.3f,   0.1f,-0.2f, 1f,   0.2f, 1f, 0f,    90f,   6f,
            46,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
        });

        // Finisher: a long wind up and back, the fist driven forward and down at frame 16.
        public static readonly float[] cmb05 = Build(48, new float[]
        {
             0,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
             8,  1.20f, 2.00f,-0.80f,   1.0f, 0.2f,-0.6f,   0.2f, 1.0f,-0.2f, 0.0f, 0.2f,-1f, 200f, -26f,
            16,  0.10f, 0.00f, 2.60f,   1.0f,-0.2f, 0.0f,   0.0f,-0.1f, 1f,   0.0f, 1f, 0.1f, 230f,  24f,
            22,  0.20f,-1.00f, 2.25f,   1.0f,-0.2f, 0.2f,   0.0f,-0.6f, 1f,   0.0f, 1f, 0.6f, 230f,  18f,
            34,  0.70f,-0.50f, 1.30f,   1.0f,-0.5f,-0.2f,   0.2f,-0.2f, 1f,   0.2f, 1f, 0f,   140f,   5f,
            47,  0.90f,-0.60f, 0.60f,   1.0f,-0.6f,-0.3f,   0.2f,-0.2f, 1f,   0.3f, 1f, 0f,   100f,   0f,
        });

        static Vector3 V(float[] k, int o) { return new Vector3(k[o], k[o + 1], k[o + 2]); }

        // Spreads the key poses over n frames of 33 floats.
        static float[] Build(int n, float[] keys)
        {
            const int K = 15;
            var d = new float[n * 33];
            int a = 0;
            for (int f = 0; f < n; f++)
            {
                while (a + 2 * K < keys.Length && keys[a + K] <= f) a += K;
                int b = a + K < keys.Length ? a + K : a;
                float span = keys[b] - keys[a];
                float t = span > 0f ? Mathf.SmoothStep(0f, 1f, (f - keys[a]) / span) : 0f;
                Vector3 wrist = Vector3.Slerp(V(keys, a + 1), V(keys, b + 1), t);
                Vector3 pole = Vector3.Slerp(V(keys, a + 4), V(keys, b + 4), t);
                Vector3 fwd = Vector3.Slerp(V(keys, a + 7).normalized, V(keys, b + 7).normalized, t).normalized;
                Vector3 back = Vector3.ProjectOnPlane(Vector3.Slerp(V(keys, a + 10).normalized, V(keys, b + 10).normalized, t), fwd);
                if (back.sqrMagnitude < 1e-4f) back = Vector3.ProjectOnPlane(Vector3.up, fwd);
                // The wrist stays within the arm's reach; the elbow bends off the wrist line toward
                // the pole, a half-arm from both shoulder and wrist.
                float reach = Mathf.Min(wrist.magnitude, 2f * Half * 0.995f);
                wrist = wrist.normalized * reach;
                Vector3 bend = Vector3.ProjectOnPlane(pole, wrist);
                if (bend.sqrMagnitude < 1e-4f) bend = Vector3.ProjectOnPlane(Vector3.down, wrist);
                Vector3 elbow = wrist * 0.5f + bend.normalized * Mathf.Sqrt(Half * Half - reach * reach * 0.25f);
                int o = f * 33;
                Put(d, o + 3, elbow);
                Put(d, o + 6, wrist);
                Put(d, o + 9, fwd);
                Put(d, o + 12, back.normalized);
                d[o + 15] = Mathf.Lerp(keys[a + 13], keys[b + 13], t);
                d[o + 32] = Mathf.Lerp(keys[a + 14], keys[b + 14], t);
            }
            return d;
        }

        static void Put(float[] d, int o, Vector3 v) { d[o] = v.x; d[o + 1] = v.y; d[o + 2] = v.z; }
    }
}

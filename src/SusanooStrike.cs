using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Drives one body's Susanoo construct from his combo: each frame, after CharVisual has posed
    /// him, the playing gesture of a storm strike becomes a SusConstruct.Hit aimed at the point the
    /// strike reaches for, and the construct is ticked with it.
    /// </summary>
    [DefaultExecutionOrder(1001)]
    public sealed class SusanooStrike : MonoBehaviour
    {
        public CharVisual madara;
        private SusConstruct sus;
        private bool stopped;
        private readonly List<SusConstruct.Hit> hits = new List<SusConstruct.Hit>();
        private Gesture aimedFor;
        private Vector3 target;
        static readonly List<SusanooStrike> live = new List<SusanooStrike>();

        /// <summary>
        /// Builds on load what the first strike would otherwise build: the arm pool, the impact
        /// slots and their particle systems, and the construct's rig template.
        /// </summary>
        public static void Warm()
        {
            SusanooArm.Warm();
            RMSusImpact.Warm();
            if (SusConstruct.Ready) Object.Destroy(Rigs.Instantiate("RSus5", null));
        }

        /// <summary>
        /// On death: the body's construct is hidden and no longer driven.
        /// </summary>
        public static void HideAll(CharacterBody b)
        {
            if (!b) return;
            foreach (var s in live)
                if (s && s.madara && s.madara.body == b)
                {
                    s.stopped = true;
                    if (s.sus != null) s.sus.Hide();
                }
        }

        private void OnEnable() { live.Add(this); }
        private void OnDisable() { live.Remove(this); }

        private void OnDestroy()
        {
            if (sus != null) sus.Destroy();
            sus = null;
        }

        // The strike index of a storm clip, as UchihaCombo numbers its stages.
        private static int Stage(string clip)
        {
            return clip == "cmb01" ? 1 : clip == "cmb02" ? 2 : clip == "cmb03" ? 3 : 4;
        }

        // Where the strike lands: the nearest enemy it reaches, else the end of its reach along the
        // aim. It follows the aim until contact and holds from then on.
        private Vector3 Target(Gesture g, float hitAge)
        {
            var b = madara.body;
            if (g == aimedFor && g.Age > hitAge) return target;
            aimedFor = g;
            int stage = Stage(g.clip);
            Vector3 dir = b.inputBank ? b.inputBank.aimDirection.normalized : madara.Presentation.forward;
            Vector3 core = b.corePosition;
            float best = float.MaxValue;
            target = core + dir * (stage >= 2 ? Tuning.M1Reach34.Value : Tuning.M1Reach12.Value);
            foreach (var h in UchihaCombo.Victims(b, new Ray(core, dir), stage))
            {
                if (!h) continue;
                var p = Combat.Point(h, core);
                float d = (p - core).sqrMagnitude;
                if (d < best) { best = d; target = p; }
            }
            return target;
        }

        private void LateUpdate()
        {
            if (stopped || !madara || !madara.body) return;
            if (madara.Dying) { stopped = true; if (sus != null) sus.Hide(); return; }
            if (sus == null)
            {
                if (!SusConstruct.Ready) return;
                sus = new SusConstruct(madara);
            }
            hits.Clear();
            var g = madara.Gest;
            if (g != null && g.clip != null && g.Age < g.duration && System.Array.IndexOf(SusConstruct.StormStrikes.Split(','), g.clip) >= 0)
            {
                float hitAge = g.hitFrac * g.Play;
                hits.Add(new SusConstruct.Hit
                {
                    key = g, clip = g.clip, age = g.Age, hitAge = hitAge, play = g.Play,
                    frame = g.Frame, target = Target(g, hitAge)
                });
            }
            sus.Tick(hits, Time.deltaTime);
        }
    }
}

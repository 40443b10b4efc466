/*
 * Animates a wooden dragon rig along a 3D path that is rebuilt every frame, and fires one-time
 * dirt, splinter, sound and shake effects as it moves. Start creates the rig, finds the head and
 * 13 spine bones, records their rest rotations and spacing, and thickens the shared meshes.
 * LateUpdate calls Place with the actor's age. Place rebuilds the pts/ups/arc lists with
 * BuildPath, gets the head's path distance from HeadArc, and poses each bone by reading the lists
 * through Sample. Once the age reaches Retract, the target position is frozen so the withdrawing
 * body no longer follows the victim.
 */
using R2API;
using RoR2;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReanimatedMadaraMod
{
	// Wooden Dragon: the dragon uses its own skeleton
	// (head bone01, spine bone01-13, jaw bone01, no arms, no legs).
	public sealed class WoodDragonLook : MonoBehaviour
	{
		/// <summary>
		/// Applied to the rig root, and multiplied back into the bone spacing so that path
		/// distances match the scaled skeleton.
		/// </summary>
		public static float Scale = 2.2f;
		public static float JawOpen           = 52f; // deg at full gape
		public static float Turns             = 1.15f;
		public static float Under             = 46f; // emergence path starts this far below the ground point
		/// <summary>
		/// Horizontal widening factor for body vertices in Massive; it also widens the coil radius
		/// in BuildPath.
		/// </summary>
		public static float Girth             = 1.6f;
		/// <summary>
		/// Uniform scale for head vertices about a pivot, and the value body widening eases toward
		/// near the neck.
		/// </summary>
		public static float HeadSize          = 1.5f;
		/// <summary>
		/// Debug summary rewritten by every Place call; because it is static, the instance that
		/// placed most recently overwrites it.
		/// </summary>
		public static string LastInfo = "";
		/// <summary>
		/// Head first, then spine 01 to 13. Index 0 is the reference for spacing, and indices 0, 7
		/// and 13 are read for LastInfo.
		/// </summary>
		static readonly string[] ChainNames =
		{
			"head bone01",
			"spine bone01","spine bone02","spine bone03","spine bone04","spine bone05",
			"spine bone06","spine bone07","spine bone08","spine bone09",
			"spine bone10","spine bone11","spine bone12","spine bone13"
		};
		/// <summary>
		/// Maps each source mesh to its thickened copy and is shared by all instances, so Warm can
		/// fill it ahead of time.
		/// </summary>
		static readonly Dictionary<Mesh, Mesh> massive = new Dictionary<Mesh, Mesh>();
		public WoodDragonActor actor;
		GameObject rig;
		Transform[] chain;
		float[] spacing;                    // rest spacing head0 - chainI
		Quaternion[] restRot;               // bone rotation relative to rig root at rest pose
		/// <summary>
		/// pts, ups and arc are parallel lists, where arc[i] is the path length from pts[0] to
		/// pts[i]; BuildPath clears and refills all three.
		/// </summary>
		readonly List<Vector3> pts = new List<Vector3>();
		readonly List<Vector3> ups = new List<Vector3>();
		readonly List<float> arc = new List<float>();
		Transform jaw;
		Quaternion jawRest;
		Vector3 jawAxis;
		SkinnedMeshRenderer[] rends;
		Material mat;
		bool fxBurst, fxImpact, fxFinish;
		float nextChip;
		int lastTick;
		float vr = 1f, vh = 2f;                // victim radius / height
		CharacterBody vb;
		/// <summary>
		/// Set once, when the age reaches Retract, to the Target of that frame.
		/// </summary>
		Vector3 frozen;
		bool froze;
		float headArc;
		/// <summary>
		/// Smallest camera-to-bone distance seen over the component's life; only LastInfo reads it.
		/// </summary>
		float minCam = 999f;
		/// <summary>
		/// sz is an extra body scale used only in coil mode; coilTurns is recomputed for each coil
		/// path.
		/// </summary>
		float coilTurns = 1.15f, sz = 1f;
		public static float BigCoilMax = 13f;
		/// <summary>
		/// Body length to wrap around the victim; turns equal CoilLength*sz divided by the coil
		/// circumference.
		/// </summary>
		public static float CoilLength = 36f;
		/// <summary>
		/// When true, the up vectors of non-coil paths are recomputed by Transport.
		/// </summary>
		public static bool ParallelFrames = true;

		void Start()
		{
			rig = Rigs.Instantiate("RWoodDragon");
			rig.transform.localScale = Vector3.one * Scale;
			var anim = rig.GetComponent<Animation>();
			// Disabled so the Animation component does not drive the bones that Place sets each
			// frame.
			if (anim) anim.enabled = false;
			var all = rig.GetComponentsInChildren<Transform>(true);
			// Bones are matched by exact name with a fixed prefix; a bone that is not found is
			// left null.
			chain = ChainNames.Select(s => all.FirstOrDefault(t => t.name == "3mry00t0 " + s)).ToArray();
			// Rotation relative to the rig root; Place multiplies it back onto each bone's path
			// frame.
			restRot = chain.Select(t => Quaternion.Inverse(rig.transform.rotation) * t.rotation).ToArray();
			// Rest drop below the head along world Y, in unscaled units. For example, a bone 4.4
			// below the head at Scale 2.2 gets spacing 2 and is sampled 2*2.2*sz behind the head.
			spacing = chain.Select(t => (chain[0].position.y - t.position.y) / Scale).ToArray();
			var jawT = all.FirstOrDefault(t => t.name == "3mry00t0 jaw bone01");
			if (jawT)
			{
				jaw = jawT; jawRest = jaw.localRotation;
				// hinge axis = rig X mapped into the bone's local space
				jawAxis = Quaternion.Inverse(jawT.rotation) * (rig.transform.rotation * Vector3.right);
			}
			mat = WoodKit.DragonMat;
			rends = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			foreach (var r in rends) Massive(r);
			foreach (var r in rends)
			{
				r.sharedMaterial = mat;
				// A large fixed box centred 10 below the origin, so the renderer is not culled
				// when the bones move far from the rest pose.
				r.localBounds = new Bounds(Vector3.down * 10f, Vector3.one * 40f);
				r.shadowCastingMode = ShadowCastingMode.On;
			}
			if (actor.victim)
			{
				vb = actor.victim.GetComponent<CharacterBody>();
				// vh is twice the core-to-foot height, with a minimum of 1.2.
				if (vb) { vr = vb.radius; vh = Mathf.Max(1.2f, (vb.corePosition.y - vb.footPosition.y) * 2f); }
			}
			if (actor.mode == WoodDragonActor.Coil && vb)
			{
				// Scales the body for large victims. A radius of 3 gives 3.9, which becomes
				// (3.9-2)/4, so sz = 1.475; the result is clamped to 1..1.6.
				sz = Mathf.Clamp(1f + (Mathf.Max(vb.radius *1.3f, vb.bestFitRadius *0.3f) - 2f) / 4f, 1f, 1.6f);
				rig.transform.localScale = Vector3.one * Scale * sz;
			}
			// Poses the rig at age 0 so the first rendered frame already follows the path.
			Place(0f);
		}

		public static void Warm()
		{
			// Builds a throwaway rig so its meshes enter the cache, and touches the materials and
			// piece extents; the rig is then destroyed.
			var rig = Rigs.Instantiate("RWoodDragon");
			foreach (var r in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Massive(r);
			var _ = WoodKit.DragonMat;
			foreach (var spike in WoodKit.Spikes.Concat(WoodKit.Leaves).Concat(WoodKit.Roots).Concat(WoodKit.Splinters)) WoodKit.Extent(spike);
			UnityEngine.Object.Destroy(rig);
		}

		// Thickens the body mesh (Girth) and enlarges the head (HeadSize); results are cached per source mesh.
		static void Massive(SkinnedMeshRenderer r)
		{
			if (!r || !r.sharedMesh) return;
			// A cache hit needs a live copy; otherwise the mesh is rebuilt and the entry
			// overwritten.
			if (massive.TryGetValue(r.sharedMesh, out var done) && done)
			{
				r.sharedMesh = done;
				return;
			}
			// Edits a copy so the source mesh stays unchanged and can remain the cache key.
			var mesh = UnityEngine.Object.Instantiate(r.sharedMesh);
			var verts = mesh.vertices;
			float zMid = 0f;
			int count = 0;
			foreach (var v in verts)
			{
				// zMid is the mean z of vertices below y = -3, used as the body's centre line; it
				// is 0 if no vertex qualifies.
				if (v.y < -3f) { zMid += v.z; count++; }
			}
			zMid = count > 0 ? zMid / count : 0f;
			var headPivot = new Vector3(0f, -0.19f, zMid);
			for (int i = 0; i < verts.Length; i++)
			{
				var v = verts[i];
				// Vertices above y = -0.19 count as head and are scaled uniformly around the
				// pivot.
				if (v.y > -0.19f)
				{
					verts[i] = headPivot + (v - headPivot) * HeadSize;
				}
				else
				{
					// k eases from Girth at y = -2.7 to HeadSize at y = -0.19 and is clamped to
					// Girth below that. At y = -1.445 the smoothstep gives 0.5, so k = 1.55. y is
					// untouched, so body length does not change.
					float k = Mathf.Lerp(Girth, HeadSize, Mathf.SmoothStep(0f, 1f, (v.y + 2.7f) / 2.51f));
					verts[i] = new Vector3(v.x * k, v.y, zMid + (v.z - zMid) * k);
				}
			}
			mesh.vertices = verts;
			mesh.RecalculateBounds();
			massive[r.sharedMesh] = mesh;
			r.sharedMesh = mesh;
		}

		void OnDestroy()
		{
			if (rig) UnityEngine.Object.Destroy(rig);
		}

		Vector3 Target
		{
			get
			{
				if (froze) return frozen;
				// In Plow mode, or when there is no live victim, the aim is the actor's point.
				if (actor.mode == WoodDragonActor.Plow || !actor.victim || !vb || !vb.healthComponent || !vb.healthComponent.alive)
					return actor.point;
				return vb.corePosition;
			}
		}

		Vector3 Foot
		{
			get
			{
				// The fallback foot lies half the victim height below the point.
				if (actor.mode == WoodDragonActor.Plow || !actor.victim || !vb || !vb.healthComponent || !vb.healthComponent.alive)
					return actor.point - Vector3.up * vh * 0.5f;
				return vb.footPosition;
			}
		}

		/// <summary>
		/// Cubic Bézier in Bernstein form; u = 0 gives a and u = 1 gives d.
		/// </summary>
		static Vector3 Cubic(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
		{
			float v = 1f - u;
			return v * v * v * a + 3f * v * v * u * b + 3f * v * u * u * c + u * u * u * d;
		}

		void Add(Vector3 p, Vector3 up)
		{
			// Points closer than 0.001 to the previous one are dropped, so every arc segment has
			// positive length for Sample.
			if (pts.Count > 0)
			{
				float step = Vector3.Distance(pts[pts.Count - 1], p);
				if (step < 0.001f) return;
				arc.Add(arc[arc.Count - 1] + step);
			}
			else
			{
				arc.Add(0f);
			}
			pts.Add(p);
			ups.Add(up);
		}

		// Path: rise from below the ground, arc to the arrival point, then the per-mode tail (coil / bite / plow / dive).
		void BuildPath(float age, float squeeze, out float lE, out float lL, out float lC)
		{
			// All three lists are rebuilt from scratch on each call.
			pts.Clear();
			ups.Clear();
			arc.Clear();
			Vector3 emerge = actor.emerge;
			Vector3 target = Target;
			Vector3 back = Aim.Flat(emerge - target);
			Vector3 side = Vector3.Cross(Vector3.up, back);
			// Seven points rise from Under below the emergence point up to it, starting 2 units
			// out along back and closing to 0 offset; their up is -back.
			for (int i = 0; i <= 6; i++)
				Add(emerge - Vector3.up * Under * (1f - i / 6f) + back * (1f - i / 6f) * 2f, -back);
			lE = arc[arc.Count - 1];

			float coilR = 0f, yLo = 0f, yHi = 0f, ang0 = 0f;
			Vector3 arrive, arriveDir, arriveUp;
			if (actor.mode == WoodDragonActor.Coil)
			{
				// Victim size plus a body-thickness term, clamped to 3.2..BigCoilMax and then
				// multiplied by squeeze. A radius of 2 gives 2.6 + 0.78*1.6*2.2 = 5.35.
				coilR = Mathf.Clamp((vb ? Mathf.Max(vb.radius * 1.3f, vb.bestFitRadius * 0.3f) : vr) + 0.78f * Girth * Scale * sz, 3.2f, BigCoilMax) * squeeze;
				// At radius 5.35 with sz 1, 36/(6.2832*5.35) is about 1.07 turns, clamped to
				// 0.9..1.6.
				coilTurns = Mathf.Clamp(CoilLength * sz / (6.2832f * coilR), 0.9f, 1.6f);
				yLo = Mathf.Max(Foot.y + 0.35f, target.y - vh * 0.28f);
				yHi = Mathf.Max(yLo + 1.6f * sz, target.y + vh * 0.22f);
				ang0 = Mathf.Atan2(back.z, back.x);
				arrive = new Vector3(target.x + Mathf.Cos(ang0) * coilR, yLo, target.z + Mathf.Sin(ang0) * coilR);
				// Tangent of the helix (horizontal run around the circle plus vertical rise), so
				// the arc enters the coil along its slope.
				arriveDir = (new Vector3(-Mathf.Sin(ang0), 0f, Mathf.Cos(ang0)) * coilR * 6.28f * coilTurns + Vector3.up * (yHi - yLo)).normalized;
				arriveUp = back;
			}
			else if (actor.mode == WoodDragonActor.Grip)
			{
				Vector3 toTarget = (target - emerge).normalized;
				// Stops short of the target by 0.8 of the victim radius plus 0.6.
				arrive = target - toTarget * (vr * 0.8f + 0.6f);
				arriveDir = toTarget;
				arriveUp = Vector3.up;
			}
			else if (actor.mode == WoodDragonActor.Plow)
			{
				Vector3 forward = Aim.Flat(actor.point - emerge);
				arrive = actor.point;
				arriveDir = (forward * 0.97f + Vector3.down * 0.25f).normalized;
				arriveUp = Vector3.up;
			}
			else
			{
				arrive = actor.point;
				arriveDir = Vector3.down;
				arriveUp = back;
			}

			float dist = Vector3.Distance(emerge, arrive);
			bool plow = actor.mode == WoodDragonActor.Plow;
			// A plowVia with squared length of 1 or less counts as unset, and arrive is used
			// instead.
			Vector3 via = actor.plowVia.sqrMagnitude > 1f ? actor.plowVia : arrive;
			Vector3 flat = Aim.Flat(arrive - emerge);
			// Non-plow arcs lift by dist*0.8+12, clamped to 18..30 (dist 10 gives 20); a plow arc
			// stays 2.2 above the ground.
			Vector3 c1 = plow
				? emerge + Vector3.up * 2.2f + flat * dist * 0.25f
				: emerge + Vector3.up * Mathf.Clamp(dist * 0.8f + 12f, 18f, 30f) - back * 2f;
			// Pulling c2 back along arriveDir makes the curve reach arrive heading along
			// arriveDir.
			Vector3 c2 = plow
				? via - flat * Mathf.Min(3f, dist * 0.2f)
				: arrive - arriveDir * Mathf.Clamp(dist * 0.45f, 4f, 12f) - side * 1.5f;
			for (int i = 1; i <= 28; i++)
			{
				float u = i / 28f;
				// Up stays world up until u = 0.6, then slerps to arriveUp by u = 1.
				Add(Cubic(emerge, c1, c2, arrive, u), Vector3.Slerp(Vector3.up, arriveUp, Mathf.Clamp01((u - 0.6f) / 0.4f)));
			}
			lL = arc[arc.Count - 1];

			if (actor.mode == WoodDragonActor.Coil)
			{
				const int steps = 44;
				for (int i = 1; i <= steps; i++)
				{
					float k = (float)i / steps;
					float ang = ang0 + k * coilTurns * 6.2832f;
					Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
					// The helix starts exactly at arrive and climbs from yLo to yHi; each point's
					// up faces radially outward.
					Add(new Vector3(target.x, Mathf.Lerp(yLo, yHi, k), target.z) + radial * coilR, radial);
				}
				float angEnd = ang0 + coilTurns * 6.2832f;
				Vector3 radialEnd = new Vector3(Mathf.Cos(angEnd), 0f, Mathf.Sin(angEnd));
				// The end point sits 0.9 above the coil, pulled in to 35% of the radius, over the
				// victim.
				Add(new Vector3(target.x, yHi + 0.9f, target.z) + radialEnd * coilR * 0.35f, radialEnd);
			}
			else if (actor.mode == WoodDragonActor.Grip)
			{
				Vector3 toTarget = (target - emerge).normalized;
				Add(arrive + toTarget * 1.6f, Vector3.up);
			}
			else if (actor.mode == WoodDragonActor.Plow)
			{
				Vector3 dig = (arriveDir + Vector3.down * 0.6f).normalized;
				// Eight steps of 3.5 carry the tail 28 units along a steeper downward line.
				for (int i = 1; i <= 8; i++)
					Add(arrive + dig * 3.5f * i, Vector3.up);
			}
			else
			{
				for (int i = 1; i <= 8; i++)
					Add(actor.point - Vector3.up * 3.5f * i, back);
			}
			lC = arc[arc.Count - 1];
			// Coil paths keep their radial ups; the other modes get twist-free ups.
			if (actor.mode != WoodDragonActor.Coil && ParallelFrames) Transport();
		}

		// Parallel-transports the up vector along the path so the body doesn't twist between segments.
		void Transport()
		{
			if (pts.Count < 3) return;
			Vector3 tan0 = (pts[1] - pts[0]).normalized;
			// The start up is -ups[0] made perpendicular to the first tangent, with forward used
			// if they are parallel.
			Vector3 up = Vector3.ProjectOnPlane(-ups[0], tan0);
			if (up.sqrMagnitude < 1e-06f) up = Vector3.ProjectOnPlane(Vector3.forward, tan0);
			up.Normalize();
			ups[0] = up;
			Vector3 prevTan = tan0;
			for (int i = 1; i < pts.Count; i++)
			{
				// Central-difference tangent, with a backward difference at the last point.
				Vector3 tan = i + 1 < pts.Count ? (pts[i + 1] - pts[i - 1]).normalized : (pts[i] - pts[i - 1]).normalized;
				if (tan.sqrMagnitude < 1e-06f) tan = prevTan;
				// Rotates the previous up by the minimal rotation between tangents, then projects
				// away any drift off the normal plane.
				up = Quaternion.FromToRotation(prevTan, tan) * up;
				up = Vector3.ProjectOnPlane(up, tan);
				if (up.sqrMagnitude < 1e-06f) up = ups[i - 1];
				up.Normalize();
				ups[i] = up;
				prevTan = tan;
			}
		}

		void Sample(float s, out Vector3 p, out Vector3 tan, out Vector3 up)
		{
			if (s <= 0f)
			{
				// Negative distances extrapolate straight back past pts[0], which places trailing
				// bones below the path start.
				p = pts[0] + (pts[0] - pts[1]).normalized * -s;
				tan = (pts[1] - pts[0]).normalized;
				up = ups[0];
				return;
			}
			int i = 1;
			while (i < arc.Count - 1 && arc[i] < s) i++;
			float seg = arc[i] - arc[i - 1];
			float t = seg > 0.0001f ? Mathf.Clamp01((s - arc[i - 1]) / seg) : 0f;
			tan = (pts[i] - pts[i - 1]).normalized;
			if (s > arc[arc.Count - 1])
			{
				// Beyond the path end, the body continues straight along the last segment.
				p = pts[pts.Count - 1] + tan * (s - arc[arc.Count - 1]);
				up = ups[ups.Count - 1];
				return;
			}
			p = Vector3.Lerp(pts[i - 1], pts[i], t);
			up = Vector3.Slerp(ups[i - 1], ups[i], t);
		}

		// Path distance of the head for the given age, plus jaw opening and coil squeeze.
		float HeadArc(float age, float lE, float lL, float lC, out float jawK, out float squeeze)
		{
			jawK = 0f;
			squeeze = 1f;
			// Phases are chosen by the actor's age thresholds; the first moves the head from 4
			// before the emergence point to 5 past it while the jaw opens.
			if (age < WoodDragonActor.Burst)
			{
				float k = WoodKit.Ease(age / WoodDragonActor.Burst);
				jawK = k;
				return Mathf.Lerp(lE - 4f, lE + 5f, k);
			}
			if (age < WoodDragonActor.Arrive)
			{
				float k = (age - WoodDragonActor.Burst) / (WoodDragonActor.Arrive - WoodDragonActor.Burst);
				// k*k*(2.2-1.2k) maps 0 to 0 and 1 to 1 (0.5 gives 0.4), easing in but still
				// moving at arrival.
				k = k * k * (2.2f - 1.2f * k);
				jawK = 1f;
				return Mathf.Lerp(lE + 5f, lL, k);
			}
			if (actor.DiveLike)
			{
				float k = Mathf.Clamp01((age - WoodDragonActor.Arrive) / 0.9f);
				// An ease-out to 4 past the path end, which Sample covers by extrapolation.
				return Mathf.Lerp(lL, lC + 4f, k * (2f - k));
			}
			if (age < WoodDragonActor.Wrap)
			{
				float k = (age - WoodDragonActor.Arrive) / (WoodDragonActor.Wrap - WoodDragonActor.Arrive);
				jawK = actor.mode == WoodDragonActor.Grip ? 0.25f : 0.5f * (1f - k);
				return Mathf.Lerp(lL, lC, 1f - (1f - k) * (1f - k));
			}
			// Spikes to 1 every 0.3 s after Arrive and decays to about e^-7 before the next one.
			float pulse = Mathf.Exp(-(Mathf.Repeat(age - WoodDragonActor.Arrive, 0.3f) / 0.3f) * 7f);
			if (age < WoodDragonActor.Crush)
			{
				squeeze = 1f - 0.08f * pulse;
				jawK = actor.mode == WoodDragonActor.Grip ? 0.2f + 0.15f * pulse : 0.25f + 0.5f * Mathf.Clamp01(1f - (age - WoodDragonActor.Wrap) / 0.6f);
				return lC;
			}
			if (age < WoodDragonActor.Retract)
			{
				float k = WoodKit.Ease((age - WoodDragonActor.Crush) / (WoodDragonActor.CrushHit - WoodDragonActor.Crush));
				squeeze = 1f - 0.3f * k;
				// The coil bite 0.9*4k(1-k) peaks at 0.9 when k = 0.5.
				jawK = actor.mode == WoodDragonActor.Grip ? 1f - k : 0.9f * k * (1f - k) * 4f;
				return lC + (actor.mode == WoodDragonActor.Grip ? 1.2f * k : 0f);
			}
			float retract = Mathf.Clamp01((age - WoodDragonActor.Retract) / 1.4f);
			squeeze = 0.7f + 0.3f * retract;
			// Over 1.4 s the head goes back to 3 before the emergence point, and squeeze returns
			// to 1.
			return Mathf.Lerp(lC, lE - 3f, retract * retract);
		}

		void LateUpdate()
		{
			if (!actor)
			{
				// Destroying this component also triggers OnDestroy, which removes the rig.
				Destroy(this);
				return;
			}
			float age = actor.Age;
			if (!froze && age >= WoodDragonActor.Retract)
			{
				frozen = Target;
				froze = true;
			}
			Place(age);
		}

		void Place(float age)
		{
			if (!rig) return;
			float squeeze;
			BuildPath(age, 1f, out float lE, out float lL, out float lC);
			headArc = HeadArc(age, lE, lL, lC, out float jawK, out squeeze);
			// The coil radius depends on squeeze, so the path and head distance are rebuilt with
			// the squeeze from the first pass.
			if (squeeze != 1f && actor.mode == WoodDragonActor.Coil)
			{
				BuildPath(age, squeeze, out lE, out lL, out lC);
				headArc = HeadArc(age, lE, lL, lC, out jawK, out squeeze);
			}
			for (int i = 0; i < chain.Length; i++)
			{
				if (!chain[i]) continue;
				// Each bone is sampled its scaled rest spacing behind the head.
				Sample(headArc - spacing[i] * Scale * sz, out Vector3 pos, out Vector3 tan, out Vector3 up);
				if (i == 0 && age > WoodDragonActor.Wrap - 0.2f && age < WoodDragonActor.Retract + 0.2f && actor.mode == WoodDragonActor.Coil)
				{
					// grip ramps in over 0.35 s from Wrap-0.2 and fades within 0.2 s after
					// Retract; bite is a 0.45 s sine hump after Crush that tips the head down.
					float grip = Mathf.Clamp01((age - WoodDragonActor.Wrap + 0.2f) / 0.35f) * (1f - Mathf.Clamp01((age - WoodDragonActor.Retract) / 0.2f));
					float bite = age > WoodDragonActor.Crush ? Mathf.Sin(Mathf.Clamp01((age - WoodDragonActor.Crush) / 0.45f) * Mathf.PI) : 0f;
					Vector3 toTarget = (Target - pos).normalized;
					tan = Vector3.Slerp(tan, toTarget, 0.6f * grip).normalized;
					tan = Vector3.Slerp(tan, Vector3.down, 0.5f * bite).normalized;
					up = Vector3.Slerp(up, Vector3.up, grip);
				}
				// Removes the tangent part of up; if they are parallel, a vector built from world
				// right is used.
				Vector3 normal = up - tan * Vector3.Dot(up, tan);
				if (normal.sqrMagnitude < 0.0001f) normal = Vector3.Cross(tan, Vector3.right);
				normal.Normalize();
				// The bone's forward becomes -normal and its up the path tangent, and its rest
				// rotation relative to the rig is then applied on top.
				chain[i].SetPositionAndRotation(pos, Quaternion.LookRotation(-normal, tan) * restRot[i]);
			}
			if (jaw)
				jaw.localRotation = jawRest * Quaternion.AngleAxis(JawOpen * Mathf.Clamp01(jawK), jawAxis);

			var cam = Fx.Cam();
			float nearFade = 1f;
			if (cam)
			{
				float closest = 999f;
				Vector3 camPos = cam.transform.position;
				foreach (var t in chain)
					if (t) closest = Mathf.Min(closest, Vector3.Distance(camPos, t.position));
				minCam = Mathf.Min(minCam, closest);
				// 0.15 at 2.5 units or closer and 1 at 6 or more; for example, 4.25 gives 0.575.
				nearFade = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01((closest - 2.5f) / 3.5f));
			}
			// Fades from 1 to 0 between Retract+0.5 and Retract+1.5.
			float endFade = age < WoodDragonActor.Retract ? 1f : 1f - Mathf.Clamp01((age - WoodDragonActor.Retract - 0.5f) / 1f);
			foreach (var r in rends) WoodKit.Fade(r, nearFade * endFade);
			Effects(age);

			// Reads chain indices 0, 7 and 13, which ChainNames provides.
			LastInfo = string.Concat(
				"age=", age.ToString("0.00"),
				" mode=", actor.mode.ToString(),
				" head=", chain[0] ? chain[0].position.ToString("F1") : "?",
				" tail=", chain[13] ? chain[13].position.ToString("F1") : "?",
				" mid=", chain[7] ? chain[7].position.ToString("F1") : "?",
				" target=", Target.ToString("F1"),
				" E=", actor.emerge.ToString("F1"),
				" headArc=", headArc.ToString("0.0"),
				" lE=", lE.ToString("0.0"),
				" lL=", lL.ToString("0.0"),
				" lC=", lC.ToString("0.0"),
				" minCam=", minCam.ToString("0.0"));
		}

		void Effects(float age)
		{
			Vector3 emerge = actor.emerge;
			// The fx flags make each of these bursts happen once per instance.
			if (!fxBurst && age >= 0.02f)
			{
				fxBurst = true;
				Earth(emerge, 1.7f);
				Earth(emerge + Vector3.up * 0.5f, 1.2f);
				Fx.Debris(emerge, 2.5f, 14, 14f, 2.2f, 1.3f, WoodKit.EarthMat);
				Snd.Sfx("Wood_Burst", gameObject);
				ShakeEmitter.CreateSimpleShakeEmitter(emerge, new Wave { amplitude = 0.6f, frequency = 14f }, 0.4f, 40f, true);
			}
			if (!fxImpact && age >= WoodDragonActor.Arrive)
			{
				fxImpact = true;
				Splinter(Target, 14, 9f);
				Snd.Sfx("Wood_Crack", gameObject);
				if (actor.DiveLike) Earth(actor.point, 1.1f);
			}
			if (!actor.DiveLike)
			{
				// Ticks every 0.3 s after Arrive. lastTick starts at 0, so splinters fall on ticks
				// 1 to 6, at most six.
				int tick = Mathf.FloorToInt((age - WoodDragonActor.Arrive) / 0.3f);
				if (age > WoodDragonActor.Arrive && tick > lastTick && tick <= 6)
				{
					lastTick = tick;
					Splinter(Target, 4, 5f);
					Snd.Sfx("Wood_Crack", gameObject);
				}
			}
			// Dive-like modes finish at a fixed 2.1 s; the others finish at CrushHit.
			float finishAt = actor.DiveLike ? 2.1f : WoodDragonActor.CrushHit;
			if (!fxFinish && age >= finishAt)
			{
				fxFinish = true;
				Vector3 at = actor.DiveLike ? actor.point : Target;
				Splinter(at, 26, 13f);
				Earth(actor.DiveLike ? actor.point : Foot, 0.9f);
				Snd.Sfx("Wood_Burst", gameObject);
				ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 1.1f, frequency = 16f }, 0.5f, 60f, true);
				if (actor.DiveLike) Spikes(actor.point);
			}
			if (age > WoodDragonActor.Retract && age < WoodDragonActor.Retract + 1.2f && Time.time >= nextChip)
			{
				nextChip = Time.time + 0.05f;
				for (int i = 0; i < 2; i++)
				{
					Transform bone = chain[UnityEngine.Random.Range(0, chain.Length)];
					// During the 1.2 s after Retract, every 0.05 s two random bones are tested,
					// and only those above emergence height minus 0.5 shed chips.
					if (bone && bone.position.y > emerge.y - 0.5f)
						WoodKit.Fling(bone.position + UnityEngine.Random.insideUnitSphere * 0.6f, UnityEngine.Random.insideUnitSphere * 4f + Vector3.up * 2f, UnityEngine.Random.Range(1.2f, 2.4f), 1.1f, null);
				}
			}
		}

		internal static void Earth(Vector3 p, float k)
		{
			var go = new GameObject("RMadaraWoodEarth");
			go.transform.position = p + Vector3.up * 0.5f;
			go.AddComponent<DestroyAfter>().life = 3f;
			// k scales particle sizes, emit radius and speeds; the object is destroyed after 3 s.
			var ps = TengaiLook.Ps(go.transform, Fx.AlphaTex(TengaiLook.Puff), new Color(0.36f, 0.29f, 0.22f, 0.8f), 2.2f * k, 4.2f * k, 0.9f, 1.6f, 0f, 40, ParticleSystemSimulationSpace.World);
			TengaiLook.Size(ps, 0.5f, 1.6f);
			TengaiLook.Grad(ps, new[] { (0f, 0f), (0.12f, 1f), (0.6f, 0.5f), (1f, 0f) });
			var shape = ps.shape;
			shape.shapeType = ParticleSystemShapeType.Hemisphere;
			shape.radius = 1.5f * k;
			var main = ps.main;
			main.startSpeed = new ParticleSystem.MinMaxCurve(3f * k, 8f * k);
			main.gravityModifier = 0.35f;
			ps.Emit(24);
			Fx.Debris(p, 1.2f * k, 8, 9f * k, 1.1f * k, 1f, WoodKit.EarthMat);
			for (int i = 0; i < 8; i++)
			{
				// Eight pieces are thrown in random horizontal directions with upward speed,
				// scaled by k.
				Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
				WoodKit.Fling(p + new Vector3(dir.x, 0.3f, dir.y),
					new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(4f, 9f) * k + Vector3.up * UnityEngine.Random.Range(6f, 12f) * k,
					UnityEngine.Random.Range(1.5f, 3f) * k, 1.4f, null);
			}
		}

		static void Splinter(Vector3 p, int n, float speed)
		{
			for (int i = 0; i < n; i++)
			{
				// Each piece gets a random direction at 0.5 to 1 times speed, plus an upward push
				// of half the speed.
				WoodKit.Fling(p + UnityEngine.Random.insideUnitSphere * 0.8f,
					UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.5f, 1f) + Vector3.up * speed * 0.5f,
					UnityEngine.Random.Range(1.2f, 2.6f), UnityEngine.Random.Range(0.9f, 1.4f), null);
			}
		}

		public static Quaternion Tilt(Vector3 dir, float deg)
		{
			// Only the horizontal part of dir counts; a near-zero dir falls back to forward.
			dir.y = 0f;
			if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
			// Tilts up by deg toward dir; at 30 degrees the axis is up*0.866 + dir*0.5. A random
			// spin about Y is applied first.
			Vector3 axis = (Vector3.up * Mathf.Cos(deg * Mathf.Deg2Rad) + dir.normalized * Mathf.Sin(deg * Mathf.Deg2Rad)).normalized;
			return Quaternion.FromToRotation(Vector3.up, axis) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
		}

		static void Spikes(Vector3 p)
		{
			var root = new GameObject("RMadaraWoodSpikes");
			root.transform.position = p;
			var burst = root.AddComponent<SpikeBurst>();
			// Seven pieces cycle through the spike names, placed 0.3 to 2.6 from p using
			// Combat.Ground from 2 above and sunk 0.4, tilted outward by 15 to 40 degrees and
			// started 0.03 s apart.
			for (int i = 0; i < 7; i++)
			{
				Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.3f, 2.6f);
				string name = WoodKit.Spikes[i % WoodKit.Spikes.Length];
				var piece = WoodKit.Piece(name, root.transform, null);
				piece.transform.position = Combat.Ground(p + new Vector3(offset.x, 2f, offset.y), 8f) - Vector3.up * 0.4f;
				piece.transform.rotation = Tilt(new Vector3(offset.x, 0f, offset.y), UnityEngine.Random.Range(15f, 40f));
				burst.Add(piece.transform, WoodKit.ScaleFor(name, UnityEngine.Random.Range(3f, 6f)), i * 0.03f);
			}
		}
	}
}

// Stand-in for the game's camera rig: rigs over a scene camera, per-body camera parameter overrides (field of view blended in and out), the player camera mode's pitch and yaw.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using RoR2.CameraModes;
using UnityEngine;

namespace HG.BlendableTypes
{
    public struct BlendableFloat { public float value, alpha; }
}

namespace RoR2
{
    /// <summary>
    /// Only the field of view is carried here; the game's version also holds pitch limits, camera
    /// offsets and other blendable values.
    /// </summary>
    public struct CharacterCameraParamsData { public BlendableFloat fov; }

    public class CharacterCameraParams : ScriptableObject { }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;

        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public struct CameraParamsOverrideHandle { internal Override target; }

        internal sealed class Override { public CameraParamsOverrideRequest request; public float alpha, rate; public bool leaving; }
        readonly List<Override> overrides = new List<Override>();

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new Override { request = request, rate = transitionDuration > 0f ? 1f / transitionDuration : float.MaxValue };
            overrides.Add(o);
            return new CameraParamsOverrideHandle { target = o };
        }

        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            if (handle.target == null) return;
            handle.target.leaving = true;
            handle.target.rate = transitionDuration > 0f ? 1f / transitionDuration : float.MaxValue;
        }

        void Update()
        {
            foreach (var o in overrides)
                o.alpha = Mathf.Clamp01(o.alpha + (o.leaving ? -1f : 1f) * Mathf.Min(1f, o.rate * Time.deltaTime));
            overrides.RemoveAll(o => o.leaving && o.alpha <= 0f);
        }

        // The field of view of the highest-priority override that sets one, with its blend weight.
        internal bool TryGetFov(out float fov, out float weight)
        {
            Override best = null;
            foreach (var o in overrides)
                if (o.request.cameraParamsData.fov.alpha > 0f && (best == null || o.request.priority >= best.request.priority)) best = o;
            fov = best != null ? best.request.cameraParamsData.fov.value : 0f;
            weight = best != null ? best.alpha * best.request.cameraParamsData.fov.alpha : 0f;
            return best != null;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public GameObject target;
        public CameraModeBase cameraMode = CameraModePlayerBasic.playerBasic;
        float restFov;
        bool blending;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        // Blends the target's field-of-view override over the camera's own, and gives it back after.
        void LateUpdate()
        {
            if (!sceneCam) return;
            var tp = target ? target.GetComponent<CameraTargetParams>() : null;
            if (tp && tp.TryGetFov(out var fov, out var w))
            {
                if (!blending) { restFov = sceneCam.fieldOfView; blending = true; }
                sceneCam.fieldOfView = Mathf.Lerp(restFov, fov, w);
            }
            else if (blending) { sceneCam.fieldOfView = restFov; blending = false; }
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        readonly Dictionary<CameraRigController, object> data = new Dictionary<CameraRigController, object>();
        protected abstract object CreateInstanceData(CameraRigController rig);
        public object DebugGetInstanceData(CameraRigController cameraRigController)
        {
            if (!data.TryGetValue(cameraRigController, out var d)) data[cameraRigController] = d = CreateInstanceData(cameraRigController);
            return d;
        }
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public class InstanceData
        {
            internal CameraRigController rig;
            public float pitch, yaw;

            // Aims the rig's camera along the look vector.
            public void SetPitchYawFromLookVector(Vector3 lookVector)
            {
                var v = lookVector.normalized;
                pitch = -Mathf.Asin(Mathf.Clamp(v.y, -1f, 1f)) * Mathf.Rad2Deg;
                yaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                if (rig && rig.sceneCam) rig.sceneCam.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            }
        }

        protected override object CreateInstanceData(CameraRigController rig) => new InstanceData { rig = rig };
    }
}

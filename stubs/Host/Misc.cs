// Stand-in for the character motor core and namespaces the plug-in imports: the motor places its body; RoR2.UI and RoR2.Networking hold a game type each.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour { }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour { }
}

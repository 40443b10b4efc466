// Stand-in for Unity's UNet in host mode: server and client in one process, net ids for spawned objects, a real byte writer/reader.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public bool IsEmpty() => Value == 0;
    }

    public static class NetworkServer
    {
        static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static bool active { get; private set; }

        public static void StartHost() { active = true; NetworkClient.active = true; }

        public static void Spawn(GameObject obj)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!active || id == null) { Debug.LogError("Spawn: server not active or object has no NetworkIdentity: " + (obj ? obj.name : "null")); return; }
            if (!id.netId.IsEmpty()) return;
            id.netId = new NetworkInstanceId(++lastId);
            spawned[id.netId.Value] = id;
        }

        public static void Destroy(GameObject obj)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id != null) spawned.Remove(id.netId.Value);
            Object.Destroy(obj);
        }

        internal static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId.Value, out var id) && id ? id.gameObject : null;
    }

    public class NetworkClient
    {
        public static bool active { get; internal set; }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        public bool isServer => NetworkServer.active && !netId.IsEmpty();
        public bool isClient => NetworkClient.active && !netId.IsEmpty();
        public bool hasAuthority => isServer;
        void OnDestroy() { if (!netId.IsEmpty()) NetworkServer.spawned.Remove(netId.Value); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        uint dirty;
        NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity?.netId ?? default;
        public bool isServer => netIdentity?.isServer ?? false;
        public bool isClient => netIdentity?.isClient ?? false;
        public bool hasAuthority => netIdentity?.hasAuthority ?? false;
        public uint syncVarDirtyBits => dirty;
        /// <summary>
        /// The bits only accumulate here, since nothing in this stub calls OnSerialize or clears
        /// them, while UNet's server sends dirty behaviours on its sync interval and then clears
        /// their bits.
        /// </summary>
        public void SetDirtyBit(uint dirtyBit) { dirty |= dirtyBit; }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(ms); }
        public byte[] ToArray() => ms.ToArray();

        public void Write(byte v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(GameObject v)
        {
            var id = v ? v.GetComponent<NetworkIdentity>() : null;
            w.Write(id != null ? id.netId.Value : 0u);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }

        public byte ReadByte() => r.ReadByte();
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(new NetworkInstanceId(r.ReadUInt32()));
    }
}

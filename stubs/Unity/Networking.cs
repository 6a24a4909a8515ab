// Stand-in for Unity's UNet networking (the engine is not available here): the host is the server, and
// a state's serialized bytes can be read back in order by a reader, as another peer would.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; internal set; } = true;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(byte value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public byte ReadByte() => reader.ReadByte();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}

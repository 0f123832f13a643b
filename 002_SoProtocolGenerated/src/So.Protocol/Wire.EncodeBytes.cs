/*
 * Encodes a message into a byte array using a new writer per call and the writer-based Encode
 * overload.
 */
using System.Buffers;

namespace So.Protocol;

public static partial class Wire
{
    public static byte[] Encode(object message)
    {
        var w = new ProtoWriter();
        Encode(w, message);
        return w.ToArray();
    }
}

using System.Buffers;

namespace So.Protocol;

public static partial class Wire
{
    public static byte[] Encode(object message)
    {
        var m = new ProtoWriter();
        Encode(m, message);
        return m.ToArray();
    }
}

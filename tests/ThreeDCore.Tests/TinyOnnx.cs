using System.Text;

namespace ThreeDCore.Tests;

/// <summary>Builds the protobuf bytes of a tiny ONNX model (opset 13, float tensors) for tests, e.g.
/// <c>TinyOnnx.Model([TinyOnnx.Node("Sigmoid", ["x"], ["y"])], [], [TinyOnnx.Value("x", 1, 3, -1, -1)], [TinyOnnx.Value("y", 1, 1, -1, -1)])</c>.
/// A dimension of -1 is symbolic.</summary>
static class TinyOnnx
{
    public static byte[] Model(byte[][] nodes, byte[][] initializers, byte[][] inputs, byte[][] outputs)
    {
        var graph = new Proto();
        foreach (var n in nodes) graph.Bytes(1, n);
        graph.Text(2, "tiny");
        foreach (var t in initializers) graph.Bytes(5, t);
        foreach (var v in inputs) graph.Bytes(11, v);
        foreach (var v in outputs) graph.Bytes(12, v);
        return new Proto().Int(1, 8).Bytes(7, graph.ToArray()).Bytes(8, new Proto().Text(1, "").Int(2, 13).ToArray()).ToArray();
    }

    /// <summary>A node; attributes from <see cref="Ints"/>, <see cref="Float"/> or <see cref="Int"/>.</summary>
    public static byte[] Node(string op, string[] inputs, string[] outputs, params byte[][] attributes)
    {
        var p = new Proto();
        foreach (var i in inputs) p.Text(1, i);
        foreach (var o in outputs) p.Text(2, o);
        p.Text(4, op);
        foreach (var a in attributes) p.Bytes(5, a);
        return p.ToArray();
    }

    public static byte[] Float(string name, float v) => new Proto().Text(1, name).Fixed32(2, v).Int(20, 1).ToArray();
    public static byte[] Int(string name, long v) => new Proto().Text(1, name).Int(3, v).Int(20, 2).ToArray();
    public static byte[] Ints(string name, params long[] v)
    {
        var p = new Proto().Text(1, name);
        foreach (var x in v) p.Int(8, x);
        return p.Int(20, 7).ToArray();
    }

    /// <summary>A float initializer.</summary>
    public static byte[] Tensor(string name, long[] dims, float[] data)
    {
        var p = new Proto();
        foreach (var d in dims) p.Int(1, d);
        p.Int(2, 1);
        p.Bytes(4, data.SelectMany(BitConverter.GetBytes).ToArray());
        return p.Text(8, name).ToArray();
    }

    /// <summary>A float graph input or output.</summary>
    public static byte[] Value(string name, params long[] dims)
    {
        var shape = new Proto();
        for (int i = 0; i < dims.Length; i++)
            shape.Bytes(1, dims[i] >= 0 ? new Proto().Int(1, dims[i]).ToArray() : new Proto().Text(2, "d" + i).ToArray());
        var tensor = new Proto().Int(1, 1).Bytes(2, shape.ToArray());
        return new Proto().Text(1, name).Bytes(2, new Proto().Bytes(1, tensor.ToArray()).ToArray()).ToArray();
    }

    sealed class Proto
    {
        readonly MemoryStream _s = new();
        void Varint(ulong v) { for (; v >= 0x80; v >>= 7) _s.WriteByte((byte)(v | 0x80)); _s.WriteByte((byte)v); }
        public Proto Int(int field, long v) { Varint((ulong)field << 3); Varint((ulong)v); return this; }
        public Proto Fixed32(int field, float v) { Varint((ulong)field << 3 | 5); _s.Write(BitConverter.GetBytes(v)); return this; }
        public Proto Bytes(int field, byte[] b) { Varint((ulong)field << 3 | 2); Varint((ulong)b.Length); _s.Write(b); return this; }
        public Proto Text(int field, string s) => Bytes(field, Encoding.UTF8.GetBytes(s));
        public byte[] ToArray() => _s.ToArray();
    }
}

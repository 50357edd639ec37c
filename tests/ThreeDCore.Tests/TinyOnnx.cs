using Google.Protobuf;
using Onnx;

namespace ThreeDCore.Tests;

/// <summary>Builds a tiny ONNX model (opset 13, float tensors) for tests through OnnxSharp's ONNX messages, e.g.
/// <c>TinyOnnx.Model([TinyOnnx.Node("Sigmoid", ["x"], ["y"])], [], [TinyOnnx.Value("x", 1, 3, -1, -1)], [TinyOnnx.Value("y", 1, 1, -1, -1)])</c>.
/// A dimension of -1 is symbolic.</summary>
static class TinyOnnx
{
    public static byte[] Model(NodeProto[] nodes, TensorProto[] initializers, ValueInfoProto[] inputs, ValueInfoProto[] outputs)
    {
        var graph = new GraphProto { Name = "tiny", Node = { nodes }, Initializer = { initializers }, Input = { inputs }, Output = { outputs } };
        return new ModelProto { IrVersion = 8, Graph = graph, OpsetImport = { new OperatorSetIdProto { Domain = "", Version = 13 } } }.ToByteArray();
    }

    /// <summary>A node; attributes from <see cref="Ints"/>.</summary>
    public static NodeProto Node(string op, string[] inputs, string[] outputs, params AttributeProto[] attributes) =>
        new() { OpType = op, Input = { inputs }, Output = { outputs }, Attribute = { attributes } };

    public static AttributeProto Ints(string name, params long[] v) =>
        new() { Name = name, Ints = { v }, Type = AttributeProto.Types.AttributeType.Ints };

    /// <summary>A float initializer.</summary>
    public static TensorProto Tensor(string name, long[] dims, float[] data) =>
        new() { Name = name, Dims = { dims }, DataType = (int)TensorProto.Types.DataType.Float, FloatData = { data } };

    /// <summary>A float graph input or output.</summary>
    public static ValueInfoProto Value(string name, params long[] dims)
    {
        var shape = new TensorShapeProto();
        for (int i = 0; i < dims.Length; i++)
            shape.Dim.Add(dims[i] >= 0 ? new TensorShapeProto.Types.Dimension { DimValue = dims[i] } : new TensorShapeProto.Types.Dimension { DimParam = "d" + i });
        var tensor = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape };
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
    }
}

/*
 * Converts System.Numerics.Vector3 to and from a three-number JSON array. Write emits X, Y, Z in
 * order, and Read consumes them in the same order.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThreeDCore.Core;

/// <summary>Vector3 sa serializuje ako [x,y,z].</summary>
public sealed class Vector3Converter : JsonConverter<Vector3>
{
    /// <summary>
    /// The reader must start on StartArray. It ends on the closing EndArray token, as a
    /// JsonConverter must. A non-numeric element makes GetSingle throw.
    /// </summary>
    public override Vector3 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
    {
        if (r.TokenType != JsonTokenType.StartArray) throw new JsonException("Vector3 = [x,y,z]");
        r.Read(); float x = r.GetSingle();
        r.Read(); float y = r.GetSingle();
        r.Read(); float z = r.GetSingle();
        r.Read(); // EndArray
        return new Vector3(x, y, z);
    }

    public override void Write(Utf8JsonWriter w, Vector3 v, JsonSerializerOptions o)
    {
        // For example, (1, 2.5, -3) is written as [1,2.5,-3].
        w.WriteStartArray();
        w.WriteNumberValue(v.X);
        w.WriteNumberValue(v.Y);
        w.WriteNumberValue(v.Z);
        w.WriteEndArray();
    }
}

using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Eclipse.AdvancedSkins;

/// <summary>
/// Shared rules of the library's two binary formats: little-endian, a four-character signature,
/// finite values only, and no byte left after the end. Any breach is an InvalidDataException.
/// </summary>
internal static class SkinFile
{
    static readonly Encoding Strict = new UTF8Encoding(false, true);

    internal static T Read<T>(Stream stream, string signature, Func<BinaryReader, T> body)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        using var reader = new BinaryReader(stream, Strict, true);
        try
        {
            byte[] magic = reader.ReadBytes(4);
            if (magic.Length != 4 || Encoding.ASCII.GetString(magic) != signature) throw new InvalidDataException("Invalid " + signature + " signature.");
            T result = body(reader);
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing " + signature + " data.");
            return result;
        }
        // A file that ends early is a breach of the layout like any other.
        catch (EndOfStreamException e) { throw new InvalidDataException("Truncated " + signature + " data.", e); }
    }

    internal static int Count(BinaryReader reader, int min, int max, string what)
    {
        int count = reader.ReadInt32();
        if (count < min || count > max) throw new InvalidDataException("Invalid " + what + " count: " + count);
        return count;
    }

    internal static void Require(BinaryReader reader, long bytes, string what)
    {
        if (reader.BaseStream.Length - reader.BaseStream.Position < bytes) throw new InvalidDataException("Truncated " + what + ".");
    }

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static float Float(BinaryReader reader)
    {
        float value = reader.ReadSingle();
        if (!Finite(value)) throw new InvalidDataException("Non-finite value.");
        return value;
    }

    internal static Vector3 Vector(BinaryReader reader) => new Vector3(Float(reader), Float(reader), Float(reader));

    /// <summary>
    /// x, y, z, w; within 0.01 of unit length, then normalized.
    /// </summary>
    internal static Quaternion Rotation(BinaryReader reader)
    {
        float x = Float(reader), y = Float(reader), z = Float(reader), w = Float(reader), length = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
        if (Math.Abs(length - 1f) > .01f) throw new InvalidDataException("Rotation is not a unit quaternion.");
        return new Quaternion(x / length, y / length, z / length, w / length);
    }

    /// <summary>
    /// An Int32 byte length from 1 to 128, then that many bytes of valid UTF-8.
    /// </summary>
    internal static string Text(BinaryReader reader, string what)
    {
        int length = reader.ReadInt32();
        if (length < 1 || length > 128) throw new InvalidDataException("Invalid " + what + " length.");
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new InvalidDataException("Truncated " + what + ".");
        try { return Strict.GetString(bytes); }
        catch (DecoderFallbackException) { throw new InvalidDataException("Invalid UTF-8 in " + what + "."); }
    }
}

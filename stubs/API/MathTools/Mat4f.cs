// Stand-in for the game's API (Vintage Story is not available here): 4x4 float matrices.
namespace Vintagestory.API.MathTools;

/// <summary>
/// Column-major 4x4 matrices in float[16] (translation at 12..14). Every transform multiplies
/// onto the right of the given matrix; output may be the same array as an input.
/// </summary>
public static class Mat4f
{
    public static float[] Create() => Identity(new float[16]);

    public static float[] Identity(float[] output)
    {
        Array.Clear(output);
        output[0] = output[5] = output[10] = output[15] = 1f;
        return output;
    }

    /// <summary>output = a * b.</summary>
    public static float[] Mul(float[] output, float[] a, float[] b)
    {
        Span<float> result = stackalloc float[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                result[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1]
                    + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
        result.CopyTo(output);
        return output;
    }

    public static float[] Translate(float[] output, float[] a, float x, float y, float z)
    {
        float[] m = Create();
        m[12] = x; m[13] = y; m[14] = z;
        return Mul(output, a, m);
    }

    public static float[] Scale(float[] output, float[] a, float x, float y, float z)
    {
        float[] m = Create();
        m[0] = x; m[5] = y; m[10] = z;
        return Mul(output, a, m);
    }

    public static float[] RotateX(float[] output, float[] a, float rad)
    {
        float[] m = Create();
        m[5] = m[10] = MathF.Cos(rad);
        m[6] = MathF.Sin(rad);
        m[9] = -m[6];
        return Mul(output, a, m);
    }

    public static float[] RotateY(float[] output, float[] a, float rad)
    {
        float[] m = Create();
        m[0] = m[10] = MathF.Cos(rad);
        m[8] = MathF.Sin(rad);
        m[2] = -m[8];
        return Mul(output, a, m);
    }

    public static float[] RotateZ(float[] output, float[] a, float rad)
    {
        float[] m = Create();
        m[0] = m[5] = MathF.Cos(rad);
        m[1] = MathF.Sin(rad);
        m[4] = -m[1];
        return Mul(output, a, m);
    }

    /// <summary>Rotates about X, then Y, then Z (radians), in place.</summary>
    public static float[] RotateByXYZ(float[] matrix, float x, float y, float z)
    {
        RotateX(matrix, matrix, x);
        RotateY(matrix, matrix, y);
        return RotateZ(matrix, matrix, z);
    }

    /// <summary>output = inverse of a; null (output untouched) when a is singular.</summary>
    public static float[]? Invert(float[] output, float[] a)
    {
        float a00 = a[0], a01 = a[1], a02 = a[2], a03 = a[3];
        float a10 = a[4], a11 = a[5], a12 = a[6], a13 = a[7];
        float a20 = a[8], a21 = a[9], a22 = a[10], a23 = a[11];
        float a30 = a[12], a31 = a[13], a32 = a[14], a33 = a[15];

        float b00 = a00 * a11 - a01 * a10, b01 = a00 * a12 - a02 * a10;
        float b02 = a00 * a13 - a03 * a10, b03 = a01 * a12 - a02 * a11;
        float b04 = a01 * a13 - a03 * a11, b05 = a02 * a13 - a03 * a12;
        float b06 = a20 * a31 - a21 * a30, b07 = a20 * a32 - a22 * a30;
        float b08 = a20 * a33 - a23 * a30, b09 = a21 * a32 - a22 * a31;
        float b10 = a21 * a33 - a23 * a31, b11 = a22 * a33 - a23 * a32;

        float det = b00 * b11 - b01 * b10 + b02 * b09 + b03 * b08 - b04 * b07 + b05 * b06;
        if (det == 0f) return null;
        det = 1f / det;

        output[0] = (a11 * b11 - a12 * b10 + a13 * b09) * det;
        output[1] = (a02 * b10 - a01 * b11 - a03 * b09) * det;
        output[2] = (a31 * b05 - a32 * b04 + a33 * b03) * det;
        output[3] = (a22 * b04 - a21 * b05 - a23 * b03) * det;
        output[4] = (a12 * b08 - a10 * b11 - a13 * b07) * det;
        output[5] = (a00 * b11 - a02 * b08 + a03 * b07) * det;
        output[6] = (a32 * b02 - a30 * b05 - a33 * b01) * det;
        output[7] = (a20 * b05 - a22 * b02 + a23 * b01) * det;
        output[8] = (a10 * b10 - a11 * b08 + a13 * b06) * det;
        output[9] = (a01 * b08 - a00 * b10 - a03 * b06) * det;
        output[10] = (a30 * b04 - a31 * b02 + a33 * b00) * det;
        output[11] = (a21 * b02 - a20 * b04 - a23 * b00) * det;
        output[12] = (a11 * b07 - a10 * b09 - a12 * b06) * det;
        output[13] = (a00 * b09 - a01 * b07 + a02 * b06) * det;
        output[14] = (a31 * b01 - a30 * b03 - a32 * b00) * det;
        output[15] = (a20 * b03 - a21 * b01 + a22 * b00) * det;
        return output;
    }
}

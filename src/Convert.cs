/*
 * Turns the native library's types into engine types: its row-major matrices (m<row><column>)
 * into Matrix4x4 and its vectors into Vector3/Vector4.
 */
using UnityEngine;

public static class Convert
{
    public static Matrix4x4 Matrix(colibri.Matrix4f m)
    {
        return new Matrix4x4(
            new Vector4(m.m00, m.m10, m.m20, m.m30),
            new Vector4(m.m01, m.m11, m.m21, m.m31),
            new Vector4(m.m02, m.m12, m.m22, m.m32),
            new Vector4(m.m03, m.m13, m.m23, m.m33));
    }

    public static Matrix4x4 MatrixTransposed(colibri.Matrix4f m)
    {
        return Matrix(m).transpose;
    }

    public static Vector4 Vector(colibri.Vector4f v)
    {
        return new Vector4(v.x, v.y, v.z, v.w);
    }

    public static Vector3 Vector(colibri.Vector3f v)
    {
        return new Vector3(v.x, v.y, v.z);
    }
}

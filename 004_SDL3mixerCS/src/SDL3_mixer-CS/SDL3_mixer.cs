/*
 * Declares two plain float structs: a three-coordinate point and a left and right gain pair.
 */
using System.Numerics;
using static SDL.SDL3;

namespace SDL
{
    public struct MIX_Point3D
    {
        public float x;
        public float y;
        public float z;
    };

    public struct MIX_StereoGains
    {
        public float left;
        public float right;
    };
}

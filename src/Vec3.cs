/*
 * A plain three-float vector with public X, Y and Z fields.
 */
namespace WaterRocketGroundStation
{
    public struct Vec3 { public float X, Y, Z; public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; } }
}

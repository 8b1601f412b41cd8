/*
 * Turns a deserialized JSON array, given as object[] or ArrayList, into object[]; any other value
 * becomes an empty array.
 */
namespace WaterRocketGroundStation
{
    static class NnJson
    {
        public static object[] Arr(object value)
        {
            if (value is object[]) return (object[])value;
            var al = value as System.Collections.ArrayList;
            return al != null ? al.ToArray() : new object[0];
        }
    }

}

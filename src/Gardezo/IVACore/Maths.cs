using System;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Angle conversion for the sweep logs.
    /// </summary>
    internal static class Maths
    {
        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}

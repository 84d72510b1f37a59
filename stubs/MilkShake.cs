// Stand-in for the MilkShake camera-shake asset: a shake prints what would be seen.
using System;
using UnityEngine;

namespace MilkShake
{
    public class ShakeParameters
    {
    }

    public class Shaker : Component
    {
        public void Shake(ShakeParameters shakeData, int seed)
        {
            Console.WriteLine("(the camera shakes, seed " + seed + ")");
        }
    }
}

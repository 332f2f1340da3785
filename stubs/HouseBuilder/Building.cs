// Stand-in for the House Builder mod (HouseBuilder.Building): its post aim allows every spot, so any refusal is the Bayside plot gate's.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HouseBuilder
{
    public class Building
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Aim(ref Vector3 pos, out string problem)
        {
            problem = null;
            return true;
        }
    }
}

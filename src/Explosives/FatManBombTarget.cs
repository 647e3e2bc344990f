using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>A bomb that goes off: the lagoon's FatManBomb, or a raid's impact point.</summary>
    public class FatManBombTarget : MonoBehaviour
    {
        public int ActivationCount { get; private set; }
        public bool Detonated { get; private set; }
        public bool IsImpactPoint { get; private set; }

        public bool TryDetonate(Player who)
        {
            return false;
        }

        public void EnsureBombForRaid()
        {
        }

        public void DisposeImpactPoint()
        {
        }

        public static FatManBombTarget CreateImpactPoint(Transform parent, Vector3 position, bool onIsland)
        {
            return null;
        }

        private void Update()
        {
        }
    }
}

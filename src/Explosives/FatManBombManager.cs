using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Explosives
{
    /// <summary>Arms the lagoon's FatManBomb and keeps the clouds its blasts use.</summary>
    public class FatManBombManager : LagoonSceneComponent
    {
        protected override void OnLagoonLoaded(Scene scene)
        {
        }

        public static void UseRaidKit(RaidKit kit, GameObject cloud)
        {
        }
    }
}

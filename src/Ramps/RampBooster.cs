using UnityEngine.SceneManagement;

namespace BoomLagoon.Ramps
{
    /// <summary>Launches boats that enter the map's ramp boost pads.</summary>
    public class RampBooster : LagoonSceneComponent
    {
        protected override void OnLagoonLoaded(Scene scene)
        {
        }
    }
}

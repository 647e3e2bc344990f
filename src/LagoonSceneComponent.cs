using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon
{
    /// <summary>
    /// Base for components that should wake up whenever the lagoon scene
    /// (re)loads — Unity destroys anything attached to the previous lagoon,
    /// so each lagoon-local component watches SceneManager and re-acquires
    /// its IslandHolder-children references on every restart.
    /// </summary>
    public abstract class LagoonSceneComponent : MonoBehaviour
    {
        /// <summary>
        /// The comparison below ignores case, so "tournamentlagoon" also matches.
        /// </summary>
        public const string LagoonSceneName = "TournamentLagoon";

        protected abstract void OnLagoonLoaded(Scene scene);

        /// <summary>
        /// The handler is subscribed while the component is enabled and unsubscribed in OnDisable,
        /// so a disabled or destroyed component never receives scene loads.
        /// </summary>
        private void OnEnable() =>
            SceneManager.sceneLoaded += HandleSceneLoaded;

        private void OnDisable() =>
            SceneManager.sceneLoaded -= HandleSceneLoaded;

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // An invalid scene is skipped before its name is read.
            if (!scene.IsValid()) return;
            if (!string.Equals(scene.name, LagoonSceneName,
                System.StringComparison.OrdinalIgnoreCase)) return;
            OnLagoonLoaded(scene);
        }
    }
}

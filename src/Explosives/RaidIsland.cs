using BoomLagoon.MapLoaderFixes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// The island the AirRaid machinery is aimed at: the currently loaded island.
    /// </summary>
    internal static class RaidIsland
    {
        internal const string LagoonMapId = "tournament_lagoon";

        public static Island Current => Island.CurIsland;

        /// <summary>
        /// The lagoon is matched by scene name, while the custom island lookup uses LagoonMapId.
        /// </summary>
        public static bool IsLagoon => Current != null && string.Equals(Current.gameObject.scene.name, LagoonSceneComponent.LagoonSceneName, System.StringComparison.OrdinalIgnoreCase);

        public static Scene Scene => Current != null ? Current.gameObject.scene : default;

        /// <summary>The island's center; falls back to where the island object sits when the ids aren't registered.</summary>
        public static bool TryGetCenter(out Vector3 center)
        {
            center = default;
            Island island = Current;
            if (island == null)
            {
                return false;
            }
            // Looked up by OnlineIslandManager's current island, not by the Island object itself.
            if (CustomIslands.TryGetIslandInfo(OnlineIslandManager.CurIsland, out IslandInfo info))
            {
                // Reading IslandPosition may throw; the catch falls through to the transform
                // position.
                try
                {
                    center = info.IslandPosition;
                    return true;
                }
                catch (System.Exception)
                {
                    // a missing field is not worth losing the fallback for
                }
            }
            // With no registered info the island object's own position counts as the center, so
            // this returns true whenever an island is loaded.
            center = island.transform.position;
            return true;
        }

        /// <summary>Either circle counts: the island's, and the mini island's zone.</summary>
        public static bool Contains(Vector2 target)
        {
            // The 2D target maps x to world x and y to world z, with height ignored.
            Vector3 flat = new Vector3(target.x, 0f, target.y);
            if (TryGetCenter(out Vector3 center) && SceneUtil.WithinZone(center, flat))
            {
                return true;
            }
            Island mini = Island.MiniIsland;
            // The mini island counts only once its position has been applied.
            return mini != null && mini.HasAppliedMiniPosition && SceneUtil.WithinZone(Island.MiniPos, flat);
        }

        /// <summary>An away raid needs its target on the island; a home raid needs the lagoon loaded.</summary>
        public static bool CanFly(AirRaidQueue.Entry raid)
        {
            // A home raid ignores its target entirely and flies only when the lagoon is loaded.
            return !raid.Home ? Contains(raid.Target) : IsLagoon;
        }

        /// <summary>The lagoon's registered anchor, if the lagoon is among the custom islands.</summary>
        public static bool TryGetLagoonOrigin(out Vector3 origin)
        {
            foreach (CustomIslands.Entry entry in CustomIslands.All)
            {
                // Entries with no anchor are passed over even if the id matches.
                if (entry.Anchor != null && string.Equals(entry.Id, LagoonMapId, System.StringComparison.OrdinalIgnoreCase))
                {
                    origin = entry.Anchor.position;
                    return true;
                }
            }
            origin = default;
            return false;
        }
    }
}

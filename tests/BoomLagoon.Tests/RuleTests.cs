/*
 * Covers pure helpers and shared queue state. SceneUtil.WithinZone ignores height and includes the
 * edge. SceneUtil.StripClone removes only one trailing "(Clone)" suffix. AirRaidQueue empties when
 * a new Server becomes Server.Instance and never reuses an id.
 */
using BoomLagoon.Explosives;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class RuleTests
    {
        [Fact]
        public void WithinZone_IsFlatAndInclusive_StripClone_RemovesOnlyATrailingClone()
        {
            // A height of 900 does not exclude the origin, but z = -1 lies outside.
            Assert.True(SceneUtil.WithinZone(Vector3.zero, new Vector3(144f, 900f, 192f)));
            Assert.False(SceneUtil.WithinZone(new Vector3(0f, 0f, -1f), new Vector3(144f, 0f, 192f)));
            Assert.Equal("Boat", SceneUtil.StripClone("Boat (Clone)"));
            Assert.Equal("(Clone) Boat", SceneUtil.StripClone("(Clone) Boat"));
            // Only one trailing suffix goes per call, so "(Clone)(Clone)" keeps one.
            Assert.Equal("FatManBomb(Clone)", SceneUtil.StripClone("FatManBomb(Clone)(Clone)"));
        }

        [Fact]
        public void AirRaidQueue_IdsOnlyRise_ANewServerStartsAnEmptyQueue()
        {
            Host.Ensure();
            // Recall empties the queue first, so the counts below start from zero.
            AirRaidQueue.Recall();
            Server host = Server.Instance;
            var first = AirRaidQueue.Enqueue(false, new Vector2(10f, 20f));
            var second = AirRaidQueue.Enqueue(true, Vector2.zero);
            Assert.Equal(first.Id + 1, second.Id);
            Assert.Equal(2, AirRaidQueue.Count);

            // Adding another Server makes it Server.Instance, and the queue reads empty under it.
            var other = new GameObject("OtherServer").AddComponent<Server>();
            try
            {
                Assert.Same(other, Server.Instance);
                Assert.Equal(0, AirRaidQueue.Count);
            }
            finally
            {
                // Server.Instance is restored through its property setter by reflection.
                typeof(Server).GetProperty(nameof(Server.Instance)).SetValue(null, host);
                Object.DestroyImmediate(other.gameObject);
            }
            Assert.Equal(0, AirRaidQueue.Count);
            // The queue stays empty after the switch back, yet the next id is still above the
            // earlier ones.
            Assert.True(AirRaidQueue.Enqueue(false, Vector2.one).Id > second.Id);
            AirRaidQueue.Recall();
        }
    }
}

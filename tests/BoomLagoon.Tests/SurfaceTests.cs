/*
 * Checks how lagoon meshes are set up for decals and footsteps. The first test expects the decal
 * bit on each renderer and a bundle's same-named copy of the game's lit shader swapped for the
 * game's own shader, while other shaders are left alone. The second expects known mesh names to
 * map to footstep sounds, expects a lagoon with no known surfaces to log a warning, and expects it
 * to get no SurfaceManager.
 */
using BoomLagoon.Example;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class SurfaceTests
    {
        public SurfaceTests() => Host.Ensure();

        [Fact]
        public void DecalReceivers_SetTheDecalBit_AndRepointStrippedLitMaterials()
        {
            Shader gameLit = Shader.Find(GameHost.LitShaderName);
            // A bundle carries its own stripped copy of the lit shader under the same name.
            Shader stripped = Object.Instantiate(gameLit);
            // The copy is renamed so it matches the game's shader by name but not by reference.
            stripped.name = GameHost.LitShaderName;
            Material bundled = null, other = null;
            Transform holder = SceneUtil.FindIslandHolder(LagoonLayout.Travel(h =>
            {
                LagoonLayout.Box(h, "Sand", Vector3.zero, Vector3.one);
                bundled = LagoonLayout.Box(h, "Rock", Vector3.one, Vector3.one).GetComponent<MeshRenderer>().sharedMaterial;
                bundled.shader = stripped;
                other = LagoonLayout.Box(h, "Sign", -Vector3.one, Vector3.one).GetComponent<MeshRenderer>().sharedMaterial;
                other.shader = Shader.Find("Standard");
            })).transform;

            foreach (MeshRenderer r in holder.GetComponentsInChildren<MeshRenderer>(true))
                Assert.Equal(4u, r.renderingLayerMask & 4u);
            // Same requires the material to point at the game's own Shader object after
            // re-pointing.
            Assert.Same(gameLit, bundled.shader);
            Assert.Equal("Standard", other.shader.name);
            Assert.Contains("[Surfaces] Enabled decal receiving on 3 lagoon renderer(s); re-pointed 1 bundle material(s)", Host.LogText());
        }

        [Fact]
        public void FootstepSurfaces_KnownMeshesGetTheirSounds_SuffixesStripped_UnknownKeepDefault()
        {
            Transform holder = SceneUtil.FindIslandHolder(LagoonLayout.Travel(h =>
            {
                LagoonLayout.AddSurfaces(h);
                // "Plank" is not a known name itself, but it must still get wood sound under a
                // parent whose " (2)" and "(Clone)" suffixes are stripped.
                LagoonLayout.Child(LagoonLayout.Child(h, "Pier (2)(Clone)").transform, "Plank");
                LagoonLayout.Child(h, "Palm");
            })).transform;

            Assert.Equal("Footstep_Sand_V", SurfaceManager.GetStepSound(holder.Find("LagoonTerrain")));
            Assert.Equal("Footstep_Wood_V", SurfaceManager.GetStepSound(holder.Find("Pier (1)")));
            Assert.Equal("Footstep_Wood_V", SurfaceManager.GetStepSound(holder.Find("Pier (2)(Clone)/Plank")));
            Assert.Equal("Footstep_Metal_V", SurfaceManager.GetStepSound(holder.Find("MilitaryBox")));
            Assert.Equal(SurfaceManager.DefaultStepSound, SurfaceManager.GetStepSound(holder.Find("Palm")));
            // Five surfaces are registered across three sound types.
            Assert.Contains("[Surfaces] Registered footstep sounds for 5 surface(s) across 3 sound type(s).", Host.LogText());

            // The warnings are counted before and after, so warnings from earlier travels in the
            // shared log don't matter.
            int warnings = Count(Host.LogText(), "No known lagoon surfaces found");
            holder = SceneUtil.FindIslandHolder(LagoonLayout.Travel(h => LagoonLayout.Child(h, "Palm"))).transform;
            Assert.Equal(warnings + 1, Count(Host.LogText(), "No known lagoon surfaces found"));
            Assert.Null(holder.GetComponentInChildren<SurfaceManager>(true));
        }

        /// <summary>
        /// The count of matches is the number of pieces minus one: splitting "a x b x" on "x" gives
        /// 3 pieces, so 2 matches.
        /// </summary>
        private static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}

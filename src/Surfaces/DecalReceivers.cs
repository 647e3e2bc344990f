using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Surfaces;

/// <summary>Makes the bundled island geometry receive projected decals.
/// Every lagoon mesh renderer gets the decal-receiving rendering layer bit,
/// and bundle materials whose shader is a stripped copy of URP/Lit are
/// re-pointed at the game's own URP/Lit shader (see
/// <see cref="ResolveGameLitShader"/>).</summary>
public class DecalReceivers : LagoonSceneComponent
{
    /// <summary>
    /// Bit index 2 of the renderer's rendering layer mask, so the mask is 1 &lt;&lt; 2 = 4; the
    /// decal projectors must target the same bit for decals to show.
    /// </summary>
    private const int ReceiveDecalsLayerIndex = 2;
    private const uint ReceiveDecalsMask = 1u << ReceiveDecalsLayerIndex;
    private const string UrpLitShaderName = "Universal Render Pipeline/Lit";

    protected override void OnLagoonLoaded(Scene scene)
    {
        if (!Config.Surface.ReceiveDecalsEnabled.Value)
            return;

        GameObject lagoon = SceneUtil.FindIslandHolder(scene);
        if (lagoon == null)
            return;

        Shader litShader = ResolveGameLitShader();
        int enabled = 0;
        int repainted = 0;
        // Shared materials can appear on many renderers; this set makes each one checked only once
        // across the whole island.
        var repaired = new HashSet<Material>();
        foreach (MeshRenderer meshRenderer in lagoon.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Only counts renderers whose bit was newly set, so renderers already receiving decals
            // are left alone and not logged.
            if ((meshRenderer.renderingLayerMask & ReceiveDecalsMask) == 0)
            {
                meshRenderer.renderingLayerMask |= ReceiveDecalsMask;
                enabled++;
            }
            repainted += RepointStrippedLitShaders(meshRenderer, litShader, repaired);
        }
        Plugin.Log?.LogInfo(
            $"[Surfaces] Enabled decal receiving on {enabled} lagoon renderer(s); " +
            $"re-pointed {repainted} bundle material(s) to the game's URP/Lit shader.");
    }

    /// <summary>The game's lit ground shader, for re-pointing stripped bundle
    /// materials. Logs a warning and returns null when it isn't loaded.</summary>
    private static Shader ResolveGameLitShader()
    {
        Shader lit = Shader.Find(UrpLitShaderName);
        if (lit == null)
            Plugin.Log?.LogWarning(
                $"[Surfaces] Couldn't find '{UrpLitShaderName}'; decals may not project onto lagoon ground.");
        return lit;
    }

    /// <summary>Re-points each renderer material not seen before whose shader
    /// is named URP/Lit but is not the game's instance at the game's URP/Lit
    /// shader. Returns the number of materials re-pointed.</summary>
    private static int RepointStrippedLitShaders(
        MeshRenderer renderer, Shader gameLitShader, HashSet<Material> repaired)
    {
        // Without the game's shader there is nothing to re-point to, so every material keeps its
        // current shader.
        if (gameLitShader == null)
            return 0;
        int count = 0;
        foreach (Material material in renderer.sharedMaterials)
        {
            // Skips null slots and materials already on the game's instance; the set is only added
            // to after those checks, so a material first seen on one renderer is never counted
            // again on another.
            if (material == null || material.shader == gameLitShader || !repaired.Add(material))
                continue;
            // Matches by name because the bundle's copy and the game's shader are different
            // objects that share the name; other shaders are left untouched.
            if (material.shader != null && material.shader.name == UrpLitShaderName)
            {
                material.shader = gameLitShader;
                count++;
            }
        }
        return count;
    }
}

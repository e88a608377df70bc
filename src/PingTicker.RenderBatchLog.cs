/*
 * Logs, once per run, what the game's gpuiManager holds for the PING building: the item and recipe
 * icons, the LOD0 mesh's vertex count and bounds, and the first LOD batch's sub-mesh and material
 * counts with the prefab's shadow flags. batchLogged is set before any work, so a call that finds
 * no batch yet, or that throws, still ends the logging for the rest of the run. Any exception goes
 * to PingPlugin.SafeError instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PingMod
{
    public static partial class PingTicker
    {
        // one-time signal (output only, no logic depends on it)
        private static bool batchLogged = false;

        // ---------------------------------------------------------------
        // Cross-checks the render batch. Output only, nothing more.
        // ---------------------------------------------------------------
        private static void LogRenderBatch()
        {
            if (batchLogged)
                return;
            batchLogged = true;
            try
            {
                PrefabDesc desc = PingPlugin.PingItem?.prefabDesc;
                // This is null while the item has no prefab description yet or the manager is
                // absent. The prefab's modelIndex picks the renderer.
                ObjectRenderer renderer = (desc == null || GameMain.gpuiManager == null) ? null
                    : GameMain.gpuiManager.GetObjectRenderer(desc.modelIndex);
                if (renderer == null || renderer.lodBatches == null || renderer.lodBatches.Length == 0
                    || renderer.lodBatches[0] == null)
                {
                    PingPlugin.Log.LogInfo("PING render batch: not available yet.");
                    return;
                }

                // Cross-checks the icons of the PING item and the PING recipe.
                {
                    // PingItem cannot be null here, since desc was read from it. The recipe is
                    // optional and is logged only if set.
                    PingPlugin.LogIcon("item", PingPlugin.PingItem, PingPlugin.PingItem.IconPath);
                    if (PingPlugin.PingRecipe != null)
                        PingPlugin.LogIcon("recipe", PingPlugin.PingRecipe, PingPlugin.PingRecipe.IconPath);
                }

                // Logs the features of the LOD0 mesh.
                if (desc.lodMeshes != null && desc.lodMeshes.Length > 0 && desc.lodMeshes[0] != null)
                {
                    Mesh lodMesh = desc.lodMeshes[0];
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING lod mesh: vertices={0}, bounds center={1}, size={2}, cullingHeight={3}.",
                        lodMesh.vertexCount, lodMesh.bounds.center, lodMesh.bounds.size,
                        desc.cullingHeight));
                }

                BatchRenderer batch = renderer.lodBatches[0];
                // -1 stands for a missing mesh or material array, so the line is always written.
                int subMeshes = batch.mesh != null ? batch.mesh.subMeshCount : -1;
                int mats = batch.materials != null ? batch.materials.Length : -1;
                PingPlugin.Log.LogInfo(
                    string.Format("PING render batch: lodBatches={0}, subMeshes={1}, materials={2}, ",
                        renderer.lodBatches.Length, subMeshes, mats) +
                    string.Format("castShadow={0}, recvShadow={1}, lodMeshSubMeshes={2}.",
                        desc.castShadow, desc.recvShadow,
                        (desc.lodMeshes != null && desc.lodMeshes.Length > 0 && desc.lodMeshes[0] != null)
                            ? desc.lodMeshes[0].subMeshCount : -1));
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("LogRenderBatch failed", ex);
            }
        }
    }
}

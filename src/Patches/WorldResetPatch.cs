/*
 * Resets Core when ClientBootstrapSystem is destroyed, before its own OnDestroy runs.
 */
using HarmonyLib;
using ProjectM;

namespace ShopUI.Client.Patches
{
    [HarmonyPatch]
    internal static class WorldResetPatch
    {
        [HarmonyPatch(typeof(ClientBootstrapSystem), nameof(ClientBootstrapSystem.OnDestroy))]
        [HarmonyPrefix]
        static void Prefix()
        {
            Core.Reset();
        }
    }
}

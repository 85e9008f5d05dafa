/*
 * Runs after each GameDataManager update and, once game data is ready, initializes Core with that
 * manager's world. It does this again whenever that world is not the current Core.Client.
 */
using HarmonyLib;
using ProjectM;

namespace ShopUI.Client.Patches;

[HarmonyPatch]
internal static class InitializationPatch
{
    [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.OnUpdate))]
    [HarmonyPostfix]
    private static void Postfix(GameDataManager __instance)
    {
        if (!__instance.GameDataInitialized || !__instance.World.IsCreated) return;
        if (!Core.Initialized || Core.Client != __instance.World)
            Core.Initialize(__instance.World);
    }
}

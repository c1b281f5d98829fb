/*
 * After InventoryGui.Awake, passes its split dialog and its craft and upgrade tabs to the template
 * capture methods of ContributeDialog and ValheimTabs.
 */
using HarmonyLib;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    internal static class InventoryGuiTemplatePatch
    {
        /// <summary>
        /// Runs before other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(InventoryGui __instance)
        {
            ContributeDialog.CaptureTemplate(__instance.m_splitDialog);
            ValheimTabs.CaptureTemplates(__instance.m_tabCraft, __instance.m_tabUpgrade);
        }
    }
}

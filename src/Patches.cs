/*
 * Apply looks up each game member through ReflectionHelper and passes it to TryPatch with the
 * names of handler methods in this class. The handlers only forward to FeatureController or
 * DlcTileParticleFixController, giving them the game object as __instance. Only the result for
 * isActive is kept, in SafeEventAvailabilityPatched. The decoration list initializer gets a
 * prefix, a postfix and a finalizer that share one DecorationPatchState per call through Harmony's
 * __state. Remove must get the same Harmony instance as Apply, because it undoes only the patches
 * owned by that instance's id, and it clears the flag.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ADOFAI.HiddenEditorFeatures
{
    /// <summary>
    /// Joins the mod's handlers to the game. Targets are looked up by name, and each patch stands on its
    /// own: a member that can't be found or patched is warned about and the others stay in place.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// True only while the LevelEventInfo.isActive postfix is in place.
        /// </summary>
        internal static bool SafeEventAvailabilityPatched { get; private set; }

        internal static void Apply(Harmony harmony)
        {
            Type eventInfoType = ReflectionHelper.FindType("ADOFAI.LevelEventInfo");
            // isActive is a property, so its getter is what gets patched. A missing type, a
            // missing property or a missing getter all give a null original and a warning.
            SafeEventAvailabilityPatched = TryPatch(
                harmony,
                "LevelEventInfo.isActive",
                eventInfoType == null ? null : ReflectionHelper.FindProperty(eventInfoType, "isActive")?.GetMethod,
                postfix: nameof(EventAvailabilityPostfix));
            TryPatch(harmony, "scnEditor.BuildEventItemList", FindMethod("scnEditor", "BuildEventItemList", 0), postfix: nameof(EditorItemListBuiltPostfix));
            TryPatch(harmony, "scnEditor.Start", FindMethod("scnEditor", "Start", 0), postfix: nameof(EditorReadyPostfix));
            TryPatch(
                harmony,
                "PropertyControl_DecorationsList.Initialize",
                FindMethod("ADOFAI.LevelEditor.Controls.PropertyControl_DecorationsList", "Initialize", 0),
                nameof(DecorationListPrefix),
                nameof(DecorationListPostfix),
                nameof(DecorationListFinalizer));
            TryPatch(harmony, "ffxHotTile.PlayEffect", FindMethod("ffxHotTile", "PlayEffect", 0), nameof(HotTilePrefix));
            TryPatch(harmony, "ffxColdTile.PlayEffect", FindMethod("ffxColdTile", "PlayEffect", 0), nameof(ColdTilePrefix));
            // The parameter count of 3 selects which Init overload is patched. FindMethod takes
            // the first declared method that matches.
            TryPatch(harmony, "LevelEventButton.Init", FindMethod("ADOFAI.LevelEventButton", "Init", 3), nameof(EventButtonInitPrefix));
        }

        internal static void Remove(Harmony harmony)
        {
            // Passing the id removes only the patches this instance owns, so other patches on the
            // same methods stay in place.
            harmony.UnpatchAll(harmony.Id);
            SafeEventAvailabilityPatched = false;
        }

        private static MethodInfo FindMethod(string typeName, string methodName, int parameterCount)
        {
            Type type = ReflectionHelper.FindType(typeName);
            return type == null ? null : ReflectionHelper.FindMethod(type, methodName, parameterCount);
        }

        private static bool TryPatch(Harmony harmony, string target, MethodBase original, string prefix = null, string postfix = null, string finalizer = null)
        {
            if (original == null)
            {
                Main.Warn("Game member " + target + " was not found; its patch was skipped.");
                return false;
            }

            try
            {
                // The transpiler slot is null. When a prefix, postfix or finalizer name is absent,
                // Hook gives null, and Harmony leaves that slot empty.
                harmony.Patch(original, Hook(prefix), Hook(postfix), null, Hook(finalizer));
                return true;
            }
            catch (Exception exception)
            {
                Main.Warn($"Could not patch {target}; its patch was skipped. {exception}");
                return false;
            }
        }

        private static HarmonyMethod Hook(string methodName)
        {
            // The handlers are private static methods of this class, found by name. The callers
            // pass nameof, so renaming a handler keeps it matched.
            return methodName == null ? null : new HarmonyMethod(typeof(Patches), methodName);
        }

        /// <summary>
        /// __instance is typed object because the game types are reached only by name. This postfix
        /// only ever turns the result to true, and only for confirmed hidden-category events while
        /// hidden items should be enabled. In every other case the game's own value stands.
        /// </summary>
        private static void EventAvailabilityPostfix(object __instance, ref bool __result)
        {
            if (Main.ShouldEnableHiddenItems && FeatureController.IsConfirmedHiddenCategoryEventInfo(__instance))
            {
                __result = true;
                FeatureController.RecordAvailabilityOverride(__instance);
            }
        }

        private static void EditorItemListBuiltPostfix(object __instance)
        {
            FeatureController.OnEditorItemListBuilt(__instance);
        }

        private static void EditorReadyPostfix(object __instance)
        {
            FeatureController.OnEditorReady(__instance);
        }

        private static void DecorationListPrefix(object __instance, out FeatureController.DecorationPatchState __state)
        {
            // Harmony passes the value set here to the postfix and the finalizer of the same call.
            // A null state tells both of them there is nothing to finish or undo.
            __state = FeatureController.PrepareDecorationButtonPatch(__instance);
        }

        private static void DecorationListPostfix(object __instance, FeatureController.DecorationPatchState __state)
        {
            if (__state != null)
            {
                FeatureController.CompleteDecorationButtonPatch(__instance, __state);
            }
        }

        /// <summary>
        /// Where the initializer throws, the postfix does not run, so the game's own array is put back here.
        /// </summary>
        private static void DecorationListFinalizer(object __instance, FeatureController.DecorationPatchState __state, Exception __exception)
        {
            // The finalizer returns nothing, so the exception still reaches the caller after the
            // array has been restored.
            if (__exception != null && __state != null)
            {
                FeatureController.RestoreDecorationTypes(__instance, __state);
            }
        }

        private static bool HotTilePrefix(ffxHotTile __instance)
        {
            // When this prefix returns false, Harmony skips the game's PlayEffect.
            return DlcTileParticleFixController.HandleHotTile(__instance);
        }

        private static bool ColdTilePrefix(ffxColdTile __instance)
        {
            return DlcTileParticleFixController.HandleColdTile(__instance);
        }

        /// <summary>
        /// The game re-initializing a button the mod manages would overwrite the type, page, key and place
        /// that FeatureController keeps for it, so the game's Init is skipped for those buttons.
        /// </summary>
        private static bool EventButtonInitPrefix(object __instance)
        {
            return !FeatureController.IsManagedEventButton(__instance);
        }
    }
}

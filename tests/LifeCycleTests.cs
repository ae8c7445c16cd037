/*
 * Checks that loading patches seven game methods, and that unloading after an enable, disable and
 * enable cycle removes every patch, every object named with the mod's prefix and the active state
 * of the hidden events.
 */
using System.Linq;
using ADOFAI;
using ADOFAI.LevelEditor.Controls;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HiddenEditorFeatures.Tests
{
    public class LifeCycleTests : GameTest
    {
        /// <summary>
        /// Only patches whose owner id is the mod's own are counted, so patches from other owners
        /// do not change the result.
        /// </summary>
        private static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("HiddenEditorFeatures"));

        [Fact]
        public void LoadPatchesTheGameAndUnloadTakesEverythingBack()
        {
            Assert.Equal(7, PatchedMethods());
            Toggle(true);
            OpenEditor();
            new GameObject("DecorationsList").AddComponent<PropertyControl_DecorationsList>().Initialize();
            Toggle(false);
            Toggle(true);
            // TileDimensions is reported as skipped just once, although the mod was turned on
            // twice.
            Assert.Single(Mod.Logger.Lines, line => line.EndsWith("hidden item skipped: TileDimensions"));
            Assert.Contains("[HiddenEditorFeatures] Enabled hidden item: AddParticle.", Mod.Logger.Lines);

            Mod.OnUnload(Mod);

            Assert.Equal(0, PatchedMethods());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), gameObject => gameObject.name.StartsWith("HiddenEditorFeatures"));
            Assert.False(GCS.levelEventsInfo["Multitap"].isActive);
        }
    }
}

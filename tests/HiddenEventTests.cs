/*
 * Checks that turning the mod on activates the Multitap, KillPlayer, SetFloorIcon and AddComponent
 * events and moves their editor buttons into a separate hidden category, and that turning it off
 * undoes this. Each test drives the mod through Toggle and OpenEditor and then inspects the shared
 * GCS.levelEventsInfo table and the editor's eventButtons map. Buttons in that category are laid
 * out and keyed by position, which AssertNumbered checks after every change to the list.
 */
using System.Collections.Generic;
using System.Linq;
using ADOFAI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HiddenEditorFeatures.Tests
{
    public class HiddenEventTests : GameTest
    {
        /// <summary>
        /// The order here is the exact order the hidden category must hold, because it is compared
        /// as a sequence.
        /// </summary>
        private static readonly LevelEventType[] HiddenEvents =
        {
            LevelEventType.Multitap, LevelEventType.KillPlayer, LevelEventType.SetFloorIcon, LevelEventType.AddComponent
        };

        private static bool IsActive(string eventName) => GCS.levelEventsInfo[eventName].isActive;

        /// <summary>
        /// Buttons are expected eleven to a page, with key codes 1 to 11 and slots 60 units apart.
        /// </summary>
        private static void AssertNumbered(List<LevelEventButton> buttons)
        {
            for (int index = 0; index < buttons.Count; index++)
            {
                // For example, index 12 gives page 1 and key code 2, and the next line expects an
                // x position of 60.
                Assert.Equal((index / 11, index % 11 + 1), (buttons[index].page, buttons[index].keyCode));
                Assert.Equal(60f * (index % 11), ((RectTransform)buttons[index].transform).anchoredPosition.x);
            }
        }

        [Fact]
        public void HiddenProEventsAreActiveWhileTheModIsOn()
        {
            Toggle(true);
            // Turning the mod on makes all four hidden events active without the DLC, but
            // TileDimensions stays inactive until OwnDlc is called.
            Assert.True(IsActive("Multitap") && IsActive("KillPlayer") && IsActive("SetFloorIcon") && IsActive("AddComponent"));
            Assert.False(IsActive("TileDimensions"));
            OwnDlc();
            Assert.True(IsActive("TileDimensions"));
            Assert.True(IsActive("Multitap"));
            // The availability of Multitap is logged only once, even though it is checked again
            // after the DLC becomes owned.
            Assert.Single(Mod.Logger.Lines, line => line.EndsWith("availability: Multitap"));

            Toggle(false);
            Assert.False(IsActive("Multitap"));
        }

        [Fact]
        public void TileDimensionsNeedsTheDlcOwnedAndInstalled()
        {
            Toggle(true);
            // Owning the DLC alone leaves TileDimensions inactive. It also has to be installed,
            // and opening the editor is then enough to give it a hidden-category button.
            NeoCosmosManager.instance.own = true;
            Assert.False(IsActive("TileDimensions"));
            NeoCosmosManager.instance.installed = true;
            scnEditor editor = OpenEditor();
            Assert.Contains(editor.eventButtons[HiddenCategory], button => button.type == LevelEventType.TileDimensions);
        }

        [Fact]
        public void AWrongMetadataFlagHidesTheEvent()
        {
            // GCS.levelEventsInfo is static and shared between tests, so the finally block
            // restores the flag even when an assertion fails.
            GCS.levelEventsInfo["KillPlayer"].isDecoration = true;
            try
            {
                Toggle(true);
                scnEditor editor = OpenEditor();
                Assert.False(IsActive("KillPlayer"));
                // With the flag wrong, the event gets no button in any category, not only in the
                // hidden one.
                Assert.DoesNotContain(editor.eventButtons.Values.SelectMany(buttons => buttons), button => button.type == LevelEventType.KillPlayer);
            }
            finally
            {
                GCS.levelEventsInfo["KillPlayer"].isDecoration = false;
            }
        }

        [Fact]
        public void OpeningTheEditorMovesEachHiddenEventToTheSelectableHiddenCategory()
        {
            Toggle(true);
            scnEditor editor = OpenEditor();

            List<LevelEventButton> hidden = editor.eventButtons[HiddenCategory];
            Assert.Equal(HiddenEvents, hidden.Select(button => button.type));
            AssertNumbered(hidden);
            Assert.DoesNotContain(editor.eventButtons[LevelEventCategory.Gameplay], button => HiddenEvents.Contains(button.type));

            // The last category tab is the hidden one. Clicking it selects that category and shows
            // every hidden button.
            Children(editor.categoryTabs).Last().GetComponent<Button>().onClick.Invoke();
            Assert.Equal(HiddenCategory, editor.currentCategory);
            Assert.All(hidden, button => Assert.True(button.gameObject.activeSelf));
        }

        [Fact]
        public void TurningTheModOnAfterTheEditorOpenedMakesButtonsFromThePrefab()
        {
            scnEditor editor = OpenEditor();
            // Before the mod is on, the map has no hidden-category key at all.
            Assert.False(editor.eventButtons.ContainsKey(HiddenCategory));

            Toggle(true);

            List<LevelEventButton> hidden = editor.eventButtons[HiddenCategory];
            Assert.Equal(HiddenEvents, hidden.Select(button => button.type));
            // Buttons made after the editor opened are cloned from the prefab and named with the
            // mod's prefix plus the event type.
            Assert.Equal("HiddenEditorFeatures_Multitap", hidden[0].gameObject.name);
            AssertNumbered(hidden);
        }

        [Fact]
        public void ADuplicateIsDestroyedAndTheRestRenumbered()
        {
            Toggle(true);
            scnEditor editor = OpenEditor();
            LevelEventButton original = editor.eventButtons[HiddenCategory][0];
            // This builds a second Multitap button at the front of Gameplay, so that toggling
            // again finds two buttons for the same event.
            LevelEventButton duplicate = Object.Instantiate(editor.prefab_levelEventButton, editor.levelEventsBarButtons).GetComponent<LevelEventButton>();
            duplicate.Init(LevelEventType.Multitap, 0, 1);
            editor.eventButtons[LevelEventCategory.Gameplay].Insert(0, duplicate);

            Toggle(true);

            // Unity's == reports a destroyed object as null, so this shows that the mod's own
            // earlier button was destroyed and the Gameplay one kept.
            Assert.True(original == null);
            List<LevelEventButton> hidden = editor.eventButtons[HiddenCategory];
            Assert.Single(hidden, button => button.type == LevelEventType.Multitap);
            Assert.Equal(HiddenEvents.Length, hidden.Count);
            AssertNumbered(hidden);
            // Gameplay has to be renumbered as well, because taking its first button out shifts
            // every later index.
            AssertNumbered(editor.eventButtons[LevelEventCategory.Gameplay]);
        }

        [Fact]
        public void TurningTheModOffDetachesTheButtonsAndOnPutsThemBack()
        {
            Toggle(true);
            scnEditor editor = OpenEditor();
            Children(editor.categoryTabs).Last().GetComponent<Button>().onClick.Invoke();
            // A Multitap panel is opened so that turning the mod off has a selection to clear.
            editor.levelEventsPanel.ShowPanel(LevelEventType.Multitap, 0);
            LevelEventButton[] buttons = editor.eventButtons[HiddenCategory].ToArray();

            Toggle(false);

            Assert.Empty(editor.eventButtons[HiddenCategory]);
            // The buttons are only deactivated, not destroyed, so turning the mod on again can
            // reuse the same instances in the same order.
            Assert.All(buttons, button => Assert.False(button.gameObject.activeSelf));
            Assert.False(Children(editor.categoryTabs).Last().gameObject.activeSelf);
            Assert.Equal(LevelEventCategory.Gameplay, editor.currentCategory);
            Assert.Equal(LevelEventType.None, editor.levelEventsPanel.selectedEventType);

            Toggle(true);

            Assert.Equal(buttons, editor.eventButtons[HiddenCategory]);
            Assert.True(Children(editor.categoryTabs).Last().gameObject.activeSelf);
        }

        [Fact]
        public void TheGameCannotReinitializeAManagedButton()
        {
            Toggle(true);
            LevelEventButton button = OpenEditor().eventButtons[HiddenCategory][1];

            // Init on a button the mod manages is ignored. The button keeps KillPlayer at index 1,
            // which is page 0, key 2.
            button.Init(LevelEventType.SetSpeed, 3, 7);

            Assert.Equal((LevelEventType.KillPlayer, 0, 2), (button.type, button.page, button.keyCode));
        }
    }
}

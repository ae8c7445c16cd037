/*
 * Each test gets a fresh editor from OpenEditor and a decoration list whose Initialize it calls by
 * hand, while Toggle turns the mod on and off around that call. Together the tests check that the
 * list ends with exactly one AddParticle button however initialization and toggling interleave.
 * They also check that decorationButtonTypes is the game's own array afterwards, including when
 * Initialize throws, and that clicking the mod's button adds a selected particle through the
 * editor.
 */
using System;
using System.Linq;
using ADOFAI;
using ADOFAI.LevelEditor.Controls;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HiddenEditorFeatures.Tests
{
    public class DecorationListTests : GameTest
    {
        private readonly scnEditor editor;
        private readonly PropertyControl_DecorationsList list;

        public DecorationListTests()
        {
            editor = OpenEditor();
            list = new GameObject("DecorationsList").AddComponent<PropertyControl_DecorationsList>();
        }

        private Transform[] ParticleButtons()
        {
            // Buttons are matched by icon, so the game's AddParticle button and the mod's are
            // counted alike.
            return Children(list.buttonsContainer)
                .Where(button => button.GetComponent<Image>().sprite == GCS.levelEventIcons[LevelEventType.AddParticle])
                .ToArray();
        }

        [Fact]
        public void TheListsOwnInitializerMakesOneAddParticleButton()
        {
            LevelEventType[] gameTypes = list.decorationButtonTypes;
            Toggle(true);

            list.Initialize();
            Toggle(false);
            Toggle(true);

            Assert.Equal("HiddenEditorFeatures_AddParticle", Assert.Single(ParticleButtons()).gameObject.name);
            Assert.Equal(3, list.buttonsContainer.childCount);
            // Assert.Same checks reference identity: the game's own array must be back, not an
            // equal copy.
            Assert.Same(gameTypes, list.decorationButtonTypes);
        }

        [Fact]
        public void TurningTheModOnLaterClonesTheTemplateAndItsClickAddsAParticle()
        {
            list.Initialize();
            Toggle(true);
            // The second Toggle(true) must not add a second button.
            Toggle(true);

            Transform button = Assert.Single(ParticleButtons());
            Assert.True(button.gameObject.activeSelf);
            button.GetComponent<Button>().onClick.Invoke();

            LevelEvent decoration = Assert.Single(editor.decorations);
            Assert.Equal(LevelEventType.AddParticle, decoration.eventType);
            Assert.Equal(new[] { decoration }, editor.selectedDecorations);
            // Exactly one undo state must be recorded, and that state must be empty.
            Assert.Empty(Assert.Single(editor.undoStates));
        }

        [Fact]
        public void WhenTheInitializerThrowsTheGamesTypesAreBack()
        {
            LevelEventType[] gameTypes = list.decorationButtonTypes;
            list.buttonTemplate = null;
            Toggle(true);

            Assert.Throws<ArgumentException>(list.Initialize);

            Assert.Same(gameTypes, list.decorationButtonTypes);
        }

        [Fact]
        public void NoSecondButtonWhereTheGameListsAddParticle()
        {
            // The game already lists AddParticle here, so the test expects just the game's two
            // buttons and no button from the mod.
            list.decorationButtonTypes = new[] { LevelEventType.AddDecoration, LevelEventType.AddParticle };
            Toggle(true);

            list.Initialize();
            Toggle(false);
            Toggle(true);

            Assert.Single(ParticleButtons());
            Assert.Equal(2, list.buttonsContainer.childCount);
        }
    }
}

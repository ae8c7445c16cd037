/*
 * Checks the particles the mod draws for hot and cold tiles when the game's own sprite pool cannot
 * be used. The constructor turns the mod on for every test. Tests then call PlayEffect, advance
 * DOTween by hand and find the drawn particles by name through Particles. They check the number of
 * particles, their directions from the tile and how long they live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HiddenEditorFeatures.Tests
{
    public class TileParticleTests : GameTest
    {
        private const string Ember = "HiddenEditorFeatures.HotTileEmber";
        private static readonly Vector3 TilePosition = new Vector3(1f, 2f, 0f);

        public TileParticleTests()
        {
            Toggle(true);
        }

        private static ffxHotTile HotTile(int emberCount)
        {
            ffxHotTile tile = new GameObject("HotTile").AddComponent<ffxHotTile>();
            tile.emberCount = emberCount;
            tile.transform.position = TilePosition;
            return tile;
        }

        /// <summary>The directions, in whole degrees, in which the particles have moved from the tile.</summary>
        private static int[] Directions(SpriteRenderer[] particles)
        {
            // A short step moves each particle off the tile first. Without it every offset is zero
            // and Atan2 returns 0 for all of them.
            DG.Tweening.DOTween.ManualUpdate(0.01f, 0.01f);
            return particles
                .Select(particle => particle.transform.position - TilePosition)
                .Select(offset => (int)Math.Round(Math.Atan2(offset.y, offset.x) * 180.0 / Math.PI + 360.0) % 360)
                .OrderBy(angle => angle)
                .ToArray();
        }

        private static Mawaru_Sprite PoolSprite(Transform background)
        {
            // The render field is set to the sprite's own SpriteRenderer so that the pool entry
            // counts as usable. Parenting with false keeps the local position.
            Mawaru_Sprite sprite = new GameObject("PoolSprite", typeof(SpriteRenderer)).AddComponent<Mawaru_Sprite>();
            sprite.render = sprite.GetComponent<SpriteRenderer>();
            sprite.transform.SetParent(background, false);
            return sprite;
        }

        [Fact]
        public void AHotTileWithoutPoolsDrawsEvenlySpacedEmbersThatEnd()
        {
            OwnDlc();
            HotTile(4).PlayEffect();

            // Four embers are spaced 360 / 4 = 90 degrees apart and have all ended within three
            // seconds.
            Assert.Equal(new[] { 0, 90, 180, 270 }, Directions(Particles(Ember)));
            DG.Tweening.DOTween.ManualUpdate(3f, 3f);
            Assert.Empty(Particles(Ember));

            HotTile(4).PlayEffect();
            // Turning the mod off also removes embers that are still in flight.
            Toggle(false);
            Assert.Empty(Particles(Ember));
        }

        [Fact]
        public void AColdTileTurnsItsStarsAndGlowsTogether()
        {
            OwnDlc();
            ffxColdTile tile = new GameObject("ColdTile").AddComponent<ffxColdTile>();
            tile.transform.position = TilePosition;
            tile.starCount = 3;
            tile.puffCount = 3;

            tile.PlayEffect();

            int[] stars = Directions(Particles("HiddenEditorFeatures.ColdTileStar"));
            Assert.Equal(3, stars.Length);
            // Each glow travels in the same direction as a star, and three stars lie 120 degrees
            // apart.
            Assert.Equal(stars, Directions(Particles("HiddenEditorFeatures.ColdTileGlow")));
            Assert.Equal(120, stars[1] - stars[0]);
        }

        [Fact]
        public void WithoutTheDlcTheEffectIsOnlySkipped()
        {
            // Without the DLC nothing is drawn, and each tile type logs that its fallback was
            // suppressed.
            HotTile(4).PlayEffect();
            new GameObject("ColdTile").AddComponent<ffxColdTile>().PlayEffect();

            Assert.Empty(Particles(Ember));
            Assert.Contains(Mod.Logger.Lines, line => line.Contains("Hot-tile fallback was suppressed"));
            Assert.Contains(Mod.Logger.Lines, line => line.Contains("Cold-tile fallback was suppressed"));
        }

        [Fact]
        public void AUsablePoolRunsTheGamesEffectAndOneBadEntrySkipsIt()
        {
            OwnDlc();
            TaroBGScript background = new GameObject("Background").AddComponent<TaroBGScript>();
            background.tile_Ember = new List<Mawaru_Sprite> { PoolSprite(background.transform), PoolSprite(background.transform) };
            HotTile(2).PlayEffect();
            // With two usable pool entries for two embers, the game's effect runs instead: the
            // pool sprite is moved to the tile and the mod draws nothing.
            Assert.Equal(TilePosition, background.tile_Ember[1].transform.position);
            Assert.Empty(Particles(Ember));

            // One entry with no renderer is enough to skip the pool, and the mod then draws both
            // embers itself.
            background.tile_Ember[1].render = null;
            HotTile(2).PlayEffect();
            Assert.Equal(2, Particles(Ember).Length);
        }

        [Fact]
        public void ParticleCountsAreClamped()
        {
            OwnDlc();
            HotTile(100).PlayEffect();
            ffxColdTile cold = new GameObject("ColdTile").AddComponent<ffxColdTile>();
            cold.starCount = -5;
            cold.PlayEffect();

            // An ember count of 100 is capped at 64, and a negative star count draws no stars,
            // while six glows are still drawn.
            Assert.Equal(64, Particles(Ember).Length);
            Assert.Empty(Particles("HiddenEditorFeatures.ColdTileStar"));
            Assert.Equal(6, Particles("HiddenEditorFeatures.ColdTileGlow").Length);
        }

        [Fact]
        public void DurationsScaleWithTheInverseOfTheSongsPitch()
        {
            OwnDlc();
            AudioSource song = new GameObject("Conductor").AddComponent<scrConductor>().song;

            // With pitch -2 all embers are gone within 0.61 seconds, while with pitch 0.5 all
            // eight are still there after 0.99 seconds.
            song.pitch = -2f;
            HotTile(8).PlayEffect();
            DG.Tweening.DOTween.ManualUpdate(0.61f, 0.61f);
            Assert.Empty(Particles(Ember));

            song.pitch = 0.5f;
            HotTile(8).PlayEffect();
            DG.Tweening.DOTween.ManualUpdate(0.99f, 0.99f);
            Assert.Equal(8, Particles(Ember).Length);
        }

        [Fact]
        public void SpritesLoadAgainAfterTheModIsUnloaded()
        {
            OwnDlc();
            HotTile(1).PlayEffect();
            Mod.OnUnload(Mod);
            ADOFAI.HiddenEditorFeatures.Main.Load(Mod);
            Toggle(true);

            HotTile(1).PlayEffect();

            // Assert.Single returns the only ember, whose sprite must have been loaded again after
            // the unload and reload.
            Assert.True(Assert.Single(Particles(Ember)).sprite != null);
        }
    }
}

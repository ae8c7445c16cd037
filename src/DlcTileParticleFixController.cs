/*
 * Stands in for the hot-tile and cold-tile hit effects when the background's particle pools fail a
 * validity check, drawing a short burst of sprites decoded from images embedded in the assembly.
 * HandleHotTile and HandleColdTile return true when hidden items are disabled or the pools pass
 * the check, and false on every other path: no confirmed DLC access, missing sprites, a thrown
 * exception, or after spawning the fallback burst. Sprites and their textures load lazily on first
 * use and are shared by every later hit. Each spawned particle is parented to one hidden root,
 * tracked in a set, moved outward and faded by a tween, then destroyed. CleanupParticles removes
 * particles that are still live, and Shutdown also frees the loaded images and allows them to load
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DG.Tweening;
using UnityEngine;

namespace ADOFAI.HiddenEditorFeatures
{
    internal static class DlcTileParticleFixController
    {
        /// <summary>
        /// Upper bound that ClampParticleCount applies to each requested count, so one hot hit
        /// spawns at most 64 objects and one cold hit at most 128 (64 stars plus 64 glows).
        /// </summary>
        private const int MaxParticlesPerHit = 64;

        /// <summary>
        /// Manifest resource names must match the embedded resource names exactly; otherwise
        /// GetManifestResourceStream returns null and the matching sprite stays null.
        /// </summary>
        private const string HotSpriteResourceName = "ADOFAI.HiddenEditorFeatures.Assets.hot.png";
        private const string ColdGlowSpriteResourceName = "ADOFAI.HiddenEditorFeatures.Assets.cold.png";
        private const string ColdStarSpriteResourceName = "ADOFAI.HiddenEditorFeatures.Assets.cold_star.png";

        /// <summary>
        /// Holds each particle from spawn until its tween completes or CleanupParticles runs, so
        /// particles still in flight can be found and destroyed.
        /// </summary>
        private static readonly HashSet<GameObject> ActiveParticles = new HashSet<GameObject>();

        /// <summary>
        /// Created on the first spawn; CleanupParticles destroys it and sets it to null, so the
        /// next spawn builds a new one.
        /// </summary>
        private static GameObject particleRoot;
        private static Sprite hotSprite;
        private static Sprite coldStarSprite;
        private static Sprite coldGlowSprite;
        /// <summary>
        /// Textures are kept apart from their sprites so that Shutdown can destroy both.
        /// </summary>
        private static Texture2D hotTexture;
        private static Texture2D coldStarTexture;
        private static Texture2D coldGlowTexture;
        /// <summary>
        /// Set before loading begins, so a sprite that fails to load is not retried on every hit;
        /// only Shutdown clears it.
        /// </summary>
        private static bool spritesLoadAttempted;

        /// <summary>
        /// The order of checks decides the outcome: the hidden-items flag first, then the
        /// background pool, then DLC access, and only then the fallback burst.
        /// </summary>
        internal static bool HandleHotTile(ffxHotTile effect)
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return true;
            }

            if (HasUsableHotPool())
            {
                return true;
            }

            if (!HasNeoCosmosAccess())
            {
                Main.WarnOnce("tile-particles:hot-dlc-unavailable", "Hot-tile fallback was suppressed because Neo Cosmos ownership and installation were not both confirmed.");
                return false;
            }

            try
            {
                EnsureSprites();
                // The effect null check comes after EnsureSprites, so the sprites are still loaded
                // even when this hit is dropped.
                if (hotSprite == null || effect == null)
                {
                    Main.WarnOnce("tile-particles:hot-sprite-unavailable", "Hot-tile particle sprite could not be prepared; the unsafe original effect was skipped.");
                    return false;
                }

                int emberCount = ClampParticleCount(effect.emberCount, "hot");
                // Angles are spread evenly around a full circle: 8 embers give a 45-degree step,
                // which yields angles 0, 45, …, 315. With a count of 0 the step is 0 and the loop
                // never runs.
                float emberStep = emberCount > 0 ? 360f / emberCount : 0f;
                // Only the sorting layer and order are taken from this renderer, so the embers
                // draw one order above the hit sprite.
                SpriteRenderer hitRenderer = effect.GetComponentInChildren<SpriteRenderer>();
                for (int i = 0; i < emberCount; i++)
                {
                    // Each ember gets a random travel distance of 0.5–2 units, a lifetime of
                    // 0.5–1.2 seconds scaled by the song pitch (read again for every ember), and a
                    // largest side of 0.65–1 world units.
                    SpawnParticle(
                        "HiddenEditorFeatures.HotTileEmber",
                        hotSprite,
                        effect.transform.position,
                        emberStep * i,
                        UnityEngine.Random.Range(0.5f, 2f),
                        UnityEngine.Random.Range(0.5f, 1.2f) * GetPitchMultiplier(),
                        UnityEngine.Random.Range(0.65f, 1f),
                        new Color(1f, 1f, 1f, 0.72f),
                        hitRenderer);
                }

                Main.WarnOnce("tile-particles:hot-fallback-active", "Neo Cosmos hot-tile scene pool was unavailable; using the safe local particle fallback.");
            }
            catch (Exception ex)
            {
                Main.WarnOnce("tile-particles:hot-fallback-error", $"Hot-tile fallback failed safely; the hit flow will continue. {ex}");
            }

            return false;
        }

        /// <summary>
        /// Follows the same gating order as HandleHotTile, but the scene path is taken only when
        /// both the star pool and the glow pool pass IsUsablePool.
        /// </summary>
        internal static bool HandleColdTile(ffxColdTile effect)
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return true;
            }

            if (HasUsableColdPools())
            {
                return true;
            }

            if (!HasNeoCosmosAccess())
            {
                Main.WarnOnce("tile-particles:cold-dlc-unavailable", "Cold-tile fallback was suppressed because Neo Cosmos ownership and installation were not both confirmed.");
                return false;
            }

            try
            {
                EnsureSprites();
                if (coldStarSprite == null || coldGlowSprite == null || effect == null)
                {
                    Main.WarnOnce("tile-particles:cold-sprite-unavailable", "Cold-tile particle sprites could not be prepared; the unsafe original effect was skipped.");
                    return false;
                }

                // One random offset turns the whole burst, and stars and glows share it. For
                // example, 4 stars with an offset of 30 sit at 30, 120, 210 and 300 degrees.
                float baseAngle = UnityEngine.Random.Range(0f, 90f);
                // The pitch is read once per cold hit, so all its particles use the same lifetime
                // scale.
                float pitchMultiplier = GetPitchMultiplier();
                SpriteRenderer hitRenderer = effect.GetComponentInChildren<SpriteRenderer>();
                int starCount = ClampParticleCount(effect.starCount, "cold-star");
                // The glow count comes from the effect's puffCount field.
                int glowCount = ClampParticleCount(effect.puffCount, "cold-glow");
                float starStep = starCount > 0 ? 360f / starCount : 0f;
                float glowStep = glowCount > 0 ? 360f / glowCount : 0f;

                for (int i = 0; i < starCount; i++)
                {
                    SpawnParticle(
                        "HiddenEditorFeatures.ColdTileStar",
                        coldStarSprite,
                        effect.transform.position,
                        baseAngle + starStep * i,
                        UnityEngine.Random.Range(1f, 2f),
                        UnityEngine.Random.Range(0.5f, 0.9f) * pitchMultiplier,
                        UnityEngine.Random.Range(0.55f, 0.8f),
                        new Color(1f, 1f, 1f, 0.78f),
                        hitRenderer);
                }

                for (int i = 0; i < glowCount; i++)
                {
                    SpawnParticle(
                        "HiddenEditorFeatures.ColdTileGlow",
                        coldGlowSprite,
                        effect.transform.position,
                        baseAngle + glowStep * i,
                        UnityEngine.Random.Range(0.4f, 1.2f),
                        UnityEngine.Random.Range(0.9f, 1.5f) * pitchMultiplier,
                        UnityEngine.Random.Range(1.2f, 1.7f),
                        new Color(1f, 1f, 1f, 0.62f),
                        hitRenderer);
                }

                Main.WarnOnce("tile-particles:cold-fallback-active", "Neo Cosmos cold-tile scene pools were unavailable; using the safe local particle fallback.");
            }
            catch (Exception ex)
            {
                Main.WarnOnce("tile-particles:cold-fallback-error", $"Cold-tile fallback failed safely; the hit flow will continue. {ex}");
            }

            return false;
        }

        /// <summary>
        /// Removes live particles and the root only when hidden items become disabled; the loaded
        /// sprites are kept for later use.
        /// </summary>
        internal static void OnAvailabilityChanged()
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                CleanupParticles();
            }
        }

        /// <summary>
        /// Particles are removed before their sprites and textures are destroyed. Clearing
        /// spritesLoadAttempted lets the next EnsureSprites call load the images again.
        /// </summary>
        internal static void Shutdown()
        {
            CleanupParticles();
            DestroyOwnedResource(hotSprite);
            DestroyOwnedResource(coldStarSprite);
            DestroyOwnedResource(coldGlowSprite);
            DestroyOwnedResource(hotTexture);
            DestroyOwnedResource(coldStarTexture);
            DestroyOwnedResource(coldGlowTexture);
            hotSprite = null;
            coldStarSprite = null;
            coldGlowSprite = null;
            hotTexture = null;
            coldStarTexture = null;
            coldGlowTexture = null;
            spritesLoadAttempted = false;
        }

        /// <summary>
        /// Access requires a manager instance that reports both own and installed. A read that
        /// throws counts as no access.
        /// </summary>
        private static bool HasNeoCosmosAccess()
        {
            try
            {
                NeoCosmosManager manager = NeoCosmosManager.instance;
                return manager != null && manager.own && manager.installed;
            }
            catch (Exception ex)
            {
                Main.WarnOnce("tile-particles:dlc-check-error", $"Neo Cosmos ownership state could not be read; fallback remains disabled. {ex}");
                return false;
            }
        }

        /// <summary>
        /// Any exception while reading the background counts as an unusable pool, which sends the
        /// hit to the DLC check and the fallback.
        /// </summary>
        private static bool HasUsableHotPool()
        {
            try
            {
                TaroBGScript background = TaroBGScript.instance;
                return background != null && IsUsablePool(background.tile_Ember);
            }
            catch
            {
                return false;
            }
        }

        private static bool HasUsableColdPools()
        {
            try
            {
                TaroBGScript background = TaroBGScript.instance;
                return background != null && IsUsablePool(background.tile_Star) && IsUsablePool(background.tile_Glow);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null or empty pool fails the check. So does a pool with any entry that is null, lacks
        /// a renderer, or has no parent, so one bad entry rejects the whole pool.
        /// </summary>
        private static bool IsUsablePool(IList<Mawaru_Sprite> pool)
        {
            if (pool == null || pool.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < pool.Count; i++)
            {
                Mawaru_Sprite item = pool[i];
                if (item == null || item.render == null || item.transform.parent == null)
                {
                    return false;
                }
            }

            return true;
        }

        private static void EnsureSprites()
        {
            if (spritesLoadAttempted)
            {
                return;
            }

            spritesLoadAttempted = true;
            // Each call assigns its texture through the out parameter; that value is null whenever
            // the sprite is null.
            hotSprite = LoadEmbeddedSprite(HotSpriteResourceName, "PrivezaHotTileParticleTexture", "PrivezaHotTileParticleSprite", out hotTexture);
            coldGlowSprite = LoadEmbeddedSprite(ColdGlowSpriteResourceName, "PrivezaColdTileParticleTexture", "PrivezaColdTileParticleSprite", out coldGlowTexture);
            coldStarSprite = LoadEmbeddedSprite(ColdStarSpriteResourceName, "PrivezaColdTileStarParticleTexture", "PrivezaColdTileStarParticleSprite", out coldStarTexture);
        }

        /// <summary>
        /// Reads the whole resource into memory, decodes it into a new texture, and wraps the full
        /// image in a sprite. The out texture is assigned only on success, which is how the catch
        /// block tells whether the texture still needs destroying.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resourceName, string textureName, string spriteName, out Texture2D texture)
        {
            texture = null;
            Texture2D ownedTexture = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Main.WarnOnce("tile-particles:resource-missing:" + resourceName, "Embedded tile particle was not found: " + resourceName);
                        return null;
                    }

                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        byte[] bytes = memory.ToArray();
                        if (bytes.Length == 0)
                        {
                            Main.WarnOnce("tile-particles:resource-empty:" + resourceName, "Embedded tile particle was empty: " + resourceName);
                            return null;
                        }

                        // The 2×2 size is only a starting size, because LoadImage replaces the
                        // dimensions with those of the decoded image. HideAndDontSave keeps the
                        // texture out of the hierarchy and out of scene unloads, so it has to be
                        // destroyed explicitly.
                        ownedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = textureName,
                            filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp,
                            hideFlags = HideFlags.HideAndDontSave
                        };

                        if (!ownedTexture.LoadImage(bytes))
                        {
                            UnityEngine.Object.Destroy(ownedTexture);
                            Main.WarnOnce("tile-particles:resource-decode:" + resourceName, "Embedded tile particle could not be decoded: " + resourceName);
                            return null;
                        }

                        // The pivot is at the centre, with 100 pixels per unit; a 128-pixel-wide
                        // image therefore measures 1.28 units before SpawnParticle scales it.
                        Sprite sprite = Sprite.Create(
                            ownedTexture,
                            new Rect(0f, 0f, ownedTexture.width, ownedTexture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        sprite.name = spriteName;
                        sprite.hideFlags = HideFlags.HideAndDontSave;

                        texture = ownedTexture;
                        return sprite;
                    }
                }
            }
            catch (Exception ex)
            {
                // Because texture is assigned only after a sprite has been created, this condition
                // is true only when the failure came after the texture was made.
                if (ownedTexture != null && texture == null)
                {
                    UnityEngine.Object.Destroy(ownedTexture);
                }

                Main.WarnOnce("tile-particles:resource-error:" + resourceName, "Embedded tile particle could not be loaded: " + resourceName + ". " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds one hidden sprite object under the shared root and sizes it so its largest side
        /// equals worldSize. It then tweens the object outward along angle for distance units while
        /// fading its alpha to zero over the same duration, and destroys it when the sequence
        /// completes.
        /// </summary>
        private static void SpawnParticle(string objectName, Sprite sprite, Vector3 origin, float angle, float distance, float duration, float worldSize, Color color, SpriteRenderer sourceRenderer)
        {
            GameObject particle = new GameObject(objectName)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // The parent is set first and the world position afterwards, so the object lands
            // exactly at origin whatever transform the root has.
            particle.transform.SetParent(GetParticleRoot().transform, false);
            particle.transform.position = origin;

            SpriteRenderer renderer = particle.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            if (sourceRenderer != null)
            {
                renderer.sortingLayerID = sourceRenderer.sortingLayerID;
                renderer.sortingOrder = sourceRenderer.sortingOrder + 1;
            }

            // Example: with sprite bounds of 1.28 × 0.64 and a worldSize of 0.8, the scale is 0.8
            // / 1.28 = 0.625. Bounds at or below 0.0001 fall back to using worldSize as the scale
            // directly.
            float largestSourceSide = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
            float scale = largestSourceSide > 0.0001f ? worldSize / largestSourceSide : worldSize;
            particle.transform.localScale = Vector3.one * scale;

            // Angles are measured counter-clockwise from +X: an angle of 90 with a distance of 1.5
            // puts the target at origin + (0, 1.5, 0).
            Vector3 direction = Quaternion.Euler(0f, 0f, angle) * Vector3.right;
            Vector3 target = origin + direction * distance;
            // Lifetimes are floored at 0.05 seconds, so a very small pitch multiplier cannot
            // produce a zero-length tween.
            duration = Mathf.Max(0.05f, duration);
            ActiveParticles.Add(particle);

            Sequence tween = DOTween.Sequence();
            // Targeting the particle lets DOTween.Kill(particle) in DestroyParticle and
            // CleanupParticles find this sequence.
            tween.SetTarget(particle);
            tween.Join(particle.transform.DOMove(target, duration).SetEase(Ease.OutExpo));
            // The alpha tween reads and writes the renderer colour on each step, so the RGB values
            // stay as set and only alpha moves from its starting value to 0.
            tween.Join(DOTween.To(
                () => renderer.color.a,
                (alpha) =>
                {
                    Color current = renderer.color;
                    current.a = alpha;
                    renderer.color = current;
                },
                0f,
                duration).SetEase(Ease.Linear));
            tween.OnComplete(() => DestroyParticle(particle));
        }

        private static GameObject GetParticleRoot()
        {
            // Unity's overloaded equality treats a destroyed object as null, so a root destroyed
            // anywhere is rebuilt here.
            if (particleRoot == null)
            {
                particleRoot = new GameObject("HiddenEditorFeatures.TileParticleFallback")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            return particleRoot;
        }

        /// <summary>
        /// Finds scrConductor.instance.song by reflection and returns the inverse of the absolute
        /// pitch. A pitch of 2 gives 0.5, halving lifetimes, and a pitch of 0.5 gives 2. A missing
        /// type, instance or AudioSource, a near-zero pitch, or an exception all give 1.
        /// </summary>
        private static float GetPitchMultiplier()
        {
            try
            {
                Type type = ReflectionHelper.FindType("scrConductor");
                object instance = type == null ? null : ReflectionHelper.GetStaticProperty(type, "instance");
                if (instance == null || !ReflectionHelper.TryGetField(instance, "song", out object song) || !(song is AudioSource audioSource))
                {
                    return 1f;
                }

                float pitch = audioSource.pitch;
                return Mathf.Abs(pitch) > 0.0001f ? 1f / Mathf.Abs(pitch) : 1f;
            }
            catch
            {
                return 1f;
            }
        }

        private static int ClampParticleCount(int requested, string kind)
        {
            // Negative requests become 0 and requests above 64 become 64. For example, 100 becomes
            // 64, and a warning is logged under a key specific to the kind.
            int count = Mathf.Clamp(requested, 0, MaxParticlesPerHit);
            if (count != requested)
            {
                Main.WarnOnce("tile-particles:" + kind + "-count-clamped", string.Format("{0} particle count {1} was clamped to {2} for runtime safety.", kind, requested, count));
            }
            return count;
        }

        private static void DestroyParticle(GameObject particle)
        {
            // Also returns early for a particle Unity has already destroyed, since such an object
            // compares equal to null.
            if (particle == null)
            {
                return;
            }

            ActiveParticles.Remove(particle);
            DOTween.Kill(particle);
            UnityEngine.Object.Destroy(particle);
        }

        private static void CleanupParticles()
        {
            // Copying into an array lets the set be cleared before any object is destroyed.
            GameObject[] particles = new GameObject[ActiveParticles.Count];
            ActiveParticles.CopyTo(particles);
            ActiveParticles.Clear();
            foreach (GameObject particle in particles)
            {
                if (particle != null)
                {
                    DOTween.Kill(particle);
                    UnityEngine.Object.Destroy(particle);
                }
            }

            // Destroying the root also takes any remaining children with it, and clearing the
            // field makes GetParticleRoot create a new root on the next spawn.
            if (particleRoot != null)
            {
                UnityEngine.Object.Destroy(particleRoot);
                particleRoot = null;
            }
        }

        private static void DestroyOwnedResource(UnityEngine.Object resource)
        {
            if (resource != null)
            {
                UnityEngine.Object.Destroy(resource);
            }
        }
    }
}

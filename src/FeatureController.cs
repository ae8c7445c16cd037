/*
 * Exposes hidden level-editor items by reaching into the game's objects through reflection: a set
 * of event buttons gathered into a hidden category, and an AddParticle decoration button. The
 * editor hooks and OnAvailabilityChanged call EnsureSafeProEventButtons, which records
 * availability overrides, moves or creates the matching buttons in the hidden category and then
 * re-lays out the picker. Turning the feature off detaches those buttons and hides the particle
 * button. The particle button comes from one of two paths: a two-step patch around the decoration
 * list's initializer (PrepareDecorationButtonPatch, then CompleteDecorationButtonPatch, which
 * restores the original type array), or a manual copy of the list's button template. All paths
 * share static state: weak references to the current editor and decoration list, the tracked
 * buttons keyed by Unity instance id, and the names of events whose availability was overridden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ADOFAI.HiddenEditorFeatures
{
    internal static class FeatureController
    {
        /// <summary>
        /// Held weakly so a torn-down editor is not kept alive by this class; editorInstanceId
        /// beside it uses 0 for "none remembered", and RememberEditor compares it to spot a
        /// different editor instance.
        /// </summary>
        private static WeakReference editorReference;
        private static int editorInstanceId;
        /// <summary>
        /// Weak reference to the decoration list, refreshed by both particle paths and by
        /// GetDecorationsList so later availability changes can find it without a scene search.
        /// </summary>
        private static WeakReference decorationsListReference;
        private static GameObject particleButton;
        /// <summary>
        /// Only a button marked as owned is destroyed by ReplaceTrackedParticleButton and
        /// DestroyParticleButton.
        /// </summary>
        private static bool particleButtonOwned;
        /// <summary>
        /// Kept in step with ManagedEventButtonIds: the list stores component, GameObject and
        /// bucket for reattaching, and the id set answers membership checks quickly.
        /// </summary>
        private static readonly List<ManagedEventButton> ManagedEventButtons = new List<ManagedEventButton>();
        private static readonly HashSet<int> ManagedEventButtonIds = new HashSet<int>();
        /// <summary>
        /// Names of hidden-category events whose availability was overridden, compared ordinally;
        /// RecordAvailabilityOverride is the only place that adds to it, and most button filtering
        /// below depends on it.
        /// </summary>
        private static readonly HashSet<string> AvailabilityOverrides = new HashSet<string>(StringComparer.Ordinal);
        private static MethodInfo findSingleObjectMethod;
        /// <summary>
        /// Set once the lookup has been attempted, so a failed lookup is not retried on every call.
        /// </summary>
        private static bool findSingleObjectMethodResolved;

        /// <summary>
        /// Editor hook for when the item list is built: does nothing while the feature is off;
        /// otherwise remembers the editor (which may drop buttons tracked for an earlier editor)
        /// and places the hidden event buttons.
        /// </summary>
        internal static void OnEditorItemListBuilt(object editor)
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return;
            }

            RememberEditor(editor);
            EnsureSafeProEventButtons(editor);
        }

        /// <summary>
        /// Same as the item-list hook, and also re-shows a particle button that is already tracked;
        /// if none is tracked, SetParticleButtonAvailability does nothing.
        /// </summary>
        internal static void OnEditorReady(object editor)
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return;
            }

            RememberEditor(editor);
            EnsureSafeProEventButtons(editor);
            SetParticleButtonAvailability(true);
        }

        /// <summary>
        /// Runs when the feature is switched on or off. The off branch uses only the remembered or
        /// static-property editor, with no scene search. The on branch may search the scene and
        /// logs instead of failing when the editor or list is not open yet.
        /// </summary>
        internal static void OnAvailabilityChanged()
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                object disabledEditor = GetCurrentEditor(false);
                if (disabledEditor != null)
                {
                    DetachSafeEventButtons(disabledEditor);
                }

                // Clearing the overrides means the next enable must rebuild them through
                // EnsureAvailabilityOverrideRecorded before any button is placed again.
                AvailabilityOverrides.Clear();
                SetParticleButtonAvailability(false);
                return;
            }

            object editor = GetCurrentEditor(true);
            if (editor != null)
            {
                EnsureSafeProEventButtons(editor);
            }
            else
            {
                Main.Log("No active editor was found; hidden event entries will be applied next time the editor opens.");
            }

            object decorationsList = GetDecorationsList(true);
            if (decorationsList != null)
            {
                EnsureParticleButton(decorationsList);
            }
            else
            {
                Main.Log("Particle entry will be applied next time the decoration list initializes.");
            }
        }

        /// <summary>
        /// Order matters: DetachSafeEventButtons filters on AvailabilityOverrides (through the
        /// inspector check and CollectManagedEventButtons), so it must run before the set is
        /// cleared. Only then are tracked objects destroyed and the editor and list references
        /// dropped.
        /// </summary>
        internal static void Shutdown()
        {
            object editor = GetCurrentEditor(false);
            if (editor != null)
            {
                DetachSafeEventButtons(editor);
            }

            AvailabilityOverrides.Clear();
            // The editor passed here may be null when no editor was found.
            HiddenCategoryController.Shutdown(editor);
            DestroyManagedEventButtons();
            DestroyParticleButton();
            editorReference = null;
            editorInstanceId = 0;
            decorationsListReference = null;
        }

        /// <summary>
        /// True only when every check holds: the name field is a string listed by
        /// FeatureCatalog.IsSafeProEvent, pro is true, taroDLC is false and isDecoration is false.
        /// Any missing field or non-bool value gives false, so unknown metadata shapes are
        /// rejected.
        /// </summary>
        internal static bool IsConfirmedSafeProEventInfo(object eventInfo)
        {
            if (!(ReflectionHelper.TryGetField(eventInfo, "name", out object eventName)
                && eventName is string eventText && FeatureCatalog.IsSafeProEvent(eventText)))
            {
                return false;
            }

            if (!(ReflectionHelper.TryGetField(eventInfo, "pro", out object pro) && pro is bool isPro && isPro))
            {
                return false;
            }

            if (!(ReflectionHelper.TryGetField(eventInfo, "taroDLC", out object taroDlc)
                && taroDlc is bool isTaroDlc
                && !isTaroDlc))
            {
                return false;
            }

            return ReflectionHelper.TryGetField(eventInfo, "isDecoration", out object decoration)
                && decoration is bool isDecoration
                && !isDecoration;
        }

        /// <summary>
        /// Same shape as IsConfirmedSafeProEventInfo, except that taroDLC must be true and the name
        /// must be DLC-gated. The result is then the taroDLCCheck property value; if the property
        /// is missing, not a bool, or throws, the answer is false.
        /// </summary>
        internal static bool IsConfirmedDlcGatedProEventInfo(object eventInfo)
        {
            if (!(ReflectionHelper.TryGetField(eventInfo, "name", out object eventName)
                && eventName is string eventText
                && FeatureCatalog.IsDlcGatedProEvent(eventText)
                && ReflectionHelper.TryGetField(eventInfo, "pro", out object pro)
                && pro is bool isPro
                && isPro
                && ReflectionHelper.TryGetField(eventInfo, "taroDLC", out object taroDlc)
                && taroDlc is bool isTaroDlc
                && isTaroDlc
                && ReflectionHelper.TryGetField(eventInfo, "isDecoration", out object decoration)
                && decoration is bool isDecoration
                && !isDecoration))
            {
                return false;
            }

            try
            {
                if (ReflectionHelper.FindProperty(eventInfo.GetType(), "taroDLCCheck")?.GetValue(eventInfo, null) is bool dlcAvailable)
                {
                    return dlcAvailable;
                }
            }
            catch (Exception exception)
            {
                // A failing DLC read is logged once under a fixed key and then treated as
                // unavailable by the return below.
                Main.WarnOnce("events:dlc-check:TileDimensions", "Game DLC availability could not be read for TileDimensions. " + exception.Message);
            }

            return false;
        }

        internal static bool IsConfirmedHiddenCategoryEventInfo(object eventInfo)
        {
            return IsConfirmedSafeProEventInfo(eventInfo) || IsConfirmedDlcGatedProEventInfo(eventInfo);
        }

        /// <summary>
        /// Adds the event's name only when the catalog lists it as a hidden-category event;
        /// HashSet.Add returns false for a name already present, so the log line appears once per
        /// name until the set is cleared.
        /// </summary>
        internal static void RecordAvailabilityOverride(object eventInfo)
        {
            if (ReflectionHelper.TryGetField(eventInfo, "name", out object eventName)
                && eventName is string eventText
                && FeatureCatalog.IsHiddenCategoryEvent(eventText)
                && AvailabilityOverrides.Add(eventText))
            {
                Main.Log("Enabled hidden item availability: " + eventText);
            }
        }

        /// <summary>
        /// Answers from the instance-id set alone, so a detached but still tracked button counts as
        /// managed; non-Unity objects always give false.
        /// </summary>
        internal static bool IsManagedEventButton(object eventButton)
        {
            return eventButton is UnityEngine.Object unityObject
                && ManagedEventButtonIds.Contains(unityObject.GetInstanceID());
        }

        /// <summary>
        /// First half of the initializer patch, to be run before the decoration list builds its
        /// buttons. It returns null when nothing should change; otherwise it swaps
        /// decorationButtonTypes for a copy with AddParticle appended and snapshots the existing
        /// child ids. The returned state must reach CompleteDecorationButtonPatch or
        /// RestoreDecorationTypes so the original array is put back.
        /// </summary>
        internal static DecorationPatchState PrepareDecorationButtonPatch(object decorationsList)
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return null;
            }

            if (!(ReflectionHelper.TryGetField(decorationsList, "decorationButtonTypes", out object typesValue)
                && typesValue is Array originalTypes
                && originalTypes.Length > 0))
            {
                Main.WarnOnce("particle:button-types", "Decoration button types were unavailable; AddParticle entry skipped.");
                return null;
            }

            // The array's element type is taken as the enum type, so the parsed AddParticle value
            // below matches the array's own element type.
            Type enumType = originalTypes.GetType().GetElementType();
            if (enumType == null || !enumType.IsEnum)
            {
                Main.WarnOnce("particle:event-type", "Decoration button type enum was unavailable; AddParticle entry skipped.");
                return null;
            }

            object particleType;
            try
            {
                // Parsing is case-sensitive and throws when the enum has no such name, which is
                // caught and turns the feature off for this list.
                particleType = Enum.Parse(enumType, "AddParticle", false);
            }
            catch (Exception exception)
            {
                Main.WarnOnce("particle:enum-value", "AddParticle enum value was unavailable; feature skipped. " + exception.Message);
                return null;
            }

            // When the game already lists AddParticle, only the list reference is kept and no
            // patch state is returned, so nothing is swapped.
            foreach (object type in originalTypes)
            {
                if (!Equals(type, particleType))
                {
                    continue;
                }

                Main.Log("AddParticle is already present in the game's decoration button list; no duplicate was added.");
                decorationsListReference = new WeakReference(decorationsList);
                return null;
            }

            // Also checks the metadata flags, the icon and the particle prefab; each failure has
            // already logged its own warning.
            if (!CanExposeParticle(particleType, out _))
            {
                return null;
            }

            if (!(ReflectionHelper.TryGetField(decorationsList, "buttonsContainer", out object containerValue)
                && containerValue is Transform buttonsContainer))
            {
                return null;
            }

            // Example: five original types give a six-slot array holding the five originals at 0
            // to 4 and AddParticle at 5.
            Array extendedTypes = Array.CreateInstance(enumType, originalTypes.Length + 1);
            Array.Copy(originalTypes, extendedTypes, originalTypes.Length);
            extendedTypes.SetValue(particleType, originalTypes.Length);

            // Children present before the initializer runs; CompleteDecorationButtonPatch treats
            // any child whose id is not in this set as newly created.
            HashSet<int> existingChildIds = new HashSet<int>();
            for (int index = 0; index < buttonsContainer.childCount; index++)
            {
                existingChildIds.Add(buttonsContainer.GetChild(index).gameObject.GetInstanceID());
            }

            // The field is swapped only after every check above has passed, so each earlier null
            // return leaves the list untouched.
            if (!ReflectionHelper.TrySetField(decorationsList, "decorationButtonTypes", extendedTypes))
            {
                return null;
            }

            Main.Log("Prepared the existing decoration-list initializer for AddParticle.");
            return new DecorationPatchState(originalTypes, buttonsContainer, existingChildIds, particleType);
        }

        /// <summary>
        /// Second half of the initializer patch: it collects the children created since the
        /// snapshot and picks the particle button among them. The finally block restores the
        /// original type array even on exception or early return.
        /// </summary>
        internal static void CompleteDecorationButtonPatch(object decorationsList, DecorationPatchState state)
        {
            try
            {
                decorationsListReference = new WeakReference(decorationsList);
                List<GameObject> addedButtons = new List<GameObject>();
                for (int index = 0; index < state.ButtonsContainer.childCount; index++)
                {
                    GameObject child = state.ButtonsContainer.GetChild(index).gameObject;
                    if (!state.ExistingChildIds.Contains(child.GetInstanceID()))
                    {
                        addedButtons.Add(child);
                    }
                }

                Sprite particleIcon = GetEventIcon(state.ParticleType);
                // Prefers the new child whose Image shows the particle icon, taking the one with
                // the highest sibling index if several do.
                GameObject createdButton = addedButtons
                    .Where(candidate =>
                    {
                        Image image = candidate.GetComponent<Image>();
                        // A missing icon makes this filter match nothing, which sends the choice
                        // to the fallback below.
                        return particleIcon != null && image != null && image.sprite == particleIcon;
                    })
                    .OrderBy(candidate => candidate.transform.GetSiblingIndex())
                    .LastOrDefault();

                // Fallback: the last new child by sibling order. For example, new children at
                // sibling indices 7 and 8, with none showing the icon, give the one at 8.
                if (createdButton == null)
                {
                    createdButton = addedButtons
                        .OrderBy(candidate => candidate.transform.GetSiblingIndex())
                        .LastOrDefault();
                }

                if (createdButton == null)
                {
                    Main.WarnOnce("particle:button-not-created", "The decoration initializer did not create an AddParticle button; feature skipped.");
                    return;
                }

                // Tracking it as owned means a previously tracked, different particle button is
                // destroyed, and this one is destroyed on shutdown.
                ReplaceTrackedParticleButton(createdButton, true, decorationsList);
                createdButton.name = "HiddenEditorFeatures_AddParticle";
                Button button = createdButton.GetComponent<Button>();
                if (button != null)
                {
                    // Interactable state and visibility both follow the current feature setting
                    // rather than being forced on.
                    button.interactable = Main.ShouldEnableHiddenItems;
                }

                createdButton.SetActive(Main.ShouldEnableHiddenItems);
                Main.Log("Enabled hidden item: AddParticle.");
            }
            catch (Exception exception)
            {
                Main.Warn($"Could not record the AddParticle button. {exception}");
            }
            finally
            {
                RestoreDecorationTypes(decorationsList, state);
            }
        }

        /// <summary>
        /// The Restored flag makes this idempotent, so it is harmless to call it both from
        /// CompleteDecorationButtonPatch's finally and from a caller's own cleanup.
        /// </summary>
        internal static void RestoreDecorationTypes(object decorationsList, DecorationPatchState state)
        {
            if (state.Restored)
            {
                return;
            }

            state.Restored = true;
            ReflectionHelper.TrySetField(decorationsList, "decorationButtonTypes", state.OriginalTypes);
        }

        /// <summary>
        /// Does nothing unless Patches reports the availability patch as applied. Overrides are
        /// recorded first because every later step filters buttons by them. Buttons detached
        /// earlier are reattached before duplicates are resolved, and tracking runs again at the
        /// end so every overridden button carries its final bucket. Finally the category is shown
        /// and the picker re-laid out.
        /// </summary>
        private static void EnsureSafeProEventButtons(object editor)
        {
            if (!Patches.SafeEventAvailabilityPatched)
            {
                Main.WarnOnce("events:activation-patch", "Safe Pro event availability patch is unavailable; Pro event entries were skipped.");
                return;
            }

            foreach (string eventName in FeatureCatalog.HiddenCategoryEventNames)
            {
                EnsureAvailabilityOverrideRecorded(eventName);
            }

            if (!TryGetEventButtons(editor, out IDictionary eventButtons))
            {
                return;
            }

            if (!HiddenCategoryController.EnsureCategory(editor, eventButtons, out object hiddenCategory, out IList hiddenButtons))
            {
                Main.WarnOnce("hidden-category:unavailable", "Hidden event category was unavailable; hidden event entries were skipped.");
                return;
            }

            // Puts back buttons that DetachSafeEventButtons removed, so the per-event pass below
            // sees them and does not create a second copy.
            ReattachManagedEventButtons(eventButtons);
            CollectManagedEventButtons(eventButtons);

            // One pass per catalog event; each either moves an existing button into the hidden
            // list, creates one, or logs and skips.
            foreach (string eventName in FeatureCatalog.HiddenCategoryEventNames)
            {
                EnsureEventButtonInHiddenCategory(editor, eventButtons, hiddenButtons, hiddenCategory, eventName);
            }

            CollectManagedEventButtons(eventButtons);
            HiddenCategoryController.SetAvailability(editor, eventButtons, true);
            RefreshEventPicker(editor, eventButtons);
        }

        /// <summary>
        /// Skips the event unless its metadata is confirmed, its override is recorded and it has an
        /// icon. It then pulls every button of that type out of every bucket and keeps the first
        /// one found. Any other copies are destroyed, and the kept button is put in the hidden
        /// list; a new button is created only when none existed.
        /// </summary>
        private static void EnsureEventButtonInHiddenCategory(
            object editor,
            IDictionary eventButtons,
            IList hiddenButtons,
            object hiddenCategory,
            string eventName)
        {
            if (!TryGetEventInfo(eventName, out object eventInfo, out object eventType)
                || eventInfo == null
                || eventType == null
                || !IsConfirmedHiddenCategoryEventInfo(eventInfo))
            {
                Main.WarnOnce("events:metadata:" + eventName, "Confirmed metadata was not found; hidden item skipped: " + eventName);
                return;
            }

            if (!AvailabilityOverrides.Contains(eventName))
            {
                return;
            }

            if (GetEventIcon(eventType) == null)
            {
                Main.WarnOnce("events:icon:" + eventName, "Icon was not found; hidden item skipped: " + eventName);
                return;
            }

            object preferredButton = null;
            List<object> duplicateButtons = new List<object>();
            foreach (DictionaryEntry bucketEntry in eventButtons)
            {
                if (!(bucketEntry.Value is IList buttons))
                {
                    continue;
                }

                // Walking backwards keeps RemoveAt from shifting entries that have not been
                // visited yet.
                for (int index = buttons.Count - 1; index >= 0; index--)
                {
                    object button = buttons[index];
                    if (button == null || !IsEventType(button, eventName))
                    {
                        continue;
                    }

                    // The kept button is removed too and re-added to hiddenButtons below; the
                    // Contains check there stops it being listed twice.
                    buttons.RemoveAt(index);
                    if (preferredButton == null)
                    {
                        preferredButton = button;
                    }
                    else if (!ReferenceEquals(preferredButton, button))
                    {
                        duplicateButtons.Add(button);
                    }
                }
            }

            foreach (object duplicateButton in duplicateButtons)
            {
                DestroyDuplicateEventButton(duplicateButton);
            }

            if (preferredButton != null)
            {
                if (!hiddenButtons.Contains(preferredButton))
                {
                    hiddenButtons.Add(preferredButton);
                }

                // Only Unity components can be renamed and tracked; a non-component button is
                // still placed in the list.
                if (preferredButton is Component preferredComponent)
                {
                    preferredComponent.gameObject.name = "HiddenEditorFeatures_" + eventName;
                    TrackManagedEventButton(preferredButton, preferredComponent.gameObject, hiddenCategory);
                }

                return;
            }

            CreateEventButton(editor, hiddenButtons, hiddenCategory, eventType, eventName);
        }

        /// <summary>
        /// Instantiates the editor's event-button prefab under the events bar and calls the
        /// button's three-argument Init with the event type, page and key slot taken from the list
        /// length. Example: 23 buttons already listed gives page 23 / 11 = 2 and key (23 % 11) + 1
        /// = 2. A half-built object is destroyed on any failure.
        /// </summary>
        private static void CreateEventButton(object editor, IList buttonList, object category, object eventType, string eventName)
        {
            if (!(ReflectionHelper.TryGetField(editor, "prefab_levelEventButton", out object prefabValue)
                && prefabValue is GameObject buttonPrefab
                && ReflectionHelper.TryGetField(editor, "levelEventsBarButtons", out object containerValue)
                && containerValue is Transform container))
            {
                return;
            }

            Type buttonType = ReflectionHelper.FindType("ADOFAI.LevelEventButton");
            MethodInfo initializeMethod = buttonType == null ? null : ReflectionHelper.FindMethod(buttonType, "Init", 3);
            if (buttonType == null || initializeMethod == null)
            {
                Main.WarnOnce("events:button-type", "LevelEventButton initialization was unavailable; hidden event entries skipped.");
                return;
            }

            GameObject buttonObject = null;
            try
            {
                buttonObject = UnityEngine.Object.Instantiate(buttonPrefab, container);
                Component buttonComponent = buttonObject.GetComponent(buttonType);
                // A prefab without the LevelEventButton component is discarded at once rather than
                // left in the bar.
                if (buttonComponent == null)
                {
                    UnityEngine.Object.Destroy(buttonObject);
                    return;
                }

                int index = buttonList.Count;
                initializeMethod.Invoke(buttonComponent, new object[] { eventType, index / 11, (index % 11) + 1 });
                // The button is appended only after Init succeeded, so a throwing Init leaves the
                // list length unchanged.
                buttonList.Add(buttonComponent);
                TrackManagedEventButton(buttonComponent, buttonObject, category);
                buttonObject.name = "HiddenEditorFeatures_" + eventName;
                Main.Log("Enabled hidden item: " + eventName);
            }
            catch (Exception exception)
            {
                if (buttonObject != null)
                {
                    UnityEngine.Object.Destroy(buttonObject);
                }

                Main.WarnOnce("events:create:" + eventName, $"Could not create hidden event button {eventName}. {exception}");
            }
        }

        /// <summary>
        /// Tracks every component button whose type name has a recorded override, using the
        /// dictionary key of the bucket it sits in as its category; buttons already tracked just
        /// get their category updated.
        /// </summary>
        private static void CollectManagedEventButtons(IDictionary eventButtons)
        {
            foreach (DictionaryEntry bucketEntry in eventButtons)
            {
                if (!(bucketEntry.Value is IList buttons))
                {
                    continue;
                }

                foreach (object button in buttons)
                {
                    if (button is Component component
                        && IsAvailabilityOverriddenButton(button))
                    {
                        TrackManagedEventButton(button, component.gameObject, bucketEntry.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Records a button once per instance id. A known id only gets its category refreshed, so a
        /// moved button reattaches to its newest bucket; non-Unity objects are ignored.
        /// </summary>
        private static void TrackManagedEventButton(object component, GameObject gameObject, object category)
        {
            if (!(component is UnityEngine.Object unityObject))
            {
                return;
            }

            int instanceId = unityObject.GetInstanceID();
            ManagedEventButton existing = ManagedEventButtons.FirstOrDefault(button => button.InstanceId == instanceId);
            if (existing != null)
            {
                existing.Category = category;
                return;
            }

            // Guards the list and the id set against drifting apart: an id already in the set is
            // never added to the list a second time.
            if (!ManagedEventButtonIds.Add(instanceId))
            {
                return;
            }

            ManagedEventButtons.Add(new ManagedEventButton(component, gameObject, category, instanceId));
        }

        /// <summary>
        /// Compares the button's type field by its string form with the event name, ordinally; a
        /// missing field or null type gives false.
        /// </summary>
        private static bool IsEventType(object button, string eventName)
        {
            return ReflectionHelper.TryGetField(button, "type", out object type)
                && string.Equals(type?.ToString(), eventName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Untracks the button before destroying it so ReattachManagedEventButtons never puts a
        /// destroyed button back; Unity carries out Destroy later in the frame.
        /// </summary>
        private static void DestroyDuplicateEventButton(object eventButton)
        {
            if (eventButton is UnityEngine.Object unityObject)
            {
                int instanceId = unityObject.GetInstanceID();
                ManagedEventButton managedButton = ManagedEventButtons.FirstOrDefault(button => button.InstanceId == instanceId);
                if (managedButton != null)
                {
                    ManagedEventButtons.Remove(managedButton);
                }

                ManagedEventButtonIds.Remove(instanceId);
            }

            if (eventButton is Component component)
            {
                UnityEngine.Object.Destroy(component.gameObject);
            }
        }

        /// <summary>
        /// Closes the inspector if it shows a managed event, tracks every overridden button in its
        /// current bucket, then deactivates each tracked button and removes it from every bucket.
        /// The buttons stay tracked so ReattachManagedEventButtons can restore them; the category
        /// is then hidden and the picker re-laid out.
        /// </summary>
        private static void DetachSafeEventButtons(object editor)
        {
            if (!TryGetEventButtons(editor, out IDictionary eventButtons))
            {
                return;
            }

            CloseManagedEventInspector(editor);
            CollectManagedEventButtons(eventButtons);
            foreach (DictionaryEntry bucketEntry in eventButtons)
            {
                if (!(bucketEntry.Value is IList buttons))
                {
                    continue;
                }

                // Backwards for the same reason as the removal loop above: RemoveAt must not skip
                // the next entry.
                for (int index = buttons.Count - 1; index >= 0; index--)
                {
                    object button = buttons[index];
                    if (!(button is UnityEngine.Object unityObject) || !ManagedEventButtonIds.Contains(unityObject.GetInstanceID()))
                    {
                        continue;
                    }

                    if (button is Component component)
                    {
                        // Re-tracking records the bucket the button is leaving, which is where
                        // reattaching will later put it.
                        TrackManagedEventButton(button, component.gameObject, bucketEntry.Key);
                        component.gameObject.SetActive(false);
                    }

                    buttons.RemoveAt(index);
                }
            }

            HiddenCategoryController.SetAvailability(editor, eventButtons, false);
            RefreshEventPicker(editor, eventButtons);
            Main.Log("Hidden Pro event entries detached from the active editor.");
        }

        /// <summary>
        /// Iterates over a copy because entries whose GameObject was destroyed (Unity's == null is
        /// true for those) are removed during the loop. Buttons whose bucket key no longer exists
        /// in this dictionary stay tracked but are not reattached.
        /// </summary>
        private static void ReattachManagedEventButtons(IDictionary eventButtons)
        {
            foreach (ManagedEventButton managedButton in ManagedEventButtons.ToArray())
            {
                if (managedButton.GameObject == null)
                {
                    ManagedEventButtonIds.Remove(managedButton.InstanceId);
                    ManagedEventButtons.Remove(managedButton);
                    continue;
                }

                if (!eventButtons.Contains(managedButton.Category))
                {
                    continue;
                }

                IList buttons = eventButtons[managedButton.Category] as IList;
                if (buttons == null)
                {
                    continue;
                }

                // The Contains check lets this run repeatedly without listing a button twice.
                if (!buttons.Contains(managedButton.Component))
                {
                    buttons.Add(managedButton.Component);
                }

                managedButton.GameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Renumbers every bucket at eleven buttons per page and moves each button horizontally by
        /// its slot. Example: index 12 gets page 1, keyCode 2 and x = width × 1; only x is changed.
        /// It then calls SetCategory on the current category so the editor redraws with the new
        /// order, and logs failures once.
        /// </summary>
        private static void RefreshEventPicker(object editor, IDictionary eventButtons)
        {
            try
            {
                foreach (DictionaryEntry bucketEntry in eventButtons)
                {
                    if (!(bucketEntry.Value is IList buttons))
                    {
                        continue;
                    }

                    for (int index = 0; index < buttons.Count; index++)
                    {
                        object button = buttons[index];
                        if (!(button is Component buttonComponent))
                        {
                            continue;
                        }

                        ReflectionHelper.TrySetField(button, "page", index / 11);
                        ReflectionHelper.TrySetField(button, "keyCode", (index % 11) + 1);
                        if (buttonComponent.GetComponent<RectTransform>() is RectTransform rectTransform)
                        {
                            Vector2 position = rectTransform.anchoredPosition;
                            position.x = rectTransform.sizeDelta.x * (index % 11);
                            rectTransform.anchoredPosition = position;
                        }
                    }
                }

                // Without a current category the layout fields are still updated, but no redraw is
                // requested.
                if (!ReflectionHelper.TryGetField(editor, "currentCategory", out object category)
                    || category == null)
                {
                    return;
                }

                MethodInfo setCategoryMethod = ReflectionHelper.FindMethod(editor.GetType(), "SetCategory", 2);
                setCategoryMethod?.Invoke(editor, new object[] { category, true });
            }
            catch (Exception exception)
            {
                Main.WarnOnce("events:refresh", $"Editor event picker refresh failed. {exception}");
            }
        }

        /// <summary>
        /// Reads the editor's eventButtons field as a non-generic dictionary of buckets; every
        /// caller stops when this returns false.
        /// </summary>
        private static bool TryGetEventButtons(object editor, out IDictionary eventButtons)
        {
            eventButtons = null;
            if (!(ReflectionHelper.TryGetField(editor, "eventButtons", out object value)
                && value is IDictionary dictionary))
            {
                Main.WarnOnce("events:dictionary", "Editor event button dictionary was unavailable; hidden events skipped.");
                return false;
            }

            eventButtons = dictionary;
            return true;
        }

        /// <summary>
        /// Returns at once when the name is already recorded. Otherwise it reads the event's
        /// isActive property only for what happens during that read, then checks the set again.
        /// Because only RecordAvailabilityOverride adds names, the result is true only if that
        /// method was reached during the read.
        /// </summary>
        private static bool EnsureAvailabilityOverrideRecorded(string eventName)
        {
            if (AvailabilityOverrides.Contains(eventName))
            {
                return true;
            }

            if (!TryGetEventInfo(eventName, out object eventInfo, out _)
                || eventInfo == null
                || !IsConfirmedHiddenCategoryEventInfo(eventInfo))
            {
                return false;
            }

            try
            {
                // The returned value is ignored; an exception here is logged once and the method
                // still answers from the set.
                ReflectionHelper.FindProperty(eventInfo.GetType(), "isActive")?.GetValue(eventInfo, null);
            }
            catch (Exception exception)
            {
                Main.WarnOnce("events:activation-check:" + eventName, $"Could not evaluate original availability for {eventName}. {exception}");
            }

            return AvailabilityOverrides.Contains(eventName);
        }

        /// <summary>
        /// Matches the button's type by its string form against the recorded overrides; a null
        /// ToString result is compared as an empty string, which is not expected to be recorded.
        /// </summary>
        private static bool IsAvailabilityOverriddenButton(object eventButton)
        {
            return ReflectionHelper.TryGetField(eventButton, "type", out object value)
                && value != null
                && AvailabilityOverrides.Contains(value.ToString() ?? string.Empty);
        }

        /// <summary>
        /// If the level-events panel shows an event type with a recorded override, it calls
        /// ShowPanel with the None value of that same enum and 0, so the inspector is not left open
        /// on an event whose button is about to be removed.
        /// </summary>
        private static void CloseManagedEventInspector(object editor)
        {
            if (!ReflectionHelper.TryGetField(editor, "levelEventsPanel", out object panel)
                || panel == null
                || !ReflectionHelper.TryGetField(panel, "selectedEventType", out object selectedType)
                || selectedType == null
                || !AvailabilityOverrides.Contains(selectedType.ToString() ?? string.Empty))
            {
                return;
            }

            try
            {
                object noneType = Enum.Parse(selectedType.GetType(), "None", false);
                MethodInfo showPanelMethod = ReflectionHelper.FindMethod(panel.GetType(), "ShowPanel", 2, "ADOFAI.LevelEventType");
                showPanelMethod?.Invoke(panel, new object[] { noneType, 0 });
            }
            catch (Exception exception)
            {
                Main.WarnOnce("events:inspector-close", $"Could not close the managed hidden-event inspector. {exception}");
            }
        }

        /// <summary>
        /// Manual particle path, used when the feature is enabled after the decoration list has
        /// already been built. A tracked button is just re-enabled. Otherwise, once the game's own
        /// list, the metadata and the existing children are checked for an AddParticle entry, the
        /// list's button template is cloned with the particle icon and a click handler.
        /// </summary>
        private static void EnsureParticleButton(object decorationsList)
        {
            if (particleButton != null)
            {
                SetParticleButtonAvailability(true);
                return;
            }

            if (!(ReflectionHelper.TryGetField(decorationsList, "decorationButtonTypes", out object typesValue)
                && typesValue is Array buttonTypes))
            {
                return;
            }

            Type enumType = buttonTypes.GetType().GetElementType();
            if (enumType == null || !enumType.IsEnum)
            {
                return;
            }

            object particleType;
            try
            {
                particleType = Enum.Parse(enumType, "AddParticle", false);
            }
            catch
            {
                return;
            }

            foreach (object type in buttonTypes)
            {
                if (!Equals(type, particleType))
                {
                    continue;
                }

                Main.Log("AddParticle is already provided by the game's decoration list; no runtime button was added.");
                return;
            }

            if (!CanExposeParticle(particleType, out Sprite icon) || icon == null)
            {
                return;
            }

            if (!(ReflectionHelper.TryGetField(decorationsList, "buttonTemplate", out object templateValue)
                && templateValue is RectTransform template
                && ReflectionHelper.TryGetField(decorationsList, "buttonsContainer", out object containerValue)
                && containerValue is Transform container))
            {
                return;
            }

            // A child already showing the particle icon counts as an existing AddParticle button,
            // for example one made earlier by the initializer patch but no longer tracked.
            for (int index = 0; index < container.childCount; index++)
            {
                Image image = container.GetChild(index).gameObject.GetComponent<Image>();
                if (image != null && image.sprite == icon)
                {
                    Main.Log("An AddParticle button is already present; no duplicate was added.");
                    return;
                }
            }

            RectTransform button = null;
            try
            {
                button = UnityEngine.Object.Instantiate(template, container);
                button.gameObject.name = "HiddenEditorFeatures_AddParticle";
                button.gameObject.SetActive(true);

                Image image = button.GetComponent<Image>();
                Button actionButton = button.GetComponent<Button>();
                // A clone lacking either an Image or a Button cannot show the icon or react to
                // clicks, so it is destroyed.
                if (image == null || actionButton == null)
                {
                    UnityEngine.Object.Destroy(button.gameObject);
                    return;
                }

                image.sprite = icon;
                // Clicking runs CreateParticleDecoration; no editor-side handler is attached to
                // this clone.
                actionButton.onClick.AddListener(CreateParticleDecoration);
                actionButton.interactable = true;
                ReplaceTrackedParticleButton(button.gameObject, true, decorationsList);
                Main.Log("Enabled hidden item: AddParticle.");
            }
            catch (Exception exception)
            {
                if (button != null)
                {
                    UnityEngine.Object.Destroy(button.gameObject);
                }

                Main.WarnOnce("particle:manual-button", $"Could not create the AddParticle button. {exception}");
            }
        }

        /// <summary>
        /// Click handler for the manual button. It checks the feature setting again, because the
        /// button can outlive a toggle. It resolves the save-state type and all three editor
        /// methods before touching anything, so an incomplete chain changes nothing.
        /// </summary>
        private static void CreateParticleDecoration()
        {
            if (!Main.ShouldEnableHiddenItems)
            {
                return;
            }

            object editor = GetCurrentEditor(true);
            if (editor == null || !TryGetEventInfo("AddParticle", out object eventInfo, out object eventType)
                || eventInfo == null || eventType == null)
            {
                return;
            }

            IDisposable saveState = null;
            try
            {
                Type scopeType = ReflectionHelper.FindType("SaveStateScope");
                MethodInfo deselectMethod = ReflectionHelper.FindMethod(editor.GetType(), "DeselectAllDecorations", 0);
                MethodInfo addDecorationMethod = ReflectionHelper.FindMethod(editor.GetType(), "AddDecoration", 2, "ADOFAI.LevelEventType");
                MethodInfo selectDecorationMethod = ReflectionHelper.FindMethod(editor.GetType(), "SelectDecoration", 5, "ADOFAI.LevelEvent");
                if (scopeType == null || deselectMethod == null || addDecorationMethod == null || selectDecorationMethod == null)
                {
                    Main.WarnOnce("particle:creation-chain", "The complete AddParticle editor creation chain was unavailable; action skipped.");
                    return;
                }

                // The scope is built from the editor and three flags; the finally block disposes
                // it even when a later step fails.
                saveState = Activator.CreateInstance(scopeType, editor, false, true, false) as IDisposable;
                if (saveState == null)
                {
                    Main.WarnOnce("particle:save-state", "SaveStateScope could not be created; AddParticle action skipped.");
                    return;
                }

                // Existing selections are cleared first, then the decoration is added with -1 as
                // its second argument, then the new decoration is selected with four flags.
                deselectMethod.Invoke(editor, Array.Empty<object>());
                object decoration = addDecorationMethod.Invoke(editor, new object[] { eventType, -1 });
                if (decoration == null)
                {
                    Main.WarnOnce("particle:add-decoration", "AddParticle event creation returned no decoration.");
                    return;
                }

                selectDecorationMethod.Invoke(editor, new[] { decoration, true, true, false, false });
            }
            catch (Exception exception)
            {
                Main.Warn($"AddParticle creation failed. {exception}");
            }
            finally
            {
                saveState?.Dispose();
            }
        }

        /// <summary>
        /// Allows the particle entry only when all of these hold: the metadata's type equals the
        /// parsed enum value, pro is false, taroDLC is false, isDecoration is true, an icon exists,
        /// and the controller's decoration manager holds a particle prefab. Each failure logs once
        /// and returns false.
        /// </summary>
        private static bool CanExposeParticle(object particleType, out Sprite icon)
        {
            icon = null;
            if (!TryGetEventInfo("AddParticle", out object eventInfo, out object resolvedType)
                || eventInfo == null
                || resolvedType == null
                || !Equals(resolvedType, particleType))
            {
                Main.WarnOnce("particle:metadata", "Confirmed AddParticle metadata was not found; feature skipped.");
                return false;
            }

            if (!(ReflectionHelper.TryGetField(eventInfo, "pro", out object pro)
                && pro is bool isPro
                && !isPro
                && ReflectionHelper.TryGetField(eventInfo, "taroDLC", out object taroDlc)
                && taroDlc is bool isTaroDlc
                && !isTaroDlc
                && ReflectionHelper.TryGetField(eventInfo, "isDecoration", out object decoration)
                && decoration is bool isDecoration
                && isDecoration))
            {
                Main.WarnOnce("particle:metadata-flags", "AddParticle metadata flags did not match the confirmed non-DLC decoration; feature skipped.");
                return false;
            }

            // The icon stays set if only the prefab check below fails, so callers must go by the
            // return value.
            icon = GetEventIcon(particleType);
            if (icon == null)
            {
                Main.WarnOnce("particle:icon", "AddParticle icon was not found; feature skipped.");
                return false;
            }

            Type baseType = ReflectionHelper.FindType("ADOBase");
            object controller = baseType == null ? null : ReflectionHelper.GetStaticProperty(baseType, "controller");
            if (controller == null
                || !ReflectionHelper.TryGetField(controller, "decorationManager", out object manager)
                || manager == null
                || !ReflectionHelper.TryGetField(manager, "prefab_particleDecoration", out object prefab)
                || !(prefab is GameObject particlePrefab)
                || particlePrefab == null)
            {
                Main.WarnOnce("particle:prefab", "Particle decoration prefab was not ready; AddParticle entry skipped for this editor initialization.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks the icon up in GCS.levelEventIcons keyed by the enum value; returns null when the
        /// type, the dictionary or the entry is missing, or when the entry is not a Sprite.
        /// </summary>
        private static Sprite GetEventIcon(object eventType)
        {
            Type gcsType = ReflectionHelper.FindType("GCS");
            IDictionary icons = gcsType == null ? null : ReflectionHelper.GetStaticField(gcsType, "levelEventIcons") as IDictionary;
            if (icons == null || !icons.Contains(eventType))
            {
                return null;
            }

            return icons[eventType] as Sprite;
        }

        /// <summary>
        /// Reads GCS.levelEventsInfo keyed by event name and pulls the enum value from the info's
        /// type field; on any miss eventInfo is left null and the result is false.
        /// </summary>
        private static bool TryGetEventInfo(string eventName, out object eventInfo, out object eventType)
        {
            eventInfo = null;
            eventType = null;
            Type gcsType = ReflectionHelper.FindType("GCS");
            IDictionary infos = gcsType == null ? null : ReflectionHelper.GetStaticField(gcsType, "levelEventsInfo") as IDictionary;
            if (infos == null || !infos.Contains(eventName))
            {
                return false;
            }

            eventInfo = infos[eventName];
            if (eventInfo == null
                || !ReflectionHelper.TryGetField(eventInfo, "type", out eventType)
                || eventType == null)
            {
                eventInfo = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows or hides the tracked particle button and matches its interactable state; does
        /// nothing when none is tracked or it was destroyed.
        /// </summary>
        private static void SetParticleButtonAvailability(bool enabled)
        {
            if (particleButton == null)
            {
                return;
            }

            particleButton.SetActive(enabled);
            Button button = particleButton.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = enabled;
            }
        }

        /// <summary>
        /// Swaps in a new tracked particle button, destroying the old one only when it is a
        /// different object and was owned; the list reference is refreshed alongside.
        /// </summary>
        private static void ReplaceTrackedParticleButton(GameObject button, bool owned, object decorationsList)
        {
            if (particleButton != null && !ReferenceEquals(particleButton, button) && particleButtonOwned)
            {
                UnityEngine.Object.Destroy(particleButton);
            }

            particleButton = button;
            particleButtonOwned = owned;
            decorationsListReference = new WeakReference(decorationsList);
        }

        /// <summary>
        /// Unowned buttons are only forgotten, not destroyed.
        /// </summary>
        private static void DestroyParticleButton()
        {
            if (particleButton != null && particleButtonOwned)
            {
                UnityEngine.Object.Destroy(particleButton);
            }

            particleButton = null;
            particleButtonOwned = false;
        }

        /// <summary>
        /// Destroys every tracked GameObject, detached ones included, then empties both collections
        /// together so they stay consistent.
        /// </summary>
        private static void DestroyManagedEventButtons()
        {
            foreach (ManagedEventButton managedButton in ManagedEventButtons)
            {
                if (managedButton.GameObject != null)
                {
                    UnityEngine.Object.Destroy(managedButton.GameObject);
                }
            }

            ManagedEventButtons.Clear();
            ManagedEventButtonIds.Clear();
        }

        /// <summary>
        /// Switching to a different editor instance destroys the buttons tracked for the old one,
        /// so their bucket keys are not used against the new editor's dictionary; the same instance
        /// keeps them.
        /// </summary>
        private static void RememberEditor(object editor)
        {
            if (!(editor is UnityEngine.Object unityObject))
            {
                return;
            }

            int instanceId = unityObject.GetInstanceID();
            if (editorInstanceId != 0 && editorInstanceId != instanceId)
            {
                DestroyManagedEventButtons();
            }

            editorInstanceId = instanceId;
            editorReference = new WeakReference(editor);
        }

        /// <summary>
        /// Tries the remembered editor, then the ADOBase.editor static property, then a scene
        /// search when allowed. Any editor found is remembered, which may clear buttons tracked for
        /// a previous one.
        /// </summary>
        private static object GetCurrentEditor(bool allowSingleSearch)
        {
            object current = editorReference?.Target;
            // The second comparison uses Unity's overloaded equality, which treats a destroyed
            // object as null even though the weak reference still holds it.
            if (current != null && current is UnityEngine.Object existing && existing != null)
            {
                return current;
            }

            Type baseType = ReflectionHelper.FindType("ADOBase");
            object editor = baseType == null ? null : ReflectionHelper.GetStaticProperty(baseType, "editor");
            if (editor == null && allowSingleSearch)
            {
                Type editorType = ReflectionHelper.FindType("scnEditor");
                if (editorType != null)
                {
                    editor = FindSingleObject(editorType);
                }
            }

            if (editor != null)
            {
                RememberEditor(editor);
            }

            return editor;
        }

        /// <summary>
        /// Returns the remembered decoration list while it is alive. Without allowSingleSearch it
        /// stops there; otherwise it searches the scene and remembers the result.
        /// </summary>
        private static object GetDecorationsList(bool allowSingleSearch)
        {
            object current = decorationsListReference?.Target;
            if (current != null && current is UnityEngine.Object existing && existing != null)
            {
                return current;
            }

            if (!allowSingleSearch)
            {
                return null;
            }

            Type listType = ReflectionHelper.FindType("ADOFAI.LevelEditor.Controls.PropertyControl_DecorationsList");
            object list = listType == null ? null : FindSingleObject(listType);
            if (list != null)
            {
                decorationsListReference = new WeakReference(list);
            }

            return list;
        }

        /// <summary>
        /// Resolves UnityEngine.Object's one-Type-argument FindFirstObjectByType, or failing that
        /// FindObjectOfType, on first use and caches the result. It returns null when neither
        /// exists or the call throws.
        /// </summary>
        private static object FindSingleObject(Type type)
        {
            if (!findSingleObjectMethodResolved)
            {
                findSingleObjectMethodResolved = true;
                findSingleObjectMethod = typeof(UnityEngine.Object).GetMethod(
                    "FindFirstObjectByType",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Type) },
                    null);
                if (findSingleObjectMethod == null)
                {
                    findSingleObjectMethod = typeof(UnityEngine.Object).GetMethod(
                        "FindObjectOfType",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(Type) },
                        null);
                }
            }

            if (findSingleObjectMethod == null)
            {
                return null;
            }

            try
            {
                return findSingleObjectMethod.Invoke(null, new object[] { type });
            }
            catch (Exception exception)
            {
                Main.WarnOnce("unity:find:" + type.FullName, "Could not locate active object " + type.FullName + ". " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Carries what PrepareDecorationButtonPatch saw across to CompleteDecorationButtonPatch:
        /// the original type array to restore, the container and the child ids that existed before
        /// the initializer ran.
        /// </summary>
        internal sealed class DecorationPatchState
        {
            internal DecorationPatchState(Array originalTypes, Transform buttonsContainer, HashSet<int> existingChildIds, object particleType)
            {
                OriginalTypes = originalTypes;
                ButtonsContainer = buttonsContainer;
                ExistingChildIds = existingChildIds;
                ParticleType = particleType;
            }

            internal Array OriginalTypes { get; }
            internal Transform ButtonsContainer { get; }
            internal HashSet<int> ExistingChildIds { get; }
            internal object ParticleType { get; }
            /// <summary>
            /// Set by RestoreDecorationTypes so the original array is written back at most once.
            /// </summary>
            internal bool Restored { get; set; }
        }

        /// <summary>
        /// One tracked event button; Category is the dictionary key of the bucket it belongs to and
        /// is updated when the button is re-tracked from another bucket.
        /// </summary>
        private sealed class ManagedEventButton
        {
            internal ManagedEventButton(object component, GameObject gameObject, object category, int instanceId)
            {
                Component = component;
                GameObject = gameObject;
                Category = category;
                InstanceId = instanceId;
            }

            internal object Component { get; }
            internal GameObject GameObject { get; }
            internal object Category { get; set; }
            internal int InstanceId { get; }
        }
    }
}

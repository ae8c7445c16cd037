// The example host: it does the mod loader's part (Info.json, the entry method, toggling, unloading) and the
// game's (the editor, the decoration list, tile hits) with the stand-ins in stubs/, and prints what the game shows.
// It never sets the DLC's ownership.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ADOFAI;
using ADOFAI.LevelEditor.Controls;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityModManagerNet;

internal static class Program
{
    private static void Main()
    {
        Step("The loader reads Info.json and calls its entry method");
        // IncludeFields is set because System.Text.Json skips public fields by default. Without
        // it, any ModInfo member that is a field would keep its default value.
        UnityModManager.ModInfo info = JsonSerializer.Deserialize<UnityModManager.ModInfo>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Info.json")),
            new JsonSerializerOptions { IncludeFields = true });
        Console.WriteLine($"{info.DisplayName} {info.Version}: {info.AssemblyName}, entry {info.EntryMethod}");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, info.AssemblyName));
        // EntryMethod is split at its last dot into a type name and a method name. For example,
        // A.B.Load looks up type A.B and its static method Load, public or not.
        int split = info.EntryMethod.LastIndexOf('.');
        MethodInfo entry = assembly.GetType(info.EntryMethod.Substring(0, split))
            .GetMethod(info.EntryMethod.Substring(split + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        UnityModManager.ModEntry mod = new UnityModManager.ModEntry(info);
        // The entry method gets the ModEntry as its only argument, and its return value is printed
        // as it is. The patch count then shows how many game methods the load hooked.
        Console.WriteLine($"Loaded: {entry.Invoke(null, new object[] { mod })}; patched game methods: {PatchedMethods()}");

        Step("The loader turns the mod on");
        mod.OnToggle(mod, true);

        Step("The game opens the editor (item list built, editor ready)");
        // The controller object is created first, so it is already live when the editor's Start
        // runs.
        new GameObject("Controller").AddComponent<scrController>();
        scnEditor editor = new GameObject("Editor").AddComponent<scnEditor>();
        // There is no frame loop, so the host calls Start itself. A postfix on scnEditor.Start, if
        // one was patched in, runs during this call.
        editor.Start();
        PrintPicker(editor);

        Step("The player clicks the hidden category's tab");
        // The tab clicked is simply the last child of categoryTabs. The click goes through the
        // button's onClick, and PrintPicker then shows which category is current.
        Children(editor.categoryTabs).Last().GetComponent<Button>().onClick.Invoke();
        PrintPicker(editor);

        Step("The game initializes the decoration list");
        PropertyControl_DecorationsList list = new GameObject("DecorationsList").AddComponent<PropertyControl_DecorationsList>();
        list.Initialize();
        PrintDecorationList(list);

        Step("The player clicks AddParticle");
        // The button is found by its icon rather than its name, so it is found whether the game or
        // the mod made it. First throws if no child carries that icon.
        Children(list.buttonsContainer)
            .First(button => button.GetComponent<Image>().sprite == GCS.levelEventIcons[LevelEventType.AddParticle])
            .GetComponent<Button>().onClick.Invoke();
        Console.WriteLine($"Decorations: {Names(editor.decorations)}; selected: {Names(editor.selectedDecorations)}; undo states: {editor.undoStates.Count}");

        Step("A hot tile and a cold tile are hit; the DLC's pools are missing and the DLC is not owned");
        // Each hit runs inside Hit, so an exception from the game's effect is reported and the run
        // goes on.
        Hit("Hot tile", () => new GameObject("HotTile").AddComponent<ffxHotTile>().PlayEffect());
        Hit("Cold tile", () => new GameObject("ColdTile").AddComponent<ffxColdTile>().PlayEffect());

        Step("The loader turns the mod off");
        mod.OnToggle(mod, false);
        PrintPicker(editor);
        PrintDecorationList(list);

        Step("The loader turns the mod on again");
        mod.OnToggle(mod, true);
        PrintPicker(editor);
        PrintDecorationList(list);

        Step("The loader unloads the mod");
        mod.OnUnload(mod);
        int modObjects = UnityEngine.Object.FindObjectsOfType<GameObject>().Count(gameObject => gameObject.name.StartsWith("HiddenEditorFeatures"));
        Console.WriteLine($"Mod objects left in the scene: {modObjects}; patched game methods: {PatchedMethods()}");
        PrintPicker(editor);
    }

    /// <summary>
    /// Only methods with at least one owner are counted, which leaves out any method Harmony still
    /// lists with no patches left on it.
    /// </summary>
    private static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0);

    /// <summary>
    /// This is lazy: childCount is read when the method is called, and GetChild runs only as the
    /// sequence is enumerated.
    /// </summary>
    private static IEnumerable<Transform> Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild);

    private static void Step(string title) => Console.WriteLine($"{Environment.NewLine}== {title} ==");

    private static void PrintPicker(scnEditor editor)
    {
        Console.WriteLine($"Event picker, showing {editor.currentCategory}:");
        Console.WriteLine("  tabs: " + string.Join(", ", Children(editor.categoryTabs)
            .Select(tab => tab.gameObject.name + (tab.gameObject.activeSelf ? "" : " (hidden)"))));
        // Each category gets one line. A button's x comes from its RectTransform, so a button
        // without one would make the cast throw.
        foreach (KeyValuePair<LevelEventCategory, List<LevelEventButton>> bucket in editor.eventButtons)
        {
            Console.WriteLine($"  {bucket.Key}: " + string.Join(", ", bucket.Value.Select(button =>
                $"{button.type} page {button.page} key {button.keyCode} x {((RectTransform)button.transform).anchoredPosition.x}"
                + (button.gameObject.activeSelf ? " shown" : ""))));
        }
    }

    private static void PrintDecorationList(PropertyControl_DecorationsList list)
    {
        // Every child must carry an Image with a sprite, or this line throws. Inactive children
        // are still listed, marked hidden.
        Console.WriteLine("Decoration list: " + string.Join(", ", Children(list.buttonsContainer)
            .Select(button => $"{button.GetComponent<Image>().sprite.name} ({button.gameObject.name}{(button.gameObject.activeSelf ? "" : ", hidden")})")));
    }

    private static string Names(List<LevelEvent> events) => string.Join(", ", events.Select(levelEvent => levelEvent.eventType));

    private static void Hit(string tile, Action hit)
    {
        try
        {
            hit();
            Console.WriteLine($"{tile}: the hit went on without an error");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"{tile}: the game's effect threw {exception.GetType().Name}");
        }

        // The count is taken after the hit whether or not it threw, and it adds up across calls:
        // particles left from the hot tile still count after the cold one. The dot in the prefix
        // sets these names apart from ones like HiddenEditorFeatures_AddParticle.
        int particles = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(renderer => renderer.gameObject.name.StartsWith("HiddenEditorFeatures."));
        Console.WriteLine($"{tile}: fallback particles alive: {particles}");
    }
}

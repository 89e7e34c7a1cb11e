/*
 * Tests check that registered prefabs and status effects reach the game's scene and object
 * database, that assets are found by name, that mock references are swapped for real assets, that
 * config entries are ordered, synced and reloaded, and that mod commands run from the terminal.
 * Each test builds its own Unity objects and config files, then asserts on the results. Parallel
 * runs are turned off because the tests register into static registries such as Prefabs,
 * ObjectDbContent and ModCommand.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SeldaTra.Assets;
using SeldaTra.Commands;
using SeldaTra.Config;
using SeldaTra.Content;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dragonlands.Tests;

public class SeldaTraTests
{
    /// <summary>
    /// Only networked prefabs get a ZNetView, which decides whether a scene lists them in m_prefabs
    /// or m_nonNetViewPrefabs.
    /// </summary>
    private static GameObject Prefab(string name, bool networked)
    {
        var prefab = new GameObject(name);
        if (networked) prefab.AddComponent<ZNetView>();
        return prefab;
    }

    [Fact]
    public void RegisteredPrefabsReachEachSceneThatWakesAndOneThatIsAwake()
    {
        // This prefab is registered before any scene exists, so it must be picked up when the
        // scene is created. The null registration has to pass without throwing.
        var before = Prefab("SeldaTraBefore", networked: true);
        Prefabs.Register(before);
        Prefabs.Register(null);
        var scene = new GameObject("scene").AddComponent<ZNetScene>();
        Assert.Same(before, scene.GetPrefab("SeldaTraBefore"));

        // This prefab is registered after the scene exists. It has no ZNetView, so it belongs only
        // in the non-networked list.
        var after = Prefab("SeldaTraAfter", networked: false);
        Prefabs.Register(after);
        Assert.Same(after, scene.GetPrefab("SeldaTraAfter"));
        Assert.Contains(after, scene.m_nonNetViewPrefabs);
        Assert.DoesNotContain(after, scene.m_prefabs);
        Object.Destroy(scene.gameObject);
    }

    [Fact]
    public void StatusEffectReachesObjectDbOnceByName()
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = "SE_SeldaTraTest";
        // The twin shares the effect's name, so only the first one added should reach the
        // database. Single() would throw if both did. The null effect must be skipped.
        var twin = ScriptableObject.CreateInstance<StatusEffect>();
        twin.name = "SE_SeldaTraTest";
        ObjectDbContent.AddStatusEffect(effect);
        ObjectDbContent.AddStatusEffect(twin);
        ObjectDbContent.AddStatusEffect(null);
        var db = new GameObject("db").AddComponent<ObjectDB>();
        Assert.Same(effect, db.m_StatusEffects.Single(se => se.name == "SE_SeldaTraTest"));
        Object.Destroy(db.gameObject);
    }

    [Fact]
    public void AssetsAreFoundAmongLoadedObjectsAndThroughTheCatalog()
    {
        // The material exists only in memory, yet the lookup must still find it among loaded
        // objects after the scene load.
        var loaded = new Material((Shader)null) { name = "seldatra_loaded_mat" };
        UnityEngine.SceneManagement.SceneManager.LoadScene("seldatra");

        Assert.Same(loaded, AssetLookup.Find<Material>("seldatra_loaded_mat"));
        // A vanilla name is resolved through HostCatalog rather than through the loaded objects.
        Assert.Same(HostCatalog.VanillaMaterial, VanillaAssets.Find(typeof(Material), "seldatra_vanilla_mat"));
        Assert.Null(AssetLookup.Find<Material>(""));
        Assert.Null(AssetLookup.Find<Material>("no_such_asset"));
    }

    private sealed class Holder : MonoBehaviour
    {
        public Material m_material;
        public GameObject m_prefab;
    }

    [Fact]
    public void MockReferencesAreReplacedByTheRealAssets()
    {
        var real = new Material((Shader)null) { name = "seldatra_real_mat" };
        var root = new GameObject("mocked");
        var holder = root.AddComponent<Holder>();
        // A mock is an asset whose name is MockReferences.Prefix plus the real asset's name. This
        // mock material matches "seldatra_real_mat", but the mock prefab has no real counterpart.
        holder.m_material = new Material((Shader)null) { name = MockReferences.Prefix + "seldatra_real_mat" };
        holder.m_prefab = new GameObject(MockReferences.Prefix + "seldatra_nowhere");

        // Resolve returns how many references it replaced, here 1. The unmatched prefab keeps its
        // mock name, and a null root replaces nothing.
        Assert.Equal(1, MockReferences.Resolve(root));
        Assert.Same(real, holder.m_material);
        Assert.Equal(MockReferences.Prefix + "seldatra_nowhere", holder.m_prefab.name);
        Assert.Equal(0, MockReferences.Resolve(null));
    }

    private sealed class Sink : IConfigSyncSink
    {
        public readonly List<string> Keys = new List<string>();
        /// <summary>
        /// Records the key of each entry handed over for server sync, in the order it arrives.
        /// </summary>
        public void Add<T>(ConfigEntry<T> entry) => Keys.Add(entry.Definition.Key);
    }

    /// <summary>
    /// Each call gets a new temporary path, so no test sees another's values. The true argument has
    /// BepInEx save the file as soon as it is created.
    /// </summary>
    private static ConfigFile NewConfigFile() =>
        new ConfigFile(Path.Combine(Path.GetTempPath(), "seldatra-" + System.Guid.NewGuid() + ".cfg"), true);

    [Fact]
    public void OrderedConfigNumbersSectionsAndEntriesAndSyncsOnlySyncedOnes()
    {
        var sink = new Sink();
        var config = new OrderedConfig(NewConfigFile(), sink);
        // Sections are numbered in the order they are first bound. Flight is 1 and General is 2,
        // and Climb joins section 1 with order -1. Only synced entries reach the sink, and the
        // unsynced one gets a note added to its description.
        var speed = config.Bind("Flight", "Speed", 1f, "How fast");
        var local = config.Bind("General", "Hints", true, "Show hints", synced: false);
        var climb = config.Bind("Flight", "Climb", 2f, "How steep");

        Assert.Equal("1 - Flight", speed.Definition.Section);
        Assert.Equal("2 - General", local.Definition.Section);
        Assert.Equal(-1, ((ConfigurationManagerAttributes)climb.Description.Tags[0]).Order);
        Assert.EndsWith("[Not Synced with Server]", local.Description.Description);
        Assert.Equal(new[] { "Speed", "Climb" }, sink.Keys);
        // The minimum version keeps major and minor and sets patch to 0: "1.1.2" gives "1.1.0".
        Assert.Equal("1.1.0", ModVersion.SameMinorMinimum("1.1.2"));
    }

    [Fact]
    public void EditingTheConfigFileOnDiskReloadsIt()
    {
        ConfigFile file = NewConfigFile();
        var entry = file.Bind("General", "Size", 1, "size");
        using var reloader = new ConfigFileReloader(file);
        int reloaded = 0;
        reloader.Reloaded += () => reloaded++;

        // Marking a change while the file is unchanged must not raise Reloaded.
        reloader.MarkChanged();
        reloader.Poll();
        Assert.Equal(0, reloaded);

        File.WriteAllText(file.ConfigFilePath, File.ReadAllText(file.ConfigFilePath).Replace("Size = 1", "Size = 7"));
        // The write time is set a minute ahead, so it differs from the time the file had when the
        // reloader was made. Poll then reloads once, and the entry reads 7.
        File.SetLastWriteTimeUtc(file.ConfigFilePath, System.DateTime.UtcNow.AddMinutes(1));
        reloader.MarkChanged();
        reloader.Poll();
        Assert.Equal(1, reloaded);
        Assert.Equal(7, entry.Value);
    }

    private sealed class EchoCommand : ModCommand
    {
        public string[] LastArgs;
        public override string Name => "seldatra_echo";
        public override string Help => "echoes";
        public override void Run(CommandInput input)
        {
            LastArgs = input.Args;
            input.Terminal.AddString(string.Join(" ", input.Args));
        }
    }

    [Fact]
    public void RegisteredCommandRunsFromTerminalInput()
    {
        var command = new EchoCommand();
        ModCommand.Register(command);
        var terminal = new GameObject("terminal").AddComponent<Terminal>();

        // The text after the command name is split on spaces into Args. A bare name gives an empty
        // array. Only the first run printed "fire breath".
        terminal.TryRunCommand("seldatra_echo fire breath");
        Assert.Equal(new[] { "fire", "breath" }, command.LastArgs);
        terminal.TryRunCommand("seldatra_echo");
        Assert.Empty(command.LastArgs);
        Assert.Equal("fire breath", terminal.m_output[0]);
    }
}

using GameNetcodeStuff;
using HarmonyLib;
using PersonalBoombox;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Config = PersonalBoombox.SyncedInstance<PersonalBoombox.PluginConfig>;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs the plug-in through the Host helper against the stubbed engine, in its own
/// temporary game folder. The constructor resets the plug-in to a fresh-process state with
/// NewProcess and captures Console output, which several tests match against. Zip builds boombox
/// archives from settings text plus entries copied out of EXAMPLE.zip, and LoadTwoBoomboxes sets up
/// a broken archive and a complete one for the report, store and config tests. Frames only advance
/// when a test calls MonoBehaviour.StepFrame or a Host helper.
/// </summary>
public class Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty temporary
    /// folder.
    /// </summary>
    private readonly string game = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter log = new StringWriter();
    private string Boomboxes => Path.Combine(game, "BepInEx", "plugins", "Your Own Personal Boomboxes");
    private string ConfigPath => Path.Combine(game, "BepInEx", "config", "GarraRo.PersonalBoombox.cfg");
    /// <summary>
    /// Index 1 holds the "B Good" archive from LoadTwoBoomboxes, which sorts after "A Broken".
    /// </summary>
    private PersonalBoomboxPlugin.PBData Good => PersonalBoomboxPlugin.data[1];

    public Tests()
    {
        NewProcess();
        Console.SetOut(log);
    }

    // The plug-in as a new game process finds it: no patches, objects or static values.
    private static void NewProcess()
    {
        // Removing the plug-in's Harmony patches lets the next LoadPlugin apply them again without
        // stacking a second copy.
        new Harmony("tests").UnpatchAll("GarraRo.PersonalBoombox");
        foreach (var transform in Object.FindObjectsOfType<Transform>(true))
            Object.Destroy(transform.gameObject);
        // GetTypes yields SyncedInstance only as an open generic, which is filtered out, so the
        // closed Config type is appended to reach its static fields.
        var types = typeof(PersonalBoomboxPlugin).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition).Append(typeof(Config));
        // Setting null resets reference fields to null and value-type fields to their defaults;
        // const and readonly statics are skipped because they cannot be assigned.
        foreach (var field in types.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).Where(f => !f.IsLiteral && !f.IsInitOnly))
            field.SetValue(null, null);
    }

    private void Zip(string name, string settings, params string[] exampleEntries)
    {
        Directory.CreateDirectory(Boomboxes);
        using var zip = ZipFile.Open(Path.Combine(Boomboxes, name + ".zip"), ZipArchiveMode.Create);
        using var example = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, "EXAMPLE.zip"));
        using (var writer = new StreamWriter(zip.CreateEntry("settings.txt").Open()))
            writer.Write(settings);
        foreach (string entry in exampleEntries)
        {
            // An entry written "source>target" is copied from EXAMPLE.zip under the target name;
            // without '>', both names are the same.
            using var stream = zip.CreateEntry(entry.Split('>').Last()).Open();
            example.GetEntry(entry.Split('>')[0]).Open().CopyTo(stream);
        }
    }

    // A broken boombox (a bad value, an unknown key, no icon, no songs) before a complete one.
    private void LoadTwoBoomboxes(string config = "")
    {
        Zip("A Broken", "price = lots\nsize = 3");
        // Two.ogg is a WAV file stored under an .ogg name, so the audio type check rejects it, as
        // the report test expects.
        Zip("B Good", "name = Good\nprice = 90\ncolor = #FF0000\ndecal scale = 2, 1, 0.5", "icon.png", "decal.png", "songs/Low Tone.wav>One.wav", "songs/High Tone.wav>Two.ogg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        Host.LoadPlugin(game);
        Host.OpenMenu();
    }

    [Fact]
    public void StartMakesTheFolderOnceAndWritesTheConfig()
    {
        Host.LoadPlugin(game);
        string example = Path.Combine(Boomboxes, "EXAMPLE.zip");
        Assert.True(File.Exists(example));
        Assert.Equal(Boomboxes, PersonalBoomboxPlugin.requests.Single().path);
        Assert.Contains("Battery Usage = 600", File.ReadAllText(ConfigPath));

        // With the folder already present, a second start must not write EXAMPLE.zip again.
        File.Delete(example);
        NewProcess();
        Host.LoadPlugin(game);
        Assert.False(File.Exists(example));
    }

    [Fact]
    public void OtherModsAddTheirFolders()
    {
        Host.LoadPlugin(game);
        Assert.Equal("/mods/A", PersonalBoomboxPlugin.AddDirectory("/mods/A").path);
        // Adding a folder that is already registered gives null.
        Assert.Null(PersonalBoomboxPlugin.AddDirectory("/mods/A"));
        Assert.Equal("/mods/B", PersonalBoomboxPlugin.AddFromAssemblyDll("/mods/B/Mod.dll").path);
    }

    [Fact]
    public void TheStartLoadsSellsAndPlaysTheExample()
    {
        // Console input feeds Host.Main one terminal command per line.
        Console.SetIn(new StringReader("buy example boombox\nconfirm\ninfo example boombox\n"));
        Host.Main(new[] { game });
        string output = log.ToString();
        Assert.Contains("[Your Own Personal Boomboxes] EXAMPLE\n2 songs\nLow Tone\nHigh Tone\n\nEverything seems good", output);
        Assert.Contains("Example Boombox: 75\n", output);
        Assert.Contains("(buys Example Boombox)\n> confirm\nOrdered Example Boombox boom boxes.\n(buys Example Boombox)\n> info example boombox\n\nA boombox", output);
        Assert.Matches("used: plays (Low|High) Tone\nExample Boombox pocketed: silent", output);
    }

    [Fact]
    public void TheReportShowsEachBoomboxOnceLoaded()
    {
        LoadTwoBoomboxes();
        Assert.Equal("1 boomboxes still loading... Please refresh this display in a moment", Host.ClickReport().Last());

        Host.WaitForBoomboxes();
        Host.ClickReport();
        Assert.Equal(new[]
        {
            "[Your Own Personal Boomboxes] A Broken", "Found 0 songs".CreateWarning(),
            "Could not read price 'lots'".CreateError() + "\n" + "Unknown setting 'size'".CreateWarning() + "\n" + "No icon.png or icon.jpg found".CreateError(),
            "[Your Own Personal Boomboxes] B Good", "2 songs\nOne\n" + "Could not load Two: Unable to decode OGGVORBIS audio".CreateError(), "",
            "Everything seems good",
        }, Host.ClickReport());
        // The 16 is the icon's width, read from the PNG header by the stub's LoadImage.
        Assert.Equal((60, "Good", 90, 16), (PersonalBoomboxPlugin.data[0].price, Good.boomboxName, Good.price, Good.icon.texture.width));
    }

    [Fact]
    public void BoomboxesPastTheLimitAreCounted()
    {
        // Sixteen archives are one past the limit of 15, so exactly one is reported as ignored.
        for (int i = 0; i < 16; i++)
            Zip("Boombox " + i, "");
        Host.LoadPlugin(game);
        Host.OpenMenu();
        MonoBehaviour.StepFrame();
        Assert.Equal("Ignored 1 boomboxes as they exceed the limit of 15".CreateWarning(), Host.ClickReport().Last());
    }

    [Fact]
    public void TheStoreSellsEachFinishedBoombox()
    {
        LoadTwoBoomboxes();
        // The flag on the first request makes Good sell for 0 although its settings say 90.
        PersonalBoomboxPlugin.requests[0].overridePriceFlag = true;
        Host.WaitForBoomboxes();
        Terminal terminal = Host.HostGame();

        Assert.Equal(Assets.prefabCopies, NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab));
        Assert.Equal(new[] { Good.item }, Object.FindObjectsOfType<StartOfRound>(false).Single().allItemsList.itemsList);
        Assert.Equal(new[] { "Boombox 60", "Good 0" }, terminal.buyableItemsList.Select(i => i.itemName + " " + i.creditsWorth));
        Assert.Contains("A Broken has no script initialized or it has no loaded music", log.ToString());

        Material[] materials = Good.prefab.GetComponent<MeshRenderer>().materials;
        Assert.Equal((1f, 0.9f, 1f), (materials[3].color.r, materials[1].color.r, terminal.buyableItemsList[0].spawnPrefab.GetComponent<MeshRenderer>().materials[3].color.g));
        Transform decal = Good.prefab.transform.GetChild(0);
        Assert.Equal((true, Good.decal, 0.5f), (decal.gameObject.activeSelf, decal.GetComponent<MeshRenderer>().material.mainTexture, decal.localScale.z));

        TerminalNode buy = Host.Answer(terminal, null, "buy good");
        // "buy good" and its confirm both point at item 1, and "buy boombox" points at item 0.
        Assert.Equal((1, 1, 0), (buy.buyItemIndex, Host.Answer(terminal, buy, "confirm").buyItemIndex, Host.Answer(terminal, null, "buy boombox").buyItemIndex));
        Assert.Equal("\n\n\n", Host.Answer(terminal, null, "info good").displayText);
    }

    [Fact]
    public void TheHostsConfigReachesEveryStoreBoombox()
    {
        LoadTwoBoomboxes("[General]\nBattery Usage = 42\nPlay In Pocket = true\n");
        Host.WaitForBoomboxes();
        Host.HostGame();
        MonoBehaviour.StepFrame();

        Assert.Equal((42f, true), (Good.item.batteryUsage, Good.script.continuePlayingOnPocket));
        var boombox = Object.Instantiate(Good.prefab).GetComponent<BoomboxItem>();
        boombox.ItemActivate(true);
        boombox.PocketItem();
        Assert.Equal("plays One", Host.Playing(boombox));
    }

    [Fact]
    public void AClientTakesTheHostsValues()
    {
        Host.LoadPlugin(game);
        var host = new GameObject("Host").AddComponent<NetworkManager>();
        host.StartHost();
        // The host answers the client's request with a 5-byte payload, an int and a bool, which is
        // why the buffer is sized 5.
        host.CustomMessagingManager.RegisterNamedMessageHandler("PersonalBoombox_OnRequestConfigSync", (client, request) =>
        {
            using var writer = new FastBufferWriter(5, Allocator.Temp);
            writer.WriteValueSafe(77);
            writer.WriteValueSafe(true);
            host.CustomMessagingManager.SendNamedMessage("PersonalBoombox_OnReceiveConfigSync", client, writer);
        });
        new GameObject("Client").AddComponent<NetworkManager>().StartClient();

        new GameObject("Player").AddComponent<PlayerControllerB>().ConnectClientToPlayerObject();
        Assert.Equal((true, 77, true), (Config.Synced, Config.Instance.batteryValue, Config.Instance.pocketCarryValue));

        new GameObject("Game").AddComponent<GameNetworkManager>().StartDisconnect();
        // After the disconnect the synced values are dropped and the local default of 600 is used
        // again.
        Assert.Equal((false, 600), (Config.Synced, Config.Instance.batteryValue));
    }
}

// The start: the host's part, as BepInEx and the game would do it.
using BepInEx;
using GameNetcodeStuff;
using PersonalBoombox;
using System;
using System.IO;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// Runs in order: load the plugin, show the menu, wait for songs, click the report button, host
    /// a game, answer terminal lines from standard input until it ends, then try each personal
    /// boombox.
    /// </summary>
    public static void Main(string[] args)
    {
        // The first argument is the game folder holding BepInEx/plugins and BepInEx/config;
        // without one, the folder named game is used.
        LoadPlugin(args.Length > 0 ? args[0] : "game");
        OpenMenu();
        WaitForBoomboxes();
        Console.WriteLine("\n== Report\n" + string.Join("\n", ClickReport()));

        Terminal terminal = HostGame();
        Console.WriteLine("\n== Store");
        foreach (Item item in terminal.buyableItemsList)
            Console.WriteLine(item.itemName + ": " + item.creditsWorth);

        Console.WriteLine("\n== Terminal");
        TerminalNode node = null;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The last node is passed back in, so after "buy boombox" the next line can be
            // "confirm" or "deny" from that node's options.
            node = Answer(terminal, node, line);
            Console.WriteLine("> " + line + "\n" + (node?.displayText ?? "(no such command)"));
            // A null node makes the lifted comparison false; the buy and confirm nodes carry 0,
            // the game boombox, while deny and info carry -1.
            if (node?.buyItemIndex >= 0)
                Console.WriteLine("(buys " + terminal.buyableItemsList[node.buyItemIndex].itemName + ")");
        }

        Console.WriteLine("\n== Boomboxes");
        // Only prefabs carrying PersonalBoomboxItem are tried, so the game boombox from
        // GameBoombox, which has a plain BoomboxItem, is skipped.
        foreach (Item item in terminal.buyableItemsList.Where(i => i.spawnPrefab.GetComponent<PersonalBoomboxItem>()))
        {
            var boombox = Object.Instantiate(item.spawnPrefab).GetComponent<BoomboxItem>();
            MonoBehaviour.StepFrame();
            boombox.ItemActivate(true);
            Console.WriteLine(item.itemName + " used: " + Playing(boombox));
            boombox.PocketItem();
            Console.WriteLine(item.itemName + " pocketed: " + Playing(boombox));
        }
    }

    public static string Playing(BoomboxItem boombox) => boombox.boomboxAudio.isPlaying ? "plays " + boombox.boomboxAudio.clip.name : "silent";

    public static void WaitForBoomboxes()
    {
        // Frames are stepped until BoomboxesLoading reaches zero or 1000 frames pass.
        for (int frame = 0; frame < 1000 && Assets.BoomboxesLoading > 0; frame++)
            MonoBehaviour.StepFrame();
    }

    public static PersonalBoomboxPlugin LoadPlugin(string gameFolder)
    {
        // These must be set before the plugin is added, because BaseUnityPlugin's constructor
        // builds its .cfg path from ConfigPath and the plugin's GUID.
        Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        return new GameObject("BepInEx_Manager").AddComponent<PersonalBoomboxPlugin>();
    }

    // Scenes are built hidden, then shown, so every Awake runs before any Start.
    public static void OpenMenu()
    {
        var scene = new GameObject("Main Menu");
        scene.SetActive(false);
        GameObject canvas = Child(scene, "Canvas");
        Child(Child(Child(canvas, "MenuContainer"), "MainButtons"), "HostButton");
        Child(canvas, "MenuManager").AddComponent<MenuManager>();
        GameObject network = Child(scene, "NetworkManager");
        network.AddComponent<NetworkManager>();
        network.AddComponent<GameNetworkManager>();
        scene.SetActive(true);
    }

    public static string[] ClickReport()
    {
        // Takes the last active Button found; with none, Last throws InvalidOperationException.
        var button = Object.FindObjectsOfType<Button>(false).Last();
        button.onClick.Invoke();
        // The report is read from the TextMeshProUGUI texts under a Scroll View that is a sibling
        // of the clicked button.
        return button.transform.parent.Find("Scroll View").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
    }

    public static Terminal HostGame()
    {
        // Started before the scene is shown, so IsHost is already true when the patched
        // ConnectClientToPlayerObject runs.
        NetworkManager.Singleton.StartHost();
        var scene = new GameObject("Game");
        scene.SetActive(false);
        Child(scene, "StartOfRound").AddComponent<StartOfRound>().allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var terminal = Child(scene, "Terminal").AddComponent<Terminal>();
        // The game boombox is item 0, the index that the buy and confirm nodes name.
        terminal.buyableItemsList = new[] { GameBoombox(Child(scene, "Prefabs")) };
        TerminalNode buy = Node("You have requested to order boom boxes. Please CONFIRM or DENY.", 0);
        buy.terminalOptions = new[] { new CompatibleNoun(Keyword("confirm"), Node("Ordered boom boxes.", 0)), new CompatibleNoun(Keyword("deny"), Node("Cancelled order.", -1)) };
        TerminalKeyword boombox = Keyword("boombox");
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        // The boombox keyword has no nouns of its own, so the word alone answers nothing.
        terminal.terminalNodes.allKeywords = new[] { Keyword("buy", new CompatibleNoun(boombox, buy)), Keyword("info", new CompatibleNoun(boombox, Node("Plays music.", -1))), boombox };
        var player = Child(scene, "Player").AddComponent<PlayerControllerB>();
        scene.SetActive(true);
        // PluginConfig patches a postfix onto this method, so the host's config sync happens here.
        player.ConnectClientToPlayerObject();
        MonoBehaviour.StepFrame();
        return terminal;
    }

    // A verb and one of its nouns, or after a node with options, one of these.
    public static TerminalNode Answer(Terminal terminal, TerminalNode previous, string line)
    {
        // Splits into at most two parts: "buy boombox" gives buy and boombox, while "info" alone
        // gives one word that then also serves as its own noun.
        string[] words = line.Trim().ToLowerInvariant().Split(new[] { ' ' }, 2);
        CompatibleNoun option = previous?.terminalOptions.FirstOrDefault(o => o.noun.word == words[0]);
        TerminalKeyword verb = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == words[0]);
        // An option of the previous node wins over a verb; e.g. "info boombox" after the buy node
        // matches no option, so the info verb gives "Plays music."
        return option?.result ?? verb?.compatibleNouns.FirstOrDefault(n => n.noun.word == words.Last())?.result;
    }

    private static Item GameBoombox(GameObject prefabs)
    {
        // The parent is made inactive before the prefab is added, so the prefab stays dormant and
        // only instances made from it come alive.
        prefabs.SetActive(false);
        GameObject prefab = Child(prefabs, "BoomboxItem");
        prefab.AddComponent<MeshFilter>().mesh = new Mesh();
        prefab.AddComponent<MeshRenderer>().materials = Enumerable.Range(0, 4).Select(i => new Material(Shader.Find("HDRP/Lit"))).ToArray();
        var script = prefab.AddComponent<BoomboxItem>();
        script.boomboxAudio = prefab.AddComponent<AudioSource>();
        script.insertedBattery = new Battery(false, 1f);
        prefab.AddComponent<NetworkObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        (item.itemName, item.creditsWorth, item.spawnPrefab) = ("Boombox", 60, prefab);
        return item;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    private static TerminalKeyword Keyword(string word, params CompatibleNoun[] nouns)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        (keyword.word, keyword.compatibleNouns) = (word, nouns);
        return keyword;
    }

    private static TerminalNode Node(string text, int buyItemIndex)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        (node.displayText, node.buyItemIndex) = (text, buyItemIndex);
        return node;
    }
}

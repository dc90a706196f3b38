/*
 * Registers a set of Harmony patches that add custom boombox items to the game, driven by shared
 * static lists on the plugin class. Awake creates those lists, registers a default folder as the
 * first read request and loads an asset bundle, while the menu patch starts reading music folders
 * once per process. When a terminal wakes, it clones the vanilla boombox item, prefab settings and
 * buy and info terminal nodes for each finished and valid entry, and the first round start adds
 * the same items to the game's item list. The network manager patch registers prefab copies with
 * Netcode, a menu overlay shows per-boombox feedback, and a coroutine applies synced config values
 * once syncing completes.
 */
using PersonalBoombox.Patches;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace PersonalBoombox
{
    /// <summary>
    /// Plugin entry point whose static Instance, data and requests are read by every patch below,
    /// so Awake must have run before any of them log or read data.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]
    [BepInProcess("Lethal Company.exe")]
    public class PersonalBoomboxPlugin : BaseUnityPlugin
    {
        // Metadata

        private const string modGUID = "GarraRo.PersonalBoombox";
        private const string modName = "Personal Boombox";
        private const string modVersion = "1.5.0";

        /// <summary>
        /// Created with modGUID as its id, which is also the name of the log source made in Awake.
        /// </summary>
        private readonly Harmony harmony = new Harmony(modGUID);

        /// <summary>
        /// Set in Awake; all patches log through Instance.logger.
        /// </summary>
        internal ManualLogSource logger;


        // Data

        public static PersonalBoomboxPlugin Instance { get; private set; }
        /// <summary>
        /// Built in Awake from the BepInEx config file before any patch is applied.
        /// </summary>
        public static PluginConfig MyConfig { get; internal set; }
        /// <summary>
        /// Loaded boombox entries; created empty in Awake and read by the terminal, round-start and
        /// menu patches and by GetBonusReport.
        /// </summary>
        public static List<PBData> data;
        /// <summary>
        /// Folders queued for reading; AddDirectory checks this list through ContainsPath to refuse
        /// duplicates.
        /// </summary>
        public static List<RequestData> requests;


        private void Awake()
        {
            // Only the first plugin component becomes Instance; a later one still gets its own
            // logger but is not stored.
            if (Instance == null)
            {
                Instance = this;
            }
            logger = BepInEx.Logging.Logger.CreateLogSource(modGUID);
            logger.LogInfo("Plugin Personal Boombox has been added!");
            MyConfig = new PluginConfig(base.Config);


            // Patching

            harmony.PatchAll(typeof(TerminalPatch));
            harmony.PatchAll(typeof(StartOfRoundPatch));
            harmony.PatchAll(typeof(GameNetworkManagerPatch));
            harmony.PatchAll(typeof(MenuManagerPatch));
            // PatchAll with a type applies the Harmony-annotated patches declared in that type, so
            // PluginConfig contributes its own patches here.
            harmony.PatchAll(typeof(PluginConfig));


            // Long initialization

            data = new List<PBData>();
            // Both lists must exist before AddDirectory below, because ContainsPath loops over
            // requests and would throw on null.
            requests = new List<RequestData>();


            // Start reading

            Assets.LoadAssetBundle();
            // The default folder is always the first request added.
            AddDirectory(GetLazyPath());
        }

        /// <summary>
        /// Returns the default boombox folder under the BepInEx plugin path; only when the folder
        /// does not exist yet is it created and seeded with the example zip.
        /// </summary>
        public string GetLazyPath()
        {
            string targetPath = Path.Combine(Paths.PluginPath, "Your Own Personal Boomboxes");

            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);

                // Copy over template ZIP
                Instance.logger.LogInfo("Creaing 'Your Own Personal Boomboxes' folder in the plugin directory");
                // Runs only on creation, so an EXAMPLE.zip the user later deletes is not restored
                // while the folder still exists.
                CopyExampleZIP(targetPath);
            }

            return targetPath;
        }
        /// <summary>
        /// Copies EXAMPLE.zip from the folder holding this plugin's dll into the given folder.
        /// </summary>
        public void CopyExampleZIP(string targetPath)
        {
            // Source

            string pathToThisDll = Assembly.GetExecutingAssembly().Location;
            string directoryName = Path.GetDirectoryName(pathToThisDll);
            string source = Path.Combine(directoryName, "EXAMPLE.zip");
            // A missing source is logged and skipped without throwing.
            if (!File.Exists(source))
            {
                Instance.logger.LogError("Tried to copy over EXAMPLE.zip file but could not find it");
                return;
            }


            // Target

            string target = Path.Combine(targetPath, "EXAMPLE.zip");


            // Copy

            File.Copy(source, target);
        }

        /// <summary>
        /// Exact, case-sensitive string match, so "Mods/A" and "Mods/A/" count as different paths.
        /// </summary>
        public static bool ContainsPath(string path)
        {
            foreach(var request in requests)
            {
                if (request.path == path)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Registers the folder that holds the given dll, e.g. ".../plugins/Foo/Foo.dll" gives
        /// ".../plugins/Foo".
        /// </summary>
        public static RequestData AddFromAssemblyDll(string dllPath)
        {
            return AddDirectory(Path.GetDirectoryName(dllPath));
        }
        /// <summary>
        /// Returns the new request so the caller can set its price override fields, or null if the
        /// same path string was already queued, in which case nothing is added.
        /// </summary>
        public static RequestData AddDirectory(string path)
        {
            if(ContainsPath(path))
            {
                Instance.logger.LogWarning("Trying to add boombox data path that's already been added: " + path);
                return null;
            }

            Instance.logger.LogInfo("Adding path to read boombox data from: " + path);

            var request = new RequestData(path);
            requests.Add(request);
            return request;
        }
        /// <summary>
        /// Summary line for the report overlay: red when data is null, yellow when no boombox
        /// loaded or some exceeded the limit, plain text otherwise, checked in that order.
        /// </summary>
        public static string GetBonusReport()
        {
            if (data == null)
                return "Data variable is null. This should literally never happen?!".CreateError();

            else if (data.Count == 0)
                return "No boomboxes were loaded".CreateWarning();

            else
            {
                // A count above zero takes precedence over the all-good message even when other
                // boomboxes loaded fine.
                int exceedCount = Assets.LimitExceedCounter;
                if (exceedCount > 0)
                    return string.Format("Ignored {0} boomboxes as they exceed the limit of {1}", exceedCount, Assets.Limit).CreateWarning();

                else return "Everything seems good";
            }
        }

        #region Structures
        //================================================================
        public class PBData
        {
            #region Core Data
            //----------------------------------------------------------------

            public RequestData request;

            // Internal

            public Feedback feedback;
            /// <summary>
            /// Unity's bool conversion of script is false for a missing or destroyed component, so
            /// this is false until a script exists and reports it has finished loading.
            /// </summary>
            public bool IsFinished => script && script.finishedLoading;
            /// <summary>
            /// Valid only when the script holds at least one audio clip.
            /// </summary>
            public bool IsValid => script && script.AudioClipCount > 0;

            // Basic

            public string name;
            public string prefixName;
            public string boomboxName;
            public string description;
            public int price;
            /// <summary>
            /// The request's override wins when its flag is set, e.g. flag true with value 50 gives
            /// 50 whatever price holds; otherwise price is used.
            /// </summary>
            public int GetPrice => request.overridePriceFlag ? request.overridePriceValue : this.price;

            // Basic Gameplay

            public float volume;

            // Appearance

            public Color color;
            public GameObject prefab;
            public PersonalBoomboxItem script;
            public Sprite icon;
            public Texture2D decal;
            public Vector3 decalScale;

            // Lethal Company

            public Item item;
            /// <summary>
            /// Position of item in the terminal's buyableItemsList, set by AddToTerminal just
            /// before the item is appended.
            /// </summary>
            public int itemIndex;
            /// <summary>
            /// Set after the first AddToTerminalKeywords call so later terminal wakes do not clone
            /// the keyword nodes again.
            /// </summary>
            public bool addedToTerminalKeyword;

            //----------------------------------------------------------------
            #endregion

            #region Feedback
            public class Feedback
            {
                /// <summary>
                /// Free-form messages joined with newlines by GetMainReport.
                /// </summary>
                private List<string> main;
                private List<string> songs;
                public Feedback()
                {
                    main = new List<string>();
                    songs = new List<string>();
                }

                public void AddToMain(string text)
                {
                    main.Add(text);
                }
                public void AddToSongs(string text)
                {
                    songs.Add(text);
                }

                public string GetMainReport()
                {
                    return string.Join("\n", main);
                }
                /// <summary>
                /// Builds a header plus one line per song, e.g. two entries give "2 songs" followed
                /// by both lines; with none it returns only a yellow "Found 0 songs".
                /// </summary>
                public string GetSongsReport()
                {
                    string report = string.Empty;

                    if (songs.Count == 0)
                    {
                        report += "Found 0 songs".CreateWarning();
                        return report;
                    }

                    // Plural suffix for every count except exactly one.
                    string s = songs.Count != 1 ? "s" : string.Empty;
                    report += string.Format("{0} song{1}", songs.Count, s);

                    foreach(var line in songs)
                    {
                        report += '\n' + line;
                    }
                    return report;
                }
            }
            #endregion
        }

        /// <summary>
        /// One queued folder plus an optional price that replaces each entry's own price through
        /// PBData.GetPrice.
        /// </summary>
        public class RequestData
        {
            public string path;

            // Custom Command

            public bool overridePriceFlag;
            public int overridePriceValue;

            /// <summary>
            /// No override by default, so GetPrice falls back to the entry's own price.
            /// </summary>
            public RequestData(string path)
            {
                this.path = path;
                this.overridePriceFlag = false;
                this.overridePriceValue = 0;
            }
            public RequestData(string path, bool overridePrice, int overridePriceValue)
            {
                this.path = path;
                this.overridePriceFlag = overridePrice;
                this.overridePriceValue = overridePriceValue;
            }
        }
        //================================================================
        #endregion
    }

    /// <summary>
    /// Wrap text in color rich-text tags that the TextMeshPro report fields render as yellow or
    /// red.
    /// </summary>
    public static class StringUtilities
    {
        public static string CreateWarning(this string text) => "<color=yellow>" + text + "</color>";
        public static string CreateError(this string text) => "<color=red>" + text + "</color>";
    }

    /// <summary>
    /// Persistent MonoBehaviour that lets static code such as the terminal patch start coroutines.
    /// </summary>
    public class MyOwnCoroutine : MonoBehaviour
    {
        private static MyOwnCoroutine _Instance;

        public static MyOwnCoroutine Instance
        {
            get
            {
                // Unity's null check is also true after the object has been destroyed, in which
                // case a new host object is created.
                if(_Instance == null)
                {
                    var handler = new GameObject("My Own Coroutine");
                    _Instance = handler.AddComponent<MyOwnCoroutine>();
                    // Keeps the host alive across scene loads so running coroutines are not
                    // stopped.
                    DontDestroyOnLoad(handler);
                }

                return _Instance;
            }
        }
        public static Coroutine AddCoroutine(IEnumerator c) => Instance.StartCoroutine(c);
    }
}

namespace PersonalBoombox.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal class GameNetworkManagerPatch
    {
        /// <summary>
        /// Postfix on Start, so the NetworkManager component on the same object exists when prefabs
        /// are added.
        /// </summary>
        [HarmonyPatch("Start"), HarmonyPostfix]
        public static void StartPatch(ref GameNetworkManager __instance)
        {
            PersonalBoomboxPlugin.Instance.logger.LogInfo("Adding personal boomboxes to network list");

            NetworkManager networkManager = __instance.GetComponent<NetworkManager>();

            // Each prefab copy is registered so Netcode can spawn it over the network.
            foreach (var prefab in Assets.prefabCopies)
            {
                networkManager.AddNetworkPrefab(prefab);
            }
        }
    }

    [HarmonyPatch(typeof(MenuManager))]
    internal class MenuManagerPatch
    {
        /// <summary>
        /// Guards LoadMusicFolders so it runs on the first menu Awake only.
        /// </summary>
        public static bool done;

        public static GameObject contentGameObject;
        public static Transform contentParent;
        public static GameObject blockPrefab;
        public static GameObject spacingPrefab;
        public static TMPro.TextMeshProUGUI errorsTextMesh;

        /// <summary>
        /// Reset whenever a new overlay is created, so each new canvas builds its report once.
        /// </summary>
        public static bool loadedReport;

        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void AwakePatch(ref MenuManager __instance)
        {
            // The overlay is added on every menu Awake because each one instantiates a new canvas,
            // while music loading below happens only once.
            AddReportDisplay(ref __instance);

            if (done)
                return;

            done = true;
            Assets.LoadMusicFolders();
        }

        /// <summary>
        /// Instantiates the report canvas and caches its parts in the static fields; any missing
        /// child throws, the exception is swallowed, and the fields keep whatever they held before.
        /// </summary>
        private static void AddReportDisplay(ref MenuManager __instance)
        {
            try
            {
                var menuParent = __instance.transform.parent;
                var mainButtonsParent = menuParent.Find("MenuContainer").Find("MainButtons");
                GameObject hostButton = mainButtonsParent.Find("HostButton").gameObject;

                GameObject reference = GameObject.Instantiate(Assets.canvasPrefab);
                Button button = reference.transform.Find("Button").GetComponent<Button>();

                // Clears listeners that came with the prefab so the button only toggles the
                // report.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(ToggleReportDisplay);

                // Ties the button's visibility to the main menu host button, checked every frame
                // by CanvasUpdateButtonVisibility.
                var visibility = reference.AddComponent<CanvasUpdateButtonVisibility>();
                visibility.button = button.gameObject;
                visibility.mainMenuTarget = hostButton;

                contentGameObject = reference.transform.Find("Scroll View").gameObject;
                contentParent = reference.transform.Find("Scroll View/Viewport/Content");
                blockPrefab = contentParent.Find("Block").gameObject;
                spacingPrefab = contentParent.Find("Divider").gameObject;
                errorsTextMesh = contentParent.Find("Errors").GetComponent<TMPro.TextMeshProUGUI>();
                // Block and divider act as hidden templates; SetupReportDisplay activates its
                // clones.
                blockPrefab.SetActive(false);
                spacingPrefab.SetActive(false);

                loadedReport = false;

            } catch {
                return;
            }
        }

        private static void ToggleReportDisplay()
        {
            bool state = !contentGameObject.activeSelf;

            if (state)
            {
                // While boomboxes are still loading, only a waiting message is shown and
                // loadedReport stays false, so a later click builds the full report.
                if(Assets.BoomboxesLoading > 0)
                {
                    errorsTextMesh.text = string.Format("{0} boomboxes still loading... Please refresh this display in a moment", Assets.BoomboxesLoading);
                    contentGameObject.SetActive(true);
                    return;
                }

                // Blocks are built once per canvas; later toggles just show the existing content.
                if(loadedReport == false)
                {
                    SetupReportDisplay();
                    loadedReport = true;
                }
                contentGameObject.SetActive(true);
            }
            else
            {
                contentGameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Adds one block and one divider per entry in data, then the summary text.
        /// </summary>
        private static void SetupReportDisplay()
        {
            foreach(var boombox in PersonalBoomboxPlugin.data)
            {
                var ui = GameObject.Instantiate(blockPrefab, contentParent);
                var transform = ui.transform;
                // Title format, e.g. prefix "PB" and name "Rock" give "[PB] Rock".
                transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text = "[" + boombox.prefixName + "] " + boombox.name;
                var container = transform.Find("Icon Area");
                container.Find("Icon").GetComponent<Image>().sprite = boombox.icon;
                container.Find("Text 1").GetComponent<TMPro.TextMeshProUGUI>().text = boombox.feedback.GetSongsReport();

                var decal = container.Find("Decal");
                // The decal image is hidden when the entry has no decal texture, otherwise shown
                // with the entry's scale.
                if (boombox.decal == null)
                {
                    decal.gameObject.SetActive(false);
                }
                else
                {
                    var asRawImage = decal.GetComponent<RawImage>();
                    asRawImage.texture = boombox.decal;
                    asRawImage.transform.localScale = boombox.decalScale;
                }

                transform.Find("Errors").GetComponent<TMPro.TextMeshProUGUI>().text = boombox.feedback.GetMainReport();

                ui.SetActive(true);

                var spacing = GameObject.Instantiate(spacingPrefab, contentParent);
                spacing.SetActive(true);
            }

            errorsTextMesh.text = PersonalBoomboxPlugin.GetBonusReport();
            // Moves the summary text below all blocks just added to the content parent.
            errorsTextMesh.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Called every frame by CanvasUpdateButtonVisibility, so it must tolerate a canvas that
        /// was never set up.
        /// </summary>
        public static void SetContentDisplay(bool state)
        {
            if (contentGameObject == null)
                return;
            
            contentGameObject.SetActive(state);
        }

        /// <summary>
        /// Logs a transform tree with one space of indent per depth, adding the sorting order in
        /// brackets for any Canvas.
        /// </summary>
        private static void PrintTransforms(Transform parent, int depth)
        {
            string prefix = new string(' ', depth);
            var canvas = parent.GetComponent<Canvas>();
            string extra = canvas ? string.Format(" ({0})", canvas.sortingOrder) : string.Empty;

            PersonalBoomboxPlugin.Instance.logger.LogInfo(prefix + parent.name + extra);

            foreach(Transform t in parent)
            {
                PrintTransforms(t, depth + 1);
            }
        }
    }

    public class CanvasUpdateButtonVisibility : MonoBehaviour
    {
        public GameObject mainMenuTarget;
        public GameObject button;

        public void LateUpdate()
        {
            if (mainMenuTarget == null)
                return;

            // The button is visible only while the host button is active in the hierarchy;
            // otherwise the button hides and any open report closes.
            if (mainMenuTarget.activeInHierarchy)
            {
                button.SetActive(true);
                return;
            }

            button.SetActive(false);
            MenuManagerPatch.SetContentDisplay(false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal class StartOfRoundPatch
    {
        public static bool done;

        /// <summary>
        /// Prefix, so the items are in allItemsList before the original Start runs.
        /// </summary>
        [HarmonyPatch("Start"), HarmonyPrefix]
        public static void StartPatch(ref StartOfRound __instance)
        {
            // Only the first StartOfRound.Start adds items; later calls return at once.
            if (done)
                return;

            done = true;
            PersonalBoomboxPlugin.Instance.logger.LogInfo("Adding personal boomboxes to items list");

            foreach (var boombox in PersonalBoomboxPlugin.data)
            {
                // Only entries that finished loading and have clips are added, matching the
                // terminal's rule.
                if (boombox.IsFinished && boombox.IsValid)
                {
                    __instance.allItemsList.itemsList.Add(boombox.item);
                }
            }
        }
    }

    /// <summary>
    /// The static fields cache the vanilla boombox item, its prefab parts and the buy/info terminal
    /// templates, filled lazily on first need and reused for every custom boombox.
    /// </summary>
    [HarmonyPatch(typeof(Terminal))]
    internal class TerminalPatch
    {
        public static Item boomboxItem;
        public static GameObject boomboxPrefab;
        public static MeshFilter boomboxMeshFilter;
        public static MeshRenderer boomboxMeshRenderer;
        public static AudioSource boomboxAudioSource;
        public static BoomboxItem boomboxScript;
        public static TerminalKeyword buyKeyword;
        public static TerminalKeyword infoKeyword;
        public static CompatibleNoun buyNoun;
        public static CompatibleNoun infoNoun;
        /// <summary>
        /// Shared counter appended to every cloned keyword and node name.
        /// </summary>
        public static int copyTerminalNodeId;

        /// <summary>
        /// For each Terminal Awake, adds valid entries to the store, logs the rest, creates the
        /// volume canvas and starts waiting for synced config.
        /// </summary>
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void AwakePatch(ref Terminal __instance)
        {
            foreach(var element in PersonalBoomboxPlugin.data)
            {
                if (element.IsFinished && element.IsValid)
                {
                    AddToTerminal(ref __instance, element);
                }
                else
                {
                    // A null script fails both checks, so both messages are logged for it.
                    if (!element.IsFinished)
                    {
                        PersonalBoomboxPlugin.Instance.logger.LogError(element.boomboxName + " has no script initialized or it is not done loading music");
                    }

                    if (!element.IsValid)
                    {
                        PersonalBoomboxPlugin.Instance.logger.LogError(element.boomboxName + " has no script initialized or it has no loaded music");
                    }
                }
            }

            // Initialize Value Canvas

            GameObject.Instantiate(Assets.volumeControlCanvasPrefab);

            // Networked Config Setter

            MyOwnCoroutine.Instance.StartCoroutine(UpdateNetworkConfig());
        }

        /// <summary>
        /// Builds the item once, then appends it to this terminal's buyableItemsList on every call;
        /// keyword nodes are cloned only on the first call.
        /// </summary>
        private static void AddToTerminal(ref Terminal __instance, PersonalBoomboxPlugin.PBData data)
        {
            PersonalBoomboxPlugin.Instance.logger.LogInfo("Adding " + data.boomboxName + " to terminal");

            // An entry's item survives later terminal wakes, so the prefab setup happens once per
            // entry.
            if (data.item == null)
                SetupPrefab(ref __instance, data);

            // Add To Store

            List<Item> terminalItems = __instance.buyableItemsList.ToList();

            // Add To Terminal Keywords
            // Important, this value must be before adding to the list

            data.itemIndex = terminalItems.Count;

            // itemIndex was set to the count before adding, e.g. 12 existing items gives index 12,
            // the slot this item takes after Add.
            terminalItems.Add(data.item);
            // The array is replaced, since a C# array cannot grow in place.
            __instance.buyableItemsList = terminalItems.ToArray();

            if (!data.addedToTerminalKeyword)
            {
                AddToTerminalKeywords(ref __instance, data);
                data.addedToTerminalKeyword = true;
            }
        }

        /// <summary>
        /// Clones the vanilla boombox Item for the entry and copies looks, audio and battery
        /// settings from the vanilla prefab onto the entry's own prefab.
        /// </summary>
        private static void SetupPrefab(ref Terminal __instance, PersonalBoomboxPlugin.PBData data)
        {
            if (boomboxItem == null)
                InitializePrefab(ref __instance);

            // Create Item

            Item item = GameObject.Instantiate(boomboxItem);
            GameObject prefab = data.prefab;
            PersonalBoomboxItem script = data.script;

            // Price is read once here, so it reflects any request override set before the first
            // terminal wake.
            item.creditsWorth = data.GetPrice;
            item.spawnPrefab = prefab;
            item.itemName = data.boomboxName;
            item.itemIcon = data.icon;
            data.item = item;

            // Prefab Space

            prefab.tag = boomboxPrefab.tag;
            // Tag and layer are copied from the vanilla boombox prefab.
            prefab.layer = boomboxPrefab.layer;

            var meshFilter = prefab.GetComponent<MeshFilter>();
            meshFilter.mesh = boomboxMeshFilter.mesh;

            var meshRenderer = prefab.GetComponent<MeshRenderer>();
            // Materials come from the vanilla renderer; slot 3 then takes the entry colour and
            // slot 1 a darker shade.
            meshRenderer.materials = boomboxMeshRenderer.materials;
            meshRenderer.materials[3].color = data.color;
            meshRenderer.materials[1].color = Darker(data.color);

            // Audio

            var audioSource = prefab.GetComponent<AudioSource>();
            // Volume comes from the entry, while the mixer group and the four custom curves below
            // come from the vanilla boombox so mixing and falloff match.
            audioSource.volume = data.volume;
            audioSource.outputAudioMixerGroup = boomboxAudioSource.outputAudioMixerGroup;

            audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, boomboxAudioSource.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            audioSource.SetCustomCurve(AudioSourceCurveType.SpatialBlend, boomboxAudioSource.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
            audioSource.SetCustomCurve(AudioSourceCurveType.Spread, boomboxAudioSource.GetCustomCurve(AudioSourceCurveType.Spread));
            audioSource.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, boomboxAudioSource.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix));

            // Decal

            if (data.decal)
            {
                // The first child of the prefab holds the decal renderer.
                var decal = prefab.transform.GetChild(0).gameObject;
                var r = decal.GetComponent<MeshRenderer>();
                var m = r.material;
                m.mainTexture = data.decal;
                r.material = m;
                // Component-wise scale, e.g. local scale (1,1,1) times decalScale (2,1,0.5) gives
                // (2,1,0.5).
                decal.transform.localScale = Vector3.Scale(decal.transform.localScale, data.decalScale);
                decal.SetActive(true);
            }

            // Script

            script.stopAudios = boomboxScript.stopAudios;
            // A new Battery with the vanilla charge, rather than the vanilla battery object
            // itself.
            script.insertedBattery = new Battery(false, boomboxScript.insertedBattery.charge);
            script.itemProperties = item;
        }
        /// <summary>
        /// Scales red, green and blue by 0.9 and forces alpha to 1, e.g. (1, 0.5, 0) becomes (0.9,
        /// 0.45, 0).
        /// </summary>
        private static Color Darker(Color c) => new Color(c.r * 0.9f, c.g * 0.9f, c.b * 0.9f, 1f);

        /// <summary>
        /// Finds the first store item whose name is "boombox" in any case and caches its prefab and
        /// components as templates; if none is found it logs an error and leaves the cache empty.
        /// </summary>
        private static void InitializePrefab(ref Terminal __instance)
        {
            // Get Boombox Reference

            List<Item> terminalItems = __instance.buyableItemsList.ToList();

            int targetIndex = -1;
            for (int i = 0; i < terminalItems.Count; i++)
            {
                var item = terminalItems[i];
                if (item.itemName.ToLowerInvariant() == "boombox")
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex == -1)
            {
                PersonalBoomboxPlugin.Instance.logger.LogError("Items has no boomerbox item to copy from");
                return;
            }

            boomboxItem = terminalItems[targetIndex];
            boomboxPrefab = boomboxItem.spawnPrefab;
            boomboxMeshFilter = boomboxPrefab.GetComponent<MeshFilter>();
            boomboxMeshRenderer = boomboxPrefab.GetComponent<MeshRenderer>();
            boomboxAudioSource = boomboxPrefab.GetComponent<AudioSource>();
            boomboxScript = boomboxPrefab.GetComponent<BoomboxItem>();
        }

        /// <summary>
        /// Clones the vanilla buy entry for the boombox into a new keyword and nodes, points them
        /// at this entry's item index, and registers the keyword with the buy and info verbs and
        /// the terminal's keyword list.
        /// </summary>
        private static void AddToTerminalKeywords(ref Terminal __instance, PersonalBoomboxPlugin.PBData data)
        {
            if (buyKeyword == null)
                InitializeKeyword(ref __instance);

            // Actual Data

            string lowerName = data.boomboxName.ToLowerInvariant();
            string normalName = data.boomboxName;

            // Purchase nodes

            CompatibleNoun noun = CopyNoun(buyNoun);

            // The cloned keyword becomes the word typed after "buy" or "info", the lowercased
            // boombox name.
            TerminalKeyword keyword = noun.noun;
            keyword.word = lowerName;

            TerminalNode parent = noun.result;
            parent.buyItemIndex = data.itemIndex;
            // The text changes only where the template contains "boom boxes", which gains the
            // boombox name in front.
            parent.displayText = parent.displayText.Replace("boom boxes", normalName + " boom boxes");
            // Options are deep-copied so editing the confirm node below leaves the vanilla nodes
            // untouched.
            parent.terminalOptions = CopyNouns(parent.terminalOptions);

            TerminalNode confirmNode = FindNodeWithConfirm(parent.terminalOptions);
            confirmNode.buyItemIndex = data.itemIndex;
            confirmNode.displayText = confirmNode.displayText.Replace("boom boxes", normalName + " boom boxes");

            // Info nodes

            List<CompatibleNoun> buyCompatibles = buyKeyword.compatibleNouns.ToList();
            List<CompatibleNoun> infoCompatibles = infoKeyword.compatibleNouns.ToList();
            List<TerminalKeyword> allKeywords = __instance.terminalNodes.allKeywords.ToList();

            buyCompatibles.Add(noun);
            buyKeyword.compatibleNouns = buyCompatibles.ToArray();

            // The info entry reuses the same keyword object as the buy entry, with a cloned info
            // node showing the description.
            CompatibleNoun infoCompatible = new CompatibleNoun(noun.noun, CopyTerminalNode(infoNoun.result));
            infoCompatible.result.displayText = '\n' + data.description + "\n\n";

            infoCompatibles.Add(infoCompatible);
            infoKeyword.compatibleNouns = infoCompatibles.ToArray();

            // Do this at the end

            allKeywords.Add(keyword);
            // The new keyword is registered last, after both verb lists already refer to it.
            __instance.terminalNodes.allKeywords = allKeywords.ToArray();
        }
        /// <summary>
        /// Looks up the vanilla "buy" and "info" verbs and their "boombox" nouns, which serve as
        /// templates for every custom boombox.
        /// </summary>
        private static void InitializeKeyword(ref Terminal __instance)
        {
            TerminalKeyword[] keywords = __instance.terminalNodes.allKeywords;

            buyKeyword = keywords.FirstOrDefault(a => a.word == "buy");
            infoKeyword = keywords.FirstOrDefault(a => a.word == "info");
            buyNoun = buyKeyword.compatibleNouns.First(b => b.noun.word == "boombox");
            infoNoun = infoKeyword.compatibleNouns.First(b => b.noun.word == "boombox");
        }

        private static TerminalKeyword CopyTerminalKeyword(TerminalKeyword target)
        {
            var keyword = GameObject.Instantiate(target);
            // The name gains the shared counter, e.g. a keyword named "Boombox" cloned third
            // becomes "Boombox 3".
            keyword.name = string.Format("{0} {1}", keyword.name, ++copyTerminalNodeId);
            return keyword;
        }
        private static TerminalNode CopyTerminalNode(TerminalNode target)
        {
            var node = GameObject.Instantiate(target);
            node.name = string.Format("{0} {1}", node.name, ++copyTerminalNodeId);
            return node;
        }
        private static CompatibleNoun CopyNoun(CompatibleNoun target)
        {
            return new CompatibleNoun(CopyTerminalKeyword(target.noun), CopyTerminalNode(target.result));
        }
        /// <summary>
        /// Deep-copies every noun, so each keyword and result node in the array is a fresh clone.
        /// </summary>
        private static CompatibleNoun[] CopyNouns(CompatibleNoun[] target)
        {
            CompatibleNoun[] nouns = new CompatibleNoun[target.Length];

            for (int i = 0; i < target.Length; i++)
            {
                nouns[i] = CopyNoun(target[i]);
            }

            return nouns;
        }

        /// <summary>
        /// Returns the result of the first noun whose word is "confirm" in any case, or null if
        /// there is none.
        /// </summary>
        private static TerminalNode FindNodeWithConfirm(CompatibleNoun[] nouns)
        {
            foreach(var noun in nouns)
            {
                if (noun.noun.word.ToLowerInvariant() == "confirm")
                {
                    return noun.result;
                }
            }

            return null;
        }

        /// <summary>
        /// Polls once per frame until the config has synced, then applies the synced battery usage
        /// and pocket-play setting to every entry that has an item.
        /// </summary>
        private static IEnumerator UpdateNetworkConfig()
        {
            while (!SyncedInstance<PluginConfig>.Synced)
                yield return null;

            int batteryValue = SyncedInstance<PluginConfig>.Instance.batteryValue;
            bool pocketValue = SyncedInstance<PluginConfig>.Instance.pocketCarryValue;
            // Entries without an item were never set up by the terminal, so they are skipped.
            foreach(var boombox in PersonalBoomboxPlugin.data.Where(b => b.item != null))
            {
                // Item
                boombox.item.batteryUsage = batteryValue;

                // Script
                boombox.prefab.GetComponent<PersonalBoomboxItem>().continuePlayingOnPocket = pocketValue;
            }

            PersonalBoomboxPlugin.Instance.logger.LogInfo("Set networked config values");
        }
    }
}

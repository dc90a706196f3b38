/*
 * Loads the mod's asset bundle, then turns each zip in each requested music folder into one
 * boombox. Each boombox gets a PBData entry in PersonalBoomboxPlugin.data, a dormant prefab copy
 * with a network hash taken from its name, the settings, icon and decal read from its zip, and
 * songs extracted to a temporary folder. Its songs then load as AudioClips in a coroutine per
 * boombox, and BoomboxesLoading counts the coroutines not yet finished. LoadAssetBundle has to run
 * first, since CreatePrefab clones templatePrefab and adds to prefabCopies. Problems in a zip
 * become messages in that boombox's feedback instead of stopping the load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using PBData = PersonalBoombox.PersonalBoomboxPlugin.PBData;

namespace PersonalBoombox
{
    public static class Assets
    {
        // Bundle

        public static GameObject canvasPrefab;
        public static GameObject volumeControlCanvasPrefab;
        public static GameObject templatePrefab;


        // Boomboxes

        public const int Limit = 15;
        /// <summary>
        /// Counts zips skipped because Limit boomboxes already exist; once 15 are loaded, every
        /// further zip adds one.
        /// </summary>
        public static int LimitExceedCounter;
        public static int BoomboxesLoading;
        /// <summary>
        /// Every dormant prefab made by CreatePrefab, in load order; LoadAssetBundle starts it
        /// empty.
        /// </summary>
        public static List<GameObject> prefabCopies;
        private static GameObject prefabParent;

        /// <summary>
        /// The keys are lowercase, so extensions are lowercased before lookup; only zip entries
        /// with these extensions are extracted as songs.
        /// </summary>
        private static readonly Dictionary<string, AudioType> audioTypes = new Dictionary<string, AudioType>
        {
            { ".mp3", AudioType.MPEG },
            { ".ogg", AudioType.OGGVORBIS },
            { ".wav", AudioType.WAV },
        };


        public static void LoadAssetBundle()
        {
            // The bundle file named personalboombox is expected beside the plugin's own assembly.
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "personalboombox"));

            canvasPrefab = bundle.LoadAsset<GameObject>("Report Canvas");
            volumeControlCanvasPrefab = bundle.LoadAsset<GameObject>("Volume Control Canvas");
            templatePrefab = bundle.LoadAsset<GameObject>("Personal Boombox");
            prefabCopies = new List<GameObject>();
        }

        // Each zip at the top of a requested folder is one boombox, up to the limit.
        public static void LoadMusicFolders()
        {
            foreach (var request in PersonalBoomboxPlugin.requests)
            {
                if (!Directory.Exists(request.path))
                {
                    PersonalBoomboxPlugin.Instance.logger.LogWarning("No such folder: " + request.path);
                    continue;
                }

                // Ordinal order makes the choice of zips kept under the limit independent of
                // culture and of the order the file system lists them in.
                foreach (string zipPath in Directory.GetFiles(request.path, "*.zip").OrderBy(p => p, StringComparer.Ordinal))
                {
                    // The count covers all folders, so the limit is shared: a later folder adds
                    // nothing once earlier ones have filled it.
                    if (PersonalBoomboxPlugin.data.Count >= Limit)
                        LimitExceedCounter++;
                    else
                        LoadBoombox(request, zipPath);
                }
            }
        }

        private static void LoadBoombox(PersonalBoomboxPlugin.RequestData request, string zipPath)
        {
            // prefixName is the last name of the request folder; trailing slashes are trimmed
            // first, so "music/" gives music and not an empty name.
            var data = new PBData
            {
                request = request,
                feedback = new PBData.Feedback(),
                name = Path.GetFileNameWithoutExtension(zipPath),
                prefixName = Path.GetFileName(request.path.TrimEnd('/', '\\')),
                price = 60,
                volume = 1f,
                color = Color.white,
                decalScale = Vector3.one,
            };
            data.boomboxName = data.name;
            // The entry and its prefab exist before the zip is opened, so an unreadable zip still
            // yields a boombox that counts toward Limit.
            PersonalBoomboxPlugin.data.Add(data);
            CreatePrefab(data);

            var songs = new List<string>();
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    ReadSettings(data, archive.GetEntry("settings.txt"));

                    Texture2D icon = ReadImage(data, archive, "icon", true);
                    if (icon)
                        data.icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
                    data.decal = ReadImage(data, archive, "decal", false);

                    string folder = Path.Combine(Path.GetTempPath(), "PersonalBoombox", data.prefixName, data.name);
                    // Entries in any folder of the zip qualify, matched on the lowercased
                    // extension of the file name alone.
                    foreach (var entry in archive.Entries.Where(e => audioTypes.ContainsKey(Path.GetExtension(e.Name).ToLowerInvariant())))
                    {
                        // Each song gets a numbered subfolder, e.g. the second goes to
                        // .../1/song.mp3, so entries with the same file name from different zip
                        // folders do not overwrite each other.
                        string song = Path.Combine(folder, songs.Count.ToString(), entry.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(song));
                        entry.ExtractToFile(song, true);
                        songs.Add(song);
                    }
                }
            }
            catch (InvalidDataException e)
            {
                // An invalid zip becomes an error in the feedback; songs extracted before the
                // failure are still loaded.
                data.feedback.AddToMain(("Could not read the zip: " + e.Message).CreateError());
            }

            // This is raised even when the zip failed, and LoadSongs always lowers it again after
            // going through whatever songs were kept.
            BoomboxesLoading++;
            MyOwnCoroutine.AddCoroutine(LoadSongs(data, songs));
        }

        // A dormant copy under an inactive parent: only the game's spawns of it come alive.
        private static void CreatePrefab(PBData data)
        {
            // The shared parent is made once, inactive so that its copies never run, and kept
            // across scene loads.
            if (!prefabParent)
            {
                prefabParent = new GameObject("Personal Boombox Prefabs");
                prefabParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabParent);
            }

            GameObject prefab = UnityEngine.Object.Instantiate(templatePrefab, prefabParent.transform);
            prefab.name = "Personal Boombox " + data.prefixName + "/" + data.name;

            // Derived from the names, so host and clients with the same boomboxes agree.
            uint hash = BitConverter.ToUInt32(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(prefab.name)), 0);
            // The hash is the first four bytes of the MD5 of the prefab name, in BitConverter's
            // byte order, written by reflection into NetworkObject's non-public field.
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(prefab.GetComponent<NetworkObject>(), hash);

            data.prefab = prefab;
            data.script = prefab.GetComponent<PersonalBoomboxItem>();
            data.script.boomboxAudio = prefab.GetComponent<AudioSource>();
            prefabCopies.Add(prefab);
        }

        private static void ReadSettings(PBData data, ZipArchiveEntry entry)
        {
            if (entry == null)
            {
                data.feedback.AddToMain("No settings.txt found".CreateWarning());
                return;
            }

            using (var reader = new StreamReader(entry.Open()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                        continue;

                    int split = line.IndexOf('=');
                    // The key is the text before the first '=', trimmed and lowercased, and the
                    // value is the rest. A line without '=' is all key with an empty value. E.g.
                    // "Decal Scale = 1, 2.5, 1" gives the key decal scale and the numbers 1, 2.5
                    // and 1.
                    string key = (split < 0 ? line : line.Substring(0, split)).Trim().ToLowerInvariant();
                    string value = split < 0 ? string.Empty : line.Substring(split + 1).Trim();
                    // Each comma piece is parsed with the invariant culture, so '.' is the decimal
                    // sign; a piece that fails becomes NaN, which the volume and decal scale
                    // checks reject.
                    float[] numbers = value.Split(',').Select(n => float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
                    bool valid = true;
                    switch (key)
                    {
                        case "name":
                            data.boomboxName = value;
                            break;
                        case "description":
                            data.description = value;
                            break;
                        case "price":
                            // NumberStyles.None allows digits only, so "-5", "+5" or "1,000" fail
                            // and the price stays 60 or its earlier value.
                            valid = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int price);
                            data.price = valid ? price : data.price;
                            break;
                        case "volume":
                            valid = numbers.Length == 1 && !float.IsNaN(numbers[0]);
                            data.volume = valid ? numbers[0] : data.volume;
                            break;
                        case "color":
                            valid = ColorUtility.TryParseHtmlString(value, out Color color);
                            data.color = valid ? color : data.color;
                            break;
                        case "decal scale":
                            valid = numbers.Length == 3 && !numbers.Any(float.IsNaN);
                            data.decalScale = valid ? new Vector3(numbers[0], numbers[1], numbers[2]) : data.decalScale;
                            break;
                        default:
                            // An unknown key gives a warning but leaves valid true, so no second
                            // error follows.
                            data.feedback.AddToMain(("Unknown setting '" + key + "'").CreateWarning());
                            break;
                    }

                    // A failed value keeps the earlier value and adds an error.
                    if (!valid)
                        data.feedback.AddToMain(("Could not read " + key + " '" + value + "'").CreateError());
                }
            }
        }

        // Reads "name.png" or "name.jpg" from the top of the zip.
        private static Texture2D ReadImage(PBData data, ZipArchive archive, string name, bool required)
        {
            // Requiring FullName to equal Name keeps the search to top-level entries; only the
            // lowercased base name is compared, so the first top-level entry with that name and
            // any extension is the one tried.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName == e.Name && Path.GetFileNameWithoutExtension(e.Name).ToLowerInvariant() == name);
            if (entry == null)
            {
                if (required)
                    data.feedback.AddToMain(("No " + name + ".png or " + name + ".jpg found").CreateError());
                return null;
            }

            // The 2x2 size is only a start; LoadImage resizes the texture to the image.
            var texture = new Texture2D(2, 2);
            using (var stream = new MemoryStream())
            {
                entry.Open().CopyTo(stream);
                if (texture.LoadImage(stream.ToArray()))
                    return texture;
            }

            data.feedback.AddToMain(("Could not read " + entry.Name).CreateError());
            return null;
        }

        private static IEnumerator LoadSongs(PBData data, List<string> songs)
        {
            foreach (string song in songs)
            {
                string songName = Path.GetFileNameWithoutExtension(song);
                // The AudioType comes from the same extension table that picked the entry during
                // extraction.
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + song, audioTypes[Path.GetExtension(song).ToLowerInvariant()]))
                {
                    yield return request.SendWebRequest();

                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        clip.name = songName;
                        data.script.AddAudioClip(clip);
                        data.feedback.AddToSongs(songName);
                    }
                    else
                    {
                        // A failed song is reported and skipped, and the rest still load one at a
                        // time.
                        data.feedback.AddToSongs(("Could not load " + songName + ": " + request.error).CreateError());
                    }
                }
            }

            // Set after every song was tried, even when none loaded.
            data.script.finishedLoading = true;
            BoomboxesLoading--;
        }
    }
}

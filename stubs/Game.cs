// Stand-in for the game's classes that the mod patches and uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDisconnect() { }
}

public class MenuManager : MonoBehaviour
{
    private void Awake() { }
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public AllItemsList allItemsList;

    private void Start() { }
}

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public float batteryUsage;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public int buyItemIndex = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public TerminalNodesList terminalNodes;

    private void Awake() { }
}

public class Battery
{
    public float charge;

    /// <summary>
    /// isEmpty is ignored in this stub; the game's Battery also stores it as its empty flag.
    /// </summary>
    public Battery(bool isEmpty, float newCharge) => charge = newCharge;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void PocketItem() { }
}

// Used, it plays a random song of its musicAudios; used again or pocketed, it stops.
public class BoomboxItem : GrabbableObject
{
    private static readonly System.Random random = new System.Random();
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios = new AudioClip[0];
    public AudioClip[] stopAudios = new AudioClip[0];
    public bool isPlayingMusic;

    public override void ItemActivate(bool used, bool buttonDown = true) => StartMusic(used);
    public override void PocketItem()
    {
        StartMusic(false);
        base.PocketItem();
    }

    public void StartMusic(bool startMusic)
    {
        if (startMusic && musicAudios.Length > 0)
        {
            boomboxAudio.clip = musicAudios[random.Next(musicAudios.Length)];
            boomboxAudio.Play();
        }
        else
        {
            boomboxAudio.Stop();
        }
        isPlayingMusic = boomboxAudio.isPlaying;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        /// <summary>
        /// Does nothing in this stub, unlike the game, where it connects the local client to its
        /// player object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { }
    }
}

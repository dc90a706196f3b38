/*
 * Keeps two settings read from the config file, the seconds a full battery plays and whether a
 * pocketed boombox keeps playing, and makes every player use the host's values. When the local
 * player connects, the host registers a request handler and uses its own values. A client sends an
 * empty request and swaps in the host's values when the reply arrives. Leaving the game reverts to
 * the local values, and the constructor must run before any connection because it sets Default.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace PersonalBoombox
{
    // The local values, the values in use, and whether these are the host's.
    public class SyncedInstance<T> where T : SyncedInstance<T>
    {
        /// <summary>
        /// Default holds the local values and Instance the ones in use; Synced is true after
        /// SyncInstance and false after RevertSync.
        /// </summary>
        public static T Default { get; protected set; }
        public static T Instance { get; private set; }
        public static bool Synced { get; internal set; }

        internal static void SyncInstance(T instance)
        {
            Instance = instance;
            Synced = true;
        }

        internal static void RevertSync()
        {
            Instance = Default;
            Synced = false;
        }
    }

    [HarmonyPatch]
    public class PluginConfig : SyncedInstance<PluginConfig>
    {
        private const string RequestMessage = "PersonalBoombox_OnRequestConfigSync";
        private const string ReceiveMessage = "PersonalBoombox_OnReceiveConfigSync";

        public int batteryValue;
        public bool pocketCarryValue;

        public PluginConfig(ConfigFile config)
        {
            Default = this;
            RevertSync();
            batteryValue = config.Bind("General", "Battery Usage", 600, "Seconds that a full battery plays.").Value;
            pocketCarryValue = config.Bind("General", "Play In Pocket", false, "Whether a pocketed boombox keeps playing.").Value;
        }

        // Network

        [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject"), HarmonyPostfix]
        public static void InitializeLocalPlayer()
        {
            CustomMessagingManager messaging = NetworkManager.Singleton.CustomMessagingManager;

            // The host uses its own values and answers the clients' requests.
            if (NetworkManager.Singleton.IsHost)
            {
                messaging.RegisterNamedMessageHandler(RequestMessage, OnRequestSync);
                SyncInstance(Default);
                return;
            }

            // Until the host replies, Synced is false and Instance keeps the values it had.
            Synced = false;
            messaging.RegisterNamedMessageHandler(ReceiveMessage, OnReceiveSync);
            using (var writer = new FastBufferWriter(0, Allocator.Temp))
                messaging.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer);
        }

        private static void OnRequestSync(ulong clientId, FastBufferReader reader)
        {
            // Five bytes, the int and then the bool; OnReceiveSync must read them in this same
            // order.
            using (var writer = new FastBufferWriter(sizeof(int) + sizeof(bool), Allocator.Temp))
            {
                writer.WriteValueSafe(Instance.batteryValue);
                writer.WriteValueSafe(Instance.pocketCarryValue);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(ReceiveMessage, clientId, writer, NetworkDelivery.Reliable);
            }
        }

        private static void OnReceiveSync(ulong hostId, FastBufferReader reader)
        {
            // Starts from a copy of the local values, so fields the message does not carry stay
            // local.
            var config = (PluginConfig)Default.MemberwiseClone();
            reader.ReadValueSafe(out config.batteryValue);
            reader.ReadValueSafe(out config.pocketCarryValue);
            SyncInstance(config);
        }

        [HarmonyPatch(typeof(GameNetworkManager), "StartDisconnect"), HarmonyPostfix]
        public static void PlayerLeave()
        {
            RevertSync();
        }
    }
}

/*
 * Sets up the plugin: Awake binds the zone rules and display settings, marks the zone map dirty
 * when a setting that shapes zones or their features changes, registers English and Russian
 * strings, and then applies every Harmony patch in the assembly. The bridges' Prepare methods run
 * during PatchAll and set Attached, so the closing log reads Attached only after PatchAll. The
 * soft dependencies make the other plugins load first, so their types can be found by name. Update
 * ticks the zone map every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace WardZone
{
    /// Local ward zones.
    ///
    /// Wards whose circles touch form a chain, and a chain forms a zone of up to [MaxWards]
    /// wards. Inside a zone the comfort counts every comfort piece of the zone, and
    /// CraftFromContainers and Quick Stack reach every chest of it. Switching a ward on or
    /// off, and writing oneself into a ward or out of it, applies to the whole chain.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    // Soft dependencies: both are optional and loaded first when present.
    [BepInDependency(CfcBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(QuickStackBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class WardZonePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "ellezo.valheim.wardzone";
        public const string PluginName = "WardZone";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Read by Placement to start its announcement coroutine.
        /// </summary>
        internal static WardZonePlugin Instance;
        /// <summary>
        /// Set before PatchAll, because the bridges log through it from Prepare; they use ?. there.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// 0 means no limit; the bound range is 0 to 1000.
        /// </summary>
        internal static ConfigEntry<int> MaxWards;
        internal static ConfigEntry<bool> ComfortFromZone;
        internal static ConfigEntry<bool> ContainersFromZone;
        internal static ConfigEntry<bool> ContainersNeedAccess;
        internal static ConfigEntry<bool> QuickStackFromZone;
        internal static ConfigEntry<bool> StationsFromZone;
        internal static ConfigEntry<bool> SyncEnabled;
        internal static ConfigEntry<bool> SyncPermitted;
        internal static ConfigEntry<bool> ShowZoneOnHover;
        internal static ConfigEntry<bool> HoverText;
        internal static ConfigEntry<bool> PlacementMessage;

        /// <summary>
        /// Log and Instance are assigned first, then the config, then the strings, and PatchAll
        /// runs last, so patches never see unbound settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // The Zone section goes through Rule and is marked admin-only for Jotunn's server
            // config sync, while the Display section is bound directly as per-client settings.
            MaxWards = Rule("Zone", "MaxWards", 8,
                "How many wards one zone can hold. Wards whose circles touch form a chain; the zone grows from" +
                    " the oldest ward of the chain and stops at this many. The rest stay ordinary wards outside" +
                    " the zone. 0: no limit.",
                new AcceptableValueRange<int>(0, 1000));
            ComfortFromZone = Rule("Zone", "ComfortFromZone", true,
                "Inside a zone the comfort level counts every comfort piece in the zone, not only those within 10 m.");
            ContainersFromZone = Rule("Zone", "ContainersFromZone", true,
                "Inside a zone CraftFromContainers pulls from every chest in the zone, not only those within its" +
                    " range. Needs CraftFromContainers (aedenthorn / UnderHeiz).");
            QuickStackFromZone = Rule("Zone", "QuickStackFromZone", true,
                "Inside a zone Quick Stack (P) and Restock reach every chest in the zone, not only those within" +
                    " their range. Needs Quick Stack - Store - Sort - Trash - Restock (Goldenrevolver).");
            ContainersNeedAccess = Rule("Zone", "ContainersNeedAccess", true,
                "Chests of the zone (CraftFromContainers, Quick Stack, Restock) are reached only by players" +
                    " written into a ward of the chain, or its builder. Comfort is for everyone regardless.");
            StationsFromZone = Rule("Zone", "StationsFromZone", true,
                "A workbench, forge or any other crafting station inside a zone counts as near everywhere in the" +
                    " zone: you can build, repair and remove pieces that need it anywhere in the zone. Only for" +
                    " players written into a ward of the chain, or its builder.");
            SyncEnabled = Rule("Zone", "SyncEnabled", true,
                "Enabling or disabling a ward does the same to every ward of its chain, whoever built them." +
                    " As in the game, only the ward's builder can switch it.");
            SyncPermitted = Rule("Zone", "SyncPermitted", true,
                "Writing yourself into a ward, or out of it, does the same in every ward of its chain." +
                    " As in the game, this is done on a disabled ward.");

            ShowZoneOnHover = Config.Bind("Display", "ShowZoneOnHover", true,
                "Looking at a ward shows the circles of every ward in its zone, not only its own.");
            HoverText = Config.Bind("Display", "HoverText", true,
                "Add a line about the zone to the ward's hover text: how many wards, coverage in m2.");
            PlacementMessage = Config.Bind("Display", "PlacementMessage", true,
                "After placing a ward, say whether it joined the zone or the zone is already full.");

            // These settings change how the map is built or used, so it is rebuilt; the other
            // rules are read each time they are used.
            MaxWards.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            StationsFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            ComfortFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            ContainersFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            // A server push may change MaxWards or the feature switches at once, so the map is
            // marked dirty after every sync.
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => ZoneMap.MarkDirty();

            // Strings are registered before patching, so the first hover or message already finds
            // them.
            AddLocalization();

            // A Prepare method that returns false leaves its patch out, so a missing
            // CraftFromContainers or Quick Stack only skips its bridge.
            new Harmony(PluginGuid).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            if (!WardApi.Ready)
            {
                Log.LogWarning("PrivateArea has changed: chain switching, chain permissions and the access check are off");
            }
            Log.LogInfo("Wards whose circles touch share one zone: comfort and workbenches reach the whole zone;" +
                " chests of the zone for " + (CfcBridge.Attached ? "CraftFromContainers" : "no CraftFromContainers (not found)")
                + " and " + (QuickStackBridge.Attached ? "Quick Stack" : "no Quick Stack (not found)"));
        }

        private void Update()
        {
            ZoneMap.Tick();
        }

        /// <summary>
        /// Attaches the optional value range and the admin-only flag that each zone rule shares.
        /// </summary>
        private ConfigEntry<T> Rule<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null)
        {
            // With range null the value is unbounded.
            return Config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Keys are listed without the '$' prefix; the code asks for "$q8wz_…" tokens, which
        /// Localize resolves.
        /// </summary>
        private static void AddLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language name by ref, so it is held in a variable that is
            // reused below.
            string language = "English";
            localization.AddTranslation(ref language, new System.Collections.Generic.Dictionary<string, string>
            {
                { "q8wz_zone", "Ward zone" },
                { "q8wz_of", "of" },
                { "q8wz_coverage", "coverage" },
                { "q8wz_m2", "m²" },
                { "q8wz_ward_1", "ward" },
                { "q8wz_ward_2", "wards" },
                { "q8wz_ward_5", "wards" },
                { "q8wz_outside", "Outside the ward zone: it already holds its limit of {0} {1}" },
                { "q8wz_noaccess", "Chests of the zone: only for players written into a ward" },
                { "q8wz_noaccess_stations", "Workbenches of the zone: only for players written into a ward" },
                { "q8wz_noaccess_both", "Chests and workbenches of the zone: only for players written into a ward" },
                { "q8wz_joined", "The ward joined the zone: {0} {1} {2}" },
                { "q8wz_joined_count", "The ward joined the zone: now {0} {1}" },
                { "q8wz_full", "The zone is full ({0} {1}): this ward stays outside it" },
                { "q8wz_chain_on", "All wards of the chain are on: {0}" },
                { "q8wz_chain_off", "All wards of the chain are off: {0}" },
                { "q8wz_chain_added", "Written into every ward of the chain: {0}" },
                { "q8wz_chain_removed", "Removed from every ward of the chain: {0}" }
            });
            // The Russian table must cover the same keys, because Wards picks ward_5 only for
            // Russian; the English ward_5 repeats ward_2.
            language = "Russian";
            localization.AddTranslation(ref language, new System.Collections.Generic.Dictionary<string, string>
            {
                { "q8wz_zone", "Зона тотемов" },
                { "q8wz_of", "из" },
                { "q8wz_coverage", "покрытие" },
                { "q8wz_m2", "м²" },
                { "q8wz_ward_1", "тотем" },
                { "q8wz_ward_2", "тотема" },
                { "q8wz_ward_5", "тотемов" },
                { "q8wz_outside", "Вне зоны тотемов: в ней уже {0} {1}, это потолок" },
                { "q8wz_noaccess", "Сундуки зоны — только вписанным в тотем" },
                { "q8wz_noaccess_stations", "Верстаки зоны — только вписанным в тотем" },
                { "q8wz_noaccess_both", "Сундуки и верстаки зоны — только вписанным в тотем" },
                { "q8wz_joined", "Тотем вошёл в зону: {0} {1} {2}" },
                { "q8wz_joined_count", "Тотем вошёл в зону: теперь {0} {1}" },
                { "q8wz_full", "Зона уже полная ({0} {1}): этот тотем остался вне зоны" },
                { "q8wz_chain_on", "Включены все тотемы цепи: {0}" },
                { "q8wz_chain_off", "Выключены все тотемы цепи: {0}" },
                { "q8wz_chain_added", "Вписан во все тотемы цепи: {0}" },
                { "q8wz_chain_removed", "Выписан из всех тотемов цепи: {0}" }
            });
        }
    }
}

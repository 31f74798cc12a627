/*
 * Entry point of the plugin: on Awake it binds the configuration, ties settings changes to a zone
 * map rebuild, registers English and Russian texts, applies every Harmony patch in the assembly
 * and logs which features are active. ZoneMap.Tick is then advanced each frame. Instance and Log
 * are set first because the patches' Prepare methods and the placement coroutine use them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace WardZone
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    // Soft: the plugin works without it, comfort and the stations still cover the zone.
    [BepInDependency(CfcBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class WardZonePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ellezo.valheim.wardzone";
        public const string PluginName = "WardZone";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Static handles read by the patch classes; they hold values only after Awake has run.
        /// </summary>
        internal static WardZonePlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MaxWards;
        internal static ConfigEntry<bool> ComfortFromZone, ContainersFromZone, ContainersNeedAccess,
            StationsFromZone, SyncEnabled, SyncPermitted, ShowZoneOnHover, HoverText, PlacementMessage;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Zone rules are admin-only entries bound through Rule; MaxWards accepts 0 to 1000,
            // and 0 means no limit.
            MaxWards = Rule("Zone", "MaxWards", 8,
                "How many wards one zone can hold. Wards whose circles touch form a chain; the zone grows "
                + "from the oldest ward of the chain and stops at this many. The rest stay ordinary wards "
                + "outside the zone. 0: no limit.", new AcceptableValueRange<int>(0, 1000));
            ComfortFromZone = Rule("Zone", "ComfortFromZone", true,
                "Inside a zone the comfort level counts every comfort piece in the zone, not only those within 10 m.");
            ContainersFromZone = Rule("Zone", "ContainersFromZone", true,
                "Inside a zone CraftFromContainers pulls from every chest in the zone, not only those within its range. "
                + "Needs CraftFromContainers (jdoe / rroe).");
            ContainersNeedAccess = Rule("Zone", "ContainersNeedAccess", true,
                "Chests of the zone are pulled only for players written into a ward of the chain, or its builder. "
                + "Comfort is for everyone regardless.");
            StationsFromZone = Rule("Zone", "StationsFromZone", true,
                "A workbench, forge or any other crafting station inside a zone counts as near everywhere in the zone: "
                + "you can build, repair and remove pieces that need it anywhere in the zone. "
                + "Only for players written into a ward of the chain, or its builder.");
            SyncEnabled = Rule("Zone", "SyncEnabled", true,
                "Enabling or disabling a ward does the same to every ward of its chain that you built or are written into. "
                + "As in the game, only the ward's builder can switch it.");
            SyncPermitted = Rule("Zone", "SyncPermitted", true,
                "Writing yourself into a ward does the same in every disabled ward of its chain; writing yourself out of it, in every ward of its chain. "
                + "As in the game, this is done on a disabled ward.");
            // Display options are bound directly, without the admin-only attribute that Rule adds.
            ShowZoneOnHover = Config.Bind("Display", "ShowZoneOnHover", true,
                "Looking at a ward shows the circles of every ward in its zone, not only its own.");
            HoverText = Config.Bind("Display", "HoverText", true,
                "Add a line about the zone to the ward's hover text: how many wards, coverage in m2.");
            PlacementMessage = Config.Bind("Display", "PlacementMessage", true,
                "After placing a ward, say whether it joined the zone or the zone is already full.");

            // Changes to these rules, whether made locally or through a server sync, mark the zone
            // map for rebuilding.
            MaxWards.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            StationsFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            ComfortFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            ContainersFromZone.SettingChanged += (sender, args) => ZoneMap.MarkDirty();
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => ZoneMap.MarkDirty();

            AddLocalization();
            // PatchAll runs every Prepare, so CfcBridge.Attached and the set of applied patches
            // are known only after this line, and the log below reads them.
            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());

            if (!WardApi.Ready) Log.LogWarning("PrivateArea has changed: chain switching, chain permissions and the access check are off");
            Log.LogInfo(CfcBridge.Attached
                ? "Wards whose circles touch share one zone: comfort and CraftFromContainers reach the whole zone"
                : "Wards whose circles touch share one zone: comfort reaches the whole zone (CraftFromContainers not found, chests unchanged)");
        }

        /// <summary>
        /// Drives the zone map once per frame.
        /// </summary>
        private void Update() => ZoneMap.Tick();

        /// <summary>
        /// Binds an entry flagged IsAdminOnly through ConfigurationManagerAttributes, with an
        /// optional value range.
        /// </summary>
        private ConfigEntry<T> Rule<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null)
            => Config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Keys are registered without the dollar sign that ZoneText puts in front of them. English
        /// has no third plural form, so mivaren_ward_5 repeats the plural; ZoneText picks it only
        /// for Russian.
        /// </summary>
        private static void AddLocalization()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

            var english = "English";
            loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                { "mivaren_zone",      "Ward zone" },
                { "mivaren_of",        "of" },
                { "mivaren_coverage",  "coverage" },
                { "mivaren_m2",        "m²" },
                { "mivaren_ward_1",    "ward" },
                { "mivaren_ward_2",    "wards" },
                { "mivaren_ward_5",    "wards" },
                { "mivaren_outside",   "Outside the ward zone: it already holds its limit of {0} {1}" },
                { "mivaren_noaccess",  "Chests of the zone: only for players written into a ward" },
                { "mivaren_noaccess_stations", "Workbenches of the zone: only for players written into a ward" },
                { "mivaren_noaccess_both", "Chests and workbenches of the zone: only for players written into a ward" },
                { "mivaren_joined",    "The ward joined the zone: {0} {1} {2}" },
                { "mivaren_joined_count", "The ward joined the zone: now {0} {1}" },
                { "mivaren_full",      "The zone is full ({0} {1}): this ward stays outside it" },
                { "mivaren_chain_on",  "All wards of the chain are on: {0}" },
                { "mivaren_chain_off", "All wards of the chain are off: {0}" },
                { "mivaren_chain_added",   "Written into every ward of the chain: {0}" },
                { "mivaren_chain_removed", "Removed from every ward of the chain: {0}" }
            });

            // The Russian table has the same keys; ward_1, ward_2 and ward_5 are the three plural
            // forms that ZoneText.Wards chooses between.
            var russian = "Russian";
            loc.AddTranslation(ref russian, new Dictionary<string, string>
            {
                { "mivaren_zone",      "Зона тотемов" },
                { "mivaren_of",        "из" },
                { "mivaren_coverage",  "покрытие" },
                { "mivaren_m2",        "м²" },
                { "mivaren_ward_1",    "тотем" },
                { "mivaren_ward_2",    "тотема" },
                { "mivaren_ward_5",    "тотемов" },
                { "mivaren_outside",   "Вне зоны тотемов: в ней уже {0} {1}, это потолок" },
                { "mivaren_noaccess",  "Сундуки зоны — только вписанным в тотем" },
                { "mivaren_noaccess_stations", "Верстаки зоны — только вписанным в тотем" },
                { "mivaren_noaccess_both", "Сундуки и верстаки зоны — только вписанным в тотем" },
                { "mivaren_joined",    "Тотем вошёл в зону: {0} {1} {2}" },
                { "mivaren_joined_count", "Тотем вошёл в зону: теперь {0} {1}" },
                { "mivaren_full",      "Зона уже полная ({0} {1}): этот тотем остался вне зоны" },
                { "mivaren_chain_on",  "Включены все тотемы цепи: {0}" },
                { "mivaren_chain_off", "Выключены все тотемы цепи: {0}" },
                { "mivaren_chain_added",   "Вписан во все тотемы цепи: {0}" },
                { "mivaren_chain_removed", "Выписан из всех тотемов цепи: {0}" }
            });
        }
    }
}

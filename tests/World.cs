/*
 * Sets up a shared test world in which each query helper asks a loaded mod or the game which
 * pieces it can reach from a point. The static constructor loads the plugins once and keeps the
 * console output from loading in StartLog. Each test's constructor then clears every networked
 * object, resets all config entries to their defaults and makes a fresh local player. After that,
 * console output goes to Output, so a test sees only its own messages. Tests place wards, chests,
 * workbenches and comfort pieces as that player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WardZone.Tests
{
    /// The plugins loaded once, as the Chainloader loads them (their patches are global), and an
    /// empty world for each test, played by player 1 "Builder", with the console captured.
    public abstract class World
    {
        protected static readonly string StartLog;

        protected readonly StringWriter Output = new StringWriter();

        /// <summary>
        /// The console is redirected before loading so that messages printed during loading land in
        /// StartLog.
        /// </summary>
        static World()
        {
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(WardZonePlugin).Assembly);
            StartLog = log.ToString();
        }

        protected World()
        {
            // Plugins are loaded only once, so objects and settings left by one test would
            // otherwise leak into the next.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
            foreach (BaseUnityPlugin plugin in UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>())
            {
                foreach (ConfigEntryBase entry in plugin.Config.Values)
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
            Localization.instance.SetLanguage("English");
            PlayAs(1, "Builder");
            // Unity's Destroy is deferred, so running a frame lets the removals above finish
            // before the test begins.
            Frame();
            // Swapping the writer here keeps setup messages out of Output.
            Console.SetOut(Output);
        }

        protected static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Reads the setting from the single WardZonePlugin instance, found by its section and key.
        /// </summary>
        protected static ConfigEntryBase Setting(string section, string key)
            => UnityEngine.Object.FindObjectOfType<WardZonePlugin>().Config[section, key];

        protected static void PlayAs(long id, string name)
        {
            Player player = new GameObject(name).AddComponent<Player>();
            player.SetPlayerID(id, name);
            // Later pieces are placed through Local, so they belong to whichever player was made
            // local last.
            player.SetLocalPlayer();
        }

        // One second by default: longer than the half second for which a chain keeps its access
        // check, shorter than the two seconds after which the zones are rebuilt anyway.
        protected static void Frame(float seconds = 1f) => PlayerLoop.RunFrame(seconds);

        /// <summary>
        /// Maps a map position onto the ground plane at height zero.
        /// </summary>
        protected static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

        protected static PrivateArea Ward(float x, float z, float radius = 32f)
            => Local.PlacePiece<PrivateArea>(At(x, z), area => area.m_radius = radius);

        protected static Container Chest(float x, float z, Action<Container> setup = null)
            => Local.PlacePiece(At(x, z), setup);

        protected static CraftingStation Workbench(float x, float z)
            => Local.PlacePiece<CraftingStation>(At(x, z), station => station.m_name = "$piece_workbench");

        protected static Piece Comfort(float x, float z, string layer = "Default")
            => Local.PlacePiece<Piece>(At(x, z), piece =>
            {
                piece.m_comfort = 1;
                // Lets a test put a comfort piece on a layer other than Default.
                piece.gameObject.layer = LayerMask.NameToLayer(layer);
            });

        protected static List<Piece> Rest(float x, float z)
        {
            List<Piece> pieces = new List<Piece>();
            // Collects the comfort pieces the game counts within 10 units of the point.
            Piece.GetAllComfortPiecesInRadius(At(x, z), 10f, pieces);
            return pieces;
        }

        /// <summary>
        /// Each query goes through the other mod's own search, so its results show what that mod
        /// would reach from the point.
        /// </summary>
        protected static List<Container> Craft(float x, float z) => CraftFromContainers.BepInExPlugin.GetNearbyContainers(At(x, z));

        protected static List<Container> Stack(float x, float z) => QuickStackStore.ContainerFinder.FindContainersInRange(At(x, z), 10f);

        protected static CraftingStation Build(float x, float z) => CraftingStation.HaveBuildStationInRange("$piece_workbench", At(x, z));
    }
}

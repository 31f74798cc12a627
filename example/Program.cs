/*
 * Plays the game from text commands. LoadPlugins starts the plugins of the Jotunn and WardZone
 * assemblies, and a first local player is made before any command runs. Each non-blank input line
 * is echoed, handed to Run by its first word, and followed by one frame of PlayerLoop, even when
 * the command threw. Wards and chests go into s_wards and s_chests in placement order, so the
 * number a command prints or takes is a 1-based position in those lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using CraftFromContainers;
using Jotunn.Managers;
using QuickStackStore;
using UnityEngine;

namespace WardZone.Example
{
    /// The host's part: loads the plugins as BepInEx does, then plays the game from the commands
    /// read from standard input, one a line, and runs one frame after each.
    public static class Program
    {
        /// <summary>
        /// Game seconds that each frame adds. wait divides its seconds by this to get a frame
        /// count.
        /// </summary>
        private const float FrameSeconds = 0.1f;

        /// <summary>
        /// Entries are never taken out, so removing a ward keeps every later ward's number. A
        /// destroyed ward stays in its slot and compares equal to null.
        /// </summary>
        private static readonly List<PrivateArea> s_wards = new List<PrivateArea>();
        /// <summary>
        /// Name numbers a chest by its position here plus one.
        /// </summary>
        private static readonly List<Container> s_chests = new List<Container>();

        public static void Main()
        {
            // Chainloader orders the plugins of both assemblies so that each starts after the
            // plugins it depends on.
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(WardZonePlugin).Assembly);
            // Run reads Player.m_localPlayer at once, so a local player must exist before the
            // first command.
            SetPlayer(1, "Builder");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries folds runs of spaces, so a line of only spaces gives no words
                // and is skipped without a frame.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line.Trim());
                try
                {
                    Run(words);
                }
                catch (Exception e)
                {
                    // A missing argument (index out of range), an unparsable number, an unknown
                    // ward or setting, or an unknown command all land here. The frame below still
                    // runs.
                    Console.WriteLine("error: cannot read '" + line.Trim() + "': " + e.Message);
                }
                PlayerLoop.RunFrame(FrameSeconds);
            }
        }

        private static void Run(string[] words)
        {
            // Read once per command, so after "player" the new player is used from the next line
            // on.
            Player player = Player.m_localPlayer;
            switch (words[0])
            {
                case "player":
                    SetPlayer(long.Parse(words[1]), words[2]);
                    break;
                case "ward":
                    // ward x z [radius]. Without a third number the lambda assigns m_radius to
                    // itself, so the piece keeps its own radius.
                    PrivateArea ward = player.PlacePiece<PrivateArea>(At(words, 1), area =>
                        area.m_radius = words.Length > 3 ? Number(words[3]) : area.m_radius);
                    s_wards.Add(ward);
                    // The printed number is the list count after adding, which is the number that
                    // remove, look and use take.
                    Console.WriteLine("ward " + s_wards.Count + " at " + Where(ward) + ", radius " + ward.m_radius);
                    break;
                case "chest":
                    Container chest = player.PlacePiece<Container>(At(words, 1), container =>
                        container.m_privacy = words.Length > 3 && words[3] == "private" ? Container.PrivacySetting.Private : Container.PrivacySetting.Public);
                    s_chests.Add(chest);
                    Console.WriteLine(Name(chest));
                    break;
                case "station":
                    // station name x z. The coordinates start at the third word.
                    Console.WriteLine(Name(player.PlacePiece<CraftingStation>(At(words, 2), station => station.m_name = words[1])));
                    break;
                case "comfort":
                    Console.WriteLine(Name(player.PlacePiece<Piece>(At(words, 2), piece =>
                    {
                        // comfort name x z places a plain piece with comfort 1.
                        piece.m_name = words[1];
                        piece.m_comfort = 1;
                    })));
                    break;
                case "remove":
                    // Only the object is destroyed. The ward keeps its slot in s_wards, so later
                    // use of its number throws in Ward.
                    UnityEngine.Object.Destroy(Ward(words[1]).gameObject);
                    break;
                case "look":
                    Console.WriteLine(Ward(words[1]).GetHoverText());
                    Console.WriteLine("circles shown: " + string.Join(" ",
                        s_wards.Where(area => area != null && area.IsAreaMarkerShown()).Select(area => s_wards.IndexOf(area) + 1)));
                    break;
                case "use":
                    // Interacts as the current player with hold and alt both false, and prints
                    // whether the call returned true.
                    Console.WriteLine(Ward(words[1]).Interact(player, false, false) ? "used" : "nothing happens");
                    break;
                case "rest":
                    List<Piece> pieces = new List<Piece>();
                    // rest x z asks the game for comfort pieces within 10 m of the point.
                    Piece.GetAllComfortPiecesInRadius(At(words, 1), 10f, pieces);
                    Print(pieces.Select(Name));
                    break;
                case "craft":
                    // craft x z prints CraftFromContainers' own list for the point, which that mod
                    // may hand back from its cache.
                    Print(BepInExPlugin.GetNearbyContainers(At(words, 1)).Select(Name));
                    break;
                case "stack":
                    // stack x z [range]. The range defaults to 10 m.
                    Print(ContainerFinder.FindContainersInRange(At(words, 1), words.Length > 3 ? Number(words[3]) : 10f).Select(Name));
                    break;
                case "build":
                    // build name x z asks whether a station of that name counts as in range at the
                    // point.
                    CraftingStation found = CraftingStation.HaveBuildStationInRange(words[1], At(words, 2));
                    Console.WriteLine(found != null ? Name(found) : "none");
                    break;
                case "set":
                    // set Section.Key value splits at the first dot only. For example
                    // "Zone.MaxWards 3" gives section Zone and key MaxWards. A missing dot leaves
                    // one part, and the indexing that follows throws.
                    string[] setting = words[1].Split('.', 2);
                    SynchronizationManager.ReceiveFromServer(
                        UnityEngine.Object.FindObjectOfType<WardZonePlugin>().Config[setting[0], setting[1]], words[2]);
                    Console.WriteLine(words[1] + " = " + words[2]);
                    break;
                case "lang":
                    Localization.instance.SetLanguage(words[1]);
                    break;
                case "wait":
                    // The main loop runs one more frame after the command, so the loop stops at
                    // one. For wait 1: Round(1 / 0.1) = 10, this loop runs 9 frames, the main loop
                    // runs the tenth, so 1 second passes.
                    for (int frames = (int)Math.Round(Number(words[1]) / FrameSeconds); frames > 1; frames--)
                    {
                        PlayerLoop.RunFrame(FrameSeconds);
                    }
                    break;
                default:
                    // Caught in Main and printed as an error line for the input.
                    throw new FormatException("no such command");
            }
        }

        private static void SetPlayer(long id, string name)
        {
            // Every call makes a new player object. The earlier player's object is left in place.
            Player player = new GameObject(name).AddComponent<Player>();
            player.SetPlayerID(id, name);
            player.SetLocalPlayer();
        }

        private static PrivateArea Ward(string number)
        {
            PrivateArea area = s_wards[int.Parse(number) - 1];
            // The overloaded == makes a destroyed ward fail this test. A number out of range
            // throws from the list before this line.
            return area != null ? area : throw new ArgumentException("ward " + number + " was removed");
        }

        /// <summary>
        /// The invariant culture reads "1.5" the same whatever the machine's locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the words at index and index + 1 as x and z, with y fixed at 0, since everything
        /// stands on one ground plane.
        /// </summary>
        private static Vector3 At(string[] words, int index) => new Vector3(Number(words[index]), 0f, Number(words[index + 1]));

        private static string Where(Component component)
        {
            Vector3 position = component.transform.position;
            return "(" + position.x.ToString(CultureInfo.InvariantCulture) + ", " + position.z.ToString(CultureInfo.InvariantCulture) + ")";
        }

        private static string Name(Component component)
        {
            // Chests are named by number and stations by m_name. Any other component is cast to
            // Piece, so a component that is not a Piece throws here.
            string name = component is Container chest ? "chest " + (s_chests.IndexOf(chest) + 1)
                : component is CraftingStation station ? station.m_name : ((Piece)component).m_name;
            return name + " at " + Where(component);
        }

        private static void Print(IEnumerable<string> lines)
        {
            List<string> all = lines.ToList();
            // An empty result prints "none" rather than an empty line.
            Console.WriteLine(all.Count > 0 ? string.Join("\n", all) : "none");
        }
    }
}

/*
 * Checks each job of the plugin from outside, through the game calls it patches and the other
 * mods' calls. The jobs covered are start-up, zones of touching wards, the placement message, the
 * hover text and circles, comfort, CraftFromContainers, Quick Stack, workbench reach, chain-wide
 * switching and permitting, rebuilds on setting changes, and Russian plurals. Each test builds its
 * world with World's helpers, such as Ward, Chest, PlayAs and Frame, then asserts on the returned
 * pieces, on ZoneMap, or on the text collected in Output.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace WardZone.Tests
{
    /// One test a job, through the game's own calls that the plugin patches.
    public class JobTests : World
    {
        [Fact]
        public void StartBindsTheSettingsAddsTheTextsAndAttachesBothBridges()
        {
            // The log format pads the level to seven characters and the source to ten from the
            // left. That is why "Info" is followed by three spaces and the eight-letter "WardZone"
            // by two leading spaces.
            Assert.Contains("[Info   :  WardZone] Wards whose circles touch share one zone: comfort and workbenches reach the"
                + " whole zone; chests of the zone for CraftFromContainers and Quick Stack", StartLog);
            // The expected default cap on wards in one zone.
            Assert.Equal(8, WardZonePlugin.MaxWards.Value);
            Assert.Equal("Ward zone", Localization.instance.Localize("$q8wz_zone"));
            // The patches are expected to be registered under the plugin's GUID.
            Assert.True(Harmony.HasAnyPatches(WardZonePlugin.PluginGuid));
        }

        [Fact]
        public void TouchingWardsShareAZoneOfUpToMaxWards()
        {
            // With a cap of 2, the wards 64 apart are expected to form one chain of three, and the
            // ward at 500 is expected to form a chain of its own, giving two chains.
            WardZonePlugin.MaxWards.Value = 2;
            PrivateArea first = Ward(0, 0), second = Ward(64, 0), third = Ward(128, 0), apart = Ward(500, 0);

            Assert.Equal(2, ZoneMap.Chains.Count);
            // The point (90, 0) lies inside the zone of the first two wards. The third ward shares
            // their chain but, with the cap reached, has no zone.
            Assert.Equal(new[] { first, second }, ZoneMap.ZoneAt(At(90, 0)).Wards.Select(ward => ward.Area));
            Assert.Same(ZoneMap.WardOf(first).Chain, ZoneMap.WardOf(third).Chain);
            Assert.Null(ZoneMap.WardOf(third).Zone);
            Assert.Single(ZoneMap.WardOf(apart).Zone.Wards);
        }

        [Fact]
        public void PlacingAWardSaysThatItJoinedTheZone()
        {
            Ward(0, 0);
            // The message is expected only after a frame has run, and it counts the wards against
            // the default cap of 8.
            Frame();
            Ward(60, 0);
            Frame();

            Assert.EndsWith("[TopLeft] The ward joined the zone: 2 of 8", Output.ToString().Trim());
        }

        [Fact]
        public void HoverShowsTheZoneLineAndTheCirclesOfTheZone()
        {
            PrivateArea first = Ward(0, 0), second = Ward(60, 0), apart = Ward(300, 0);

            // The zone line shows the ward count against the cap and an area with digits grouped
            // by three.
            Assert.Contains("\n<color=#8fd3ff>Ward zone: 2 of 8 · coverage ~6 400 m²</color>", first.GetHoverText());
            Assert.True(second.IsAreaMarkerShown());
            Assert.False(apart.IsAreaMarkerShown());
            // The guest is written into no ward, so a frame later the hover text is expected to
            // end with the orange access line.
            PlayAs(2, "Guest");
            Frame();
            Assert.EndsWith("\n<color=orange>Chests and workbenches of the zone: only for players written into a ward</color>",
                first.GetHoverText());
        }

        [Fact]
        public void ComfortCountsEveryComfortPieceOfTheZoneButNoGhost()
        {
            Ward(0, 0);
            Ward(60, 0);
            Piece near = Comfort(5, 0), far = Comfort(85, 0);
            // A piece on the ghost layer is not counted, while the piece at 85, far from the point
            // but inside the zone, is counted.
            Comfort(80, 0, "ghost");

            Assert.Equal(new[] { near, far }, Rest(0, 0).OrderBy(piece => piece.transform.position.x));
        }

        [Fact]
        public void CraftFromContainersGetsTheChestsOfTheZone()
        {
            Ward(0, 0);
            Ward(60, 0);
            Container chest = Chest(70, 0);

            // Asked from (30, 0), CraftFromContainers is expected to get the chest at 70 because
            // it lies in the zone.
            Assert.Equal(new[] { chest }, Craft(30, 0));
        }

        [Fact]
        public void QuickStackReachesTheChestsOfTheZone()
        {
            Ward(0, 0);
            Ward(60, 0);
            Container chest = Chest(70, 0);

            Assert.Equal(new[] { chest }, Stack(30, 0));
        }

        [Fact]
        public void AWorkbenchAnywhereInTheZoneCountsAsNear()
        {
            Ward(0, 0);
            Ward(60, 0);
            CraftingStation workbench = Workbench(80, 0);

            // The workbench at 80 is expected to count as in range at (0, 0).
            Assert.Same(workbench, Build(0, 0));
        }

        [Fact]
        public void TheBuilderSwitchingAWardSwitchesTheWholeChain()
        {
            PrivateArea first = Ward(0, 0), second = Ward(60, 0);
            PlayAs(2, "Neighbour");
            // The neighbour's ward at -60 touches the first ward, so it joins the chain but
            // belongs to another player.
            PrivateArea neighbours = Ward(-60, 0);
            PlayAs(1, "Builder");

            // Switching off the builder's ward is expected to switch off the builder's other ward
            // but leave the neighbour's ward on.
            Assert.True(first.Interact(Local, false, false));
            Assert.StartsWith("Ward (off)", second.GetHoverText());
            Assert.StartsWith("Ward (on)", neighbours.GetHoverText());
            Assert.Contains("[TopLeft] All wards of the chain are off: 3", Output.ToString());
        }

        [Fact]
        public void WritingOneselfIntoADisabledWardWritesIntoTheWholeChain()
        {
            PrivateArea first = Ward(0, 0), second = Ward(60, 0);
            PlayAs(3, "Neighbour");
            PrivateArea neighbours = Ward(-60, 0);
            PlayAs(1, "Builder");
            // The builder switches the chain off first, since the guest is to write into a
            // disabled ward.
            first.Interact(Local, false, false);
            PlayAs(2, "Guest");

            // The first interaction writes the guest into the builder's wards of the chain but not
            // the neighbour's. The second one takes the guest out again.
            first.Interact(Local, false, false);
            Assert.Contains("Permitted: Guest", second.GetHoverText());
            Assert.DoesNotContain("Permitted", neighbours.GetHoverText());
            first.Interact(Local, false, false);
            Assert.DoesNotContain("Permitted", second.GetHoverText());
            Assert.Contains("[TopLeft] Written into every ward of the chain: 3", Output.ToString());
            Assert.Contains("[TopLeft] Removed from every ward of the chain: 3", Output.ToString());
        }

        [Fact]
        public void ChangingASettingOrASyncFromTheServerRebuildsTheZones()
        {
            Ward(0, 0);
            PrivateArea second = Ward(60, 0);

            Assert.NotNull(ZoneMap.WardOf(second).Zone);
            // A local change is expected to rebuild the zones at once: with a cap of 1, the second
            // ward loses its zone.
            WardZonePlugin.MaxWards.Value = 1;
            Assert.Null(ZoneMap.WardOf(second).Zone);
            int version = ZoneMap.Version;
            // A sync from the server is expected to rebuild the zones once, raising Version by
            // exactly one.
            SynchronizationManager.ReceiveFromServer(Setting("Zone", "SyncEnabled"), "false");
            Assert.NotNull(ZoneMap.Zones);
            Assert.Equal(version + 1, ZoneMap.Version);
        }

        [Theory]
        [InlineData(1, "1 тотем")]
        [InlineData(2, "2 тотема")]
        [InlineData(5, "5 тотемов")]
        [InlineData(11, "11 тотемов")]
        [InlineData(12, "12 тотемов")]
        [InlineData(21, "21 тотем")]
        [InlineData(22, "22 тотема")]
        public void RussianTextsTakeThePluralFormOfWard(int wards, string count)
        {
            Localization.instance.SetLanguage("Russian");
            // A cap of 0 puts no limit on a zone, so all the wards join it.
            WardZonePlugin.MaxWards.Value = 0;
            // Radius 5 and a spacing of 10, so neighbouring rims meet exactly, as the touching
            // rule allows.
            List<PrivateArea> chain = Enumerable.Range(0, wards).Select(i => Ward(10 * i, 0, 5f)).ToList();

            Assert.Contains("<color=#8fd3ff>Зона тотемов: " + count + " · покрытие ~", chain[0].GetHoverText());
        }
    }
}

/*
 * Pins down the rules that the jobs rest on. Some tests call ZoneMap.Build directly on hand-made
 * Ward records, to cover touching, the order wards are taken in, and the cap. Others work through
 * placed pieces and settings, to cover factions and removal, the placement messages, rounded
 * coverage, access, the checks CraftFromContainers keeps, the cases where chain sync stays away,
 * and each switch of the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WardZone.Tests
{
    /// The rules that the jobs rest on.
    public class RuleTests : World
    {
        /// <summary>
        /// A ward of radius 32 on the x axis, so two of them touch once their centres are 64 or
        /// less apart. Stamp and the ZDOID number are the keys that Build orders by.
        /// </summary>
        private static Ward Placed(float x, long stamp, uint id)
            => new Ward { Pos = new Vector3(x, 0f, 0f), Radius = 32f, Stamp = stamp, Id = new ZDOID(1L, id) };

        /// <summary>
        /// Writes a zone or chain as the ZDOID numbers of its wards, in their order.
        /// </summary>
        private static string Ids(IEnumerable<Ward> wards) => string.Join(" ", wards.Select(ward => ward.Id.ID));

        [Theory]
        [InlineData(64f, 1)]
        [InlineData(64.01f, 2)]
        public void WardsWhoseRimsMeetJoinAChainAndAGapDoesNot(float distance, int chains)
        {
            // At 64 the rims meet (32 + 32) and the wards join one chain. At 64.01 a gap opens and
            // there are two chains.
            Assert.Equal(chains, ZoneMap.Build(new List<Ward> { Placed(0f, 1, 1), Placed(distance, 1, 2) }, 8).Count);
        }

        // In a line: the ward at 120 is older than the one at 60, but touches only that one.
        [Theory]
        [InlineData(1, "1")]
        [InlineData(2, "1 2")]
        [InlineData(0, "1 2 3")]
        public void TheZoneGrowsFromTheOldestWardThroughTouchingWardsUpToTheCap(int cap, string zone)
        {
            // Ward 1 at 0 has stamp 1, ward 2 at 60 has stamp 3, and ward 3 at 120 has stamp 2.
            // Ward 1 touches only ward 2 (60 ≤ 64), and ward 3 is 120 from ward 1. So the zone
            // goes 1, then 2, then 3: a cap of 1 gives "1", a cap of 2 gives "1 2", and 0 means no
            // cap.
            List<Ward> wards = new List<Ward> { Placed(0f, 1, 1), Placed(60f, 3, 2), Placed(120f, 2, 3) };

            Assert.Equal(zone, Ids(ZoneMap.Build(wards, cap).Single().Zone.Wards));
        }

        [Fact]
        public void UnstampedWardsSortLastAndTiesFallBackToTheZdoId()
        {
            List<Ward> wards = new List<Ward> { Placed(0f, 0, 1), Placed(10f, 5, 3), Placed(20f, 5, 2) };

            // Stamp 0 counts as unstamped and goes last. Wards 3 and 2 tie at stamp 5, so the
            // lower ZDOID number, 2, comes first.
            Assert.Equal("2 3 1", Ids(ZoneMap.Build(wards, 0).Single().Wards));
        }

        [Fact]
        public void WardsOfAnotherFactionAndRemovedWardsLeaveTheZone()
        {
            // A ward of the ForestMonsters faction is expected to get no entry in the map at all.
            PrivateArea monsters = Local.PlacePiece<PrivateArea>(At(0, 0), area => area.m_ownerFaction = Character.Faction.ForestMonsters);
            PrivateArea removed = Ward(60, 0), kept = Ward(120, 0);
            Assert.Equal(2, ZoneMap.WardOf(kept).Zone.Wards.Count);
            // Before this line the zone holds the removed ward and the kept one. After the
            // destroy, only the kept ward's zone is left.
            UnityEngine.Object.Destroy(removed.gameObject);

            Assert.Null(ZoneMap.WardOf(monsters));
            Assert.Single(ZoneMap.Zones);
            Assert.Single(ZoneMap.WardOf(kept).Zone.Wards);
        }

        [Theory]
        [InlineData(0, 3, "The ward joined the zone: now 3 wards")]
        [InlineData(2, 3, "The zone is full (2 wards): this ward stays outside it")]
        public void ThePlacementMessageTellsTheCountOrThatTheZoneIsFull(int max, int wards, string message)
        {
            WardZonePlugin.MaxWards.Value = max;
            for (int i = 0; i < wards; i++)
            {
                Ward(60 * i, 0);
                Frame();
            }

            // With no cap, the third ward reports 3 wards. With a cap of 2, the third ward is told
            // the zone is full.
            Assert.EndsWith("[TopLeft] " + message, Output.ToString().Trim());
        }

        [Fact]
        public void ALoadedWardGetsNoPlacementMessage()
        {
            // The next ward starts from a ZDO that already names a creator, so it is expected to
            // come up as loaded rather than placed.
            ZNetView.m_initZDO = new ZDO();
            ZNetView.m_initZDO.Set(ZDOVars.s_creator, 1L);
            Ward(0, 0);
            Frame();

            Assert.DoesNotContain("[TopLeft]", Output.ToString());
        }

        [Theory]
        [InlineData(10f, "~320 m²")]
        [InlineData(20f, "~1 300 m²")]
        [InlineData(180f, "~101 800 m²")]
        public void CoverageIsRoundedAndItsDigitsGroupedByThree(float radius, string coverage)
        {
            // One circle: π·10² ≈ 314.2 is expected as "~320", π·20² ≈ 1 256.6 as "~1 300", and
            // π·180² ≈ 101 787.6 as "~101 800".
            Assert.Contains("coverage " + coverage, Ward(0, 0, radius).GetHoverText());
        }

        [Fact]
        public void APlayerWithoutAccessGetsTheComfortOfTheZoneButNotItsChestsOrWorkbenches()
        {
            PrivateArea first = Ward(0, 0);
            Ward(60, 0);
            Chest(70, 0);
            Workbench(80, 0);
            Comfort(85, 0);
            // Switched off, so that the wards' own guard does not keep the chests from the guest.
            first.Interact(Local, false, false);
            PlayAs(2, "Guest");
            Frame();

            // A guest without access is expected to get no chests and no workbench from the zone,
            // but still its comfort.
            Assert.Empty(Craft(30, 0));
            Assert.Empty(Stack(30, 0));
            Assert.Null(Build(0, 0));
            Assert.Single(Rest(0, 0));
            // With ContainersNeedAccess off, the guest is expected to get the zone's chest again,
            // after frames have run.
            WardZonePlugin.ContainersNeedAccess.Value = false;
            Frame();
            Frame();
            Assert.Single(Craft(30, 0));
            Assert.Single(Stack(30, 0));
        }

        [Fact]
        public void CraftFromContainersGetsOnlyTheChestsThatPassItsChecksNearestFirstAndOnce()
        {
            Ward(0, 0);
            Ward(60, 0);
            PlayAs(2, "Guest");
            Ward(120, 0);
            // The private chest at 50 belongs to the guest, whose ward also stands at 120. The
            // builder is expected to get neither the private chest nor the in-use chest at 55.
            Chest(50, 0, chest => chest.m_privacy = Container.PrivacySetting.Private);
            PlayAs(1, "Builder");
            Container far = Chest(80, 0), near = Chest(45, 0);
            Chest(55, 0).SetInUse(true);
            Chest(140, 0);
            Frame();

            List<Container> chests = Craft(0, 0);
            // Nearest first: the chest at 45 comes before the one at 80.
            Assert.Equal(new[] { near, far }, chests);
            // Asking again from the same point is expected to give the very same list object, and
            // the count shows no chest was added twice.
            Assert.Same(chests, Craft(0, 0));
            Assert.Equal(2, chests.Count);
        }

        [Theory]
        [InlineData("hold")]
        [InlineData("enabled")]
        [InlineData("SyncEnabled")]
        [InlineData("SyncPermitted")]
        public void ChainSyncLeavesTheOtherWardsAlone(string rule)
        {
            PrivateArea first = Ward(0, 0), second = Ward(60, 0);
            // Each rule is a case in which interacting with the first ward must leave the second
            // alone. hold is a held interaction. enabled is a guest using a ward that is on.
            // SyncEnabled is the builder switching with that sync off. SyncPermitted is a guest on
            // a switched-off ward with that sync off.
            if (rule == "SyncPermitted")
            {
                first.Interact(Local, false, false);
            }
            if (rule.StartsWith("Sync"))
            {
                Setting("Zone", rule).BoxedValue = false;
            }
            if (rule != "hold" && rule != "SyncEnabled")
            {
                PlayAs(2, "Guest");
            }
            string before = second.GetHoverText();

            first.Interact(Local, rule == "hold", false);
            Assert.Equal(before, second.GetHoverText());
        }

        [Theory]
        [InlineData("Zone", "ComfortFromZone")]
        [InlineData("Zone", "ContainersFromZone")]
        [InlineData("Zone", "QuickStackFromZone")]
        [InlineData("Zone", "StationsFromZone")]
        [InlineData("Display", "ShowZoneOnHover")]
        [InlineData("Display", "HoverText")]
        [InlineData("Display", "PlacementMessage")]
        public void EachSwitchTurnsItsPartOff(string section, string key)
        {
            PrivateArea first = Ward(0, 0), second = Ward(60, 0);
            Chest(70, 0);
            Workbench(80, 0);
            Comfort(85, 0);
            float x = 60f;
            // One check for each switch that is true while the part works. The placement check
            // clears Output and places a new ward 60 further along each time it is called, first
            // at 120 and then at 180.
            Dictionary<string, Func<bool>> works = new Dictionary<string, Func<bool>>
            {
                { "ComfortFromZone", () => Rest(0, 0).Count > 0 },
                { "ContainersFromZone", () => Craft(30, 0).Count > 0 },
                { "QuickStackFromZone", () => Stack(30, 0).Count > 0 },
                { "StationsFromZone", () => Build(0, 0) != null },
                { "ShowZoneOnHover", () => first.GetHoverText() != null && second.IsAreaMarkerShown() },
                { "HoverText", () => first.GetHoverText().Contains("Ward zone") },
                { "PlacementMessage", () =>
                    {
                        Output.GetStringBuilder().Clear();
                        Ward(x += 60f, 0);
                        Frame(0.01f);
                        return Output.ToString().Contains("joined the zone");
                    }
                },
            };
            // A frame before the first check, so that the placed pieces are settled.
            Frame(0.01f);

            Assert.True(works[key]());
            // Setting BoxedValue goes through the entry's Value, so SettingChanged is raised as
            // for any other change.
            Setting(section, key).BoxedValue = false;
            // A short frame, in which the zones are rebuilt only if the change asked for it.
            Frame(0.01f);
            Assert.False(works[key]());
        }
    }
}

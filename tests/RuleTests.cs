/*
 * Tests the single rules the jobs depend on: polygon validation, the polygon string format, which
 * characters count as hostile, console argument parsing, undo in the map editor and the placement
 * sound. Static helpers of AegisDomeValidator and SafeZoneManager are called directly with
 * hand-built squares. The rest run host commands through a GameSession and match the printed
 * output.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AegisDome.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The stone sits at the x–z origin, inside any square built by Square(0, 0, half).
        /// </summary>
        private static readonly Vector3 s_stone = new Vector3(0f, 30f, 0f);

        /// <summary>
        /// Returns the four corners of an axis-aligned square in order around it; Square(0, 0, 10)
        /// gives (−10, −10), (10, −10), (10, 10), (−10, 10).
        /// </summary>
        private static Vector2[] Square(float x, float z, float half)
        {
            return new[] { new Vector2(x - half, z - half), new Vector2(x + half, z - half), new Vector2(x + half, z + half), new Vector2(x - half, z + half) };
        }

        [Fact]
        public void ValidatorRefusesShortPolygonsMissingStonesAndForbiddenBiomes()
        {
            // Taking two corners leaves too few vertices; the error text is returned through the
            // out parameter.
            Assert.False(AegisDomeValidator.ValidatePolygon(Square(0, 0, 10).Take(2).ToArray(), s_stone, out string tooFew));
            Assert.Equal("The area must be closed and contain at least 3 vertices!", tooFew);
            // A square centred at (100, 100) with half-width 10 cannot contain a stone at the
            // origin.
            Assert.False(AegisDomeValidator.ValidatePolygon(Square(100, 100, 10), s_stone, out string noStone));
            Assert.Equal("The runestone must be located inside the safe area!", noStone);
            // The next three cases place both the square and the stone far out and expect a
            // separate refusal message for each position.
            Assert.False(AegisDomeValidator.ValidatePolygon(Square(4980, 0, 40), new Vector3(4980, 30, 0), out string mist));
            Assert.Equal("The origin of this place's magic is unknown", mist);
            Assert.False(AegisDomeValidator.ValidatePolygon(Square(0, -7000, 40), new Vector3(0, 30, -7000), out string ash));
            Assert.Equal("The fury of the Ashlands burns the dome's magic to cinders", ash);
            Assert.False(AegisDomeValidator.ValidatePolygon(Square(0, 7100, 40), new Vector3(0, 30, 7100), out string north));
            Assert.Equal("The frost of the Deep North freezes the dome's magic", north);
            // An 80 × 80 square around the stone passes.
            Assert.True(AegisDomeValidator.ValidatePolygon(Square(0, 0, 40), s_stone, out _));
        }

        [Fact]
        public void PolygonStringsRoundTripAndBrokenOnesAreRejected()
        {
            string saved = SafeZoneManager.PolygonToString(new[] { new Vector2(1.234f, -5f), new Vector2(10f, 0.5f), new Vector2(3f, 7.999f) });
            // Each coordinate is written with two decimals and a dot, so 1.234 becomes 1.23 and
            // 7.999 rounds to 8.00; points are joined by semicolons.
            Assert.Equal("1.23,-5.00;10.00,0.50;3.00,8.00", saved);
            Assert.Equal(new Vector2(10f, 0.5f), SafeZoneManager.ParsePolygonString(saved)[1]);
            // A polygon with fewer than three points is written as an empty string.
            Assert.Equal("", SafeZoneManager.PolygonToString(new[] { Vector2.zero, Vector2.one }));
            Assert.Null(SafeZoneManager.ParsePolygonString(""));
            // Parsing fails on fewer than three points, on a point with three numbers and on a
            // value that is not a number.
            Assert.Null(SafeZoneManager.ParsePolygonString("1,2;3,4"));
            Assert.Null(SafeZoneManager.ParsePolygonString("1,2;3,4,5;6,7"));
            Assert.Null(SafeZoneManager.ParsePolygonString("1,2;x,4;6,7"));
        }

        [Fact]
        public void OnlyUntamedLivingMonstersCountAsHostile()
        {
            using var game = new GameSession();
            game.Run("spawn Greydwarf", "spawn Deer", "spawn Eikthyr");
            Character[] all = Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            Character greydwarf = all.Single(c => c.m_name == "Greydwarf");
            Assert.True(SafeZoneManager.IsHostileCharacter(greydwarf));
            Assert.True(SafeZoneManager.IsHostileCharacter(all.Single(c => c.m_name == "Eikthyr")));
            Assert.False(SafeZoneManager.IsHostileCharacter(all.Single(c => c.m_name == "Deer")));
            Assert.False(SafeZoneManager.IsHostileCharacter(Player.m_localPlayer!));
            // Taming a monster makes it count as not hostile.
            greydwarf.m_tamed = true;
            Assert.False(SafeZoneManager.IsHostileCharacter(greydwarf));
            Assert.False(SafeZoneManager.IsHostileFaction(Character.Faction.AnimalsVeg));
        }

        [Fact]
        public void NoCostZonesKeepBurningWithoutFuel()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 300);
            // A 600 × 600 zone burns 73 s/s, so 100 seconds empties the 7200 starting fuel and the
            // dome goes out.
            Assert.Contains("Status: Dome INACTIVE", game.Run("wait 100", "hover"));
            // The infinite-fuel switch relights the zone with no fuel added.
            string lit = game.Run("AegisDome nocost near false", "wait 5", "hover");
            Assert.Contains("Fuel: ∞", lit);
            Assert.Contains("Status: Dome ACTIVE", lit);
            Assert.Contains("Status effects: SE_AegisDome", game.Run("status"));
        }

        [Fact]
        public void ConsoleCommandAcceptsAliasesRepeatedNameAndWordsForTrueAndFalse()
        {
            using var game = new GameSession();
            // With no stone built, the command reports that none is nearby.
            Assert.Contains("No runestones found nearby.", game.Run("AegisDome nocost near false"));
            game.Zone(0, 0, 40);
            // A repeated command name, the alias cost and the word on are all accepted; this turns
            // infinite fuel off.
            Assert.Contains("Infinite fuel DISABLED for nearest stone.", game.Run("AegisDome AegisDome cost near on"));
            // With no true or false given, nocost turns infinite fuel on.
            Assert.Contains("Infinite fuel ENABLED (∞) for nearest stone.", game.Run("AegisDome nocost near"));
            // An unknown target such as far prints the usage line.
            Assert.Contains("Usage: AegisDome nocost <near|all> [false|true]", game.Run("AegisDome nocost far"));
            // visual with no value switches the effects off, and visualEffects 1 switches them
            // back on.
            Assert.Contains("Visual effects DISABLED.", game.Run("AegisDome visual"));
            Assert.Contains("Visual effects ENABLED.", game.Run("AegisDome visualEffects 1"));
        }

        [Fact]
        public void RightClickUndoesPointsLeavesDrawingAndGuardsOtherStonesZones()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            game.Run("walk 200 0", "build AegisDome_Runestone 200 0", "use");
            // A right click on the first stone's zone, from the second stone's editor, is refused.
            Assert.Contains("[HUD Center] This zone can only be deleted from its runestone!", game.Run("rclick 0 0"));
            // A right click on a freshly placed point removes it again.
            Assert.Contains("[HUD TopLeft] Last contour vertex removed.", game.Run("press PencilSquareBtn", "click 180 -20", "rclick 180 -20"));
            // A right click with no points leaves drawing mode, so the following left click adds
            // no point.
            string left = game.Run("rclick 190 0", "click 170 -30", "screen");
            Assert.Contains("HintText: \"Click [Pencil] to create a zone.", left);
            Assert.Contains("Map: Small", game.Run("key M", "screen"));
        }

        [Fact]
        public void NoCostForAllCountsEachStoneOnce()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // Only one stone exists, so the count printed is 1.
            Assert.Contains("Infinite fuel ENABLED (∞) for all stones (1).", game.Run("AegisDome nocost all false"));
        }

        [Fact]
        public void PlacementSoundPlaysWhereTheStoneIsPlaced()
        {
            using var game = new GameSession();
            Assert.Contains("[Sound] sfx_malicious_ice_break at (500.0, 500.0)", game.Run("walk 500 500", "build AegisDome_Runestone 500 500"));
        }
    }
}

/*
 * Checks each player-visible job of the plug-in from a fresh game, one test per job, by running
 * host commands through GameSession and matching the printed output, the pin list, the world
 * listing or the plug-in's static state. Every test opens its own session, so each starts from a
 * newly logged-in game in an empty folder. Tests build a zone with GameSession.Zone or with
 * explicit clicks, then wait, hover, or switch settings to see how fuel, status, pins, visuals and
 * spawns react. Several tests reach into static state, such as SafeZoneManager.GetAllZones,
 * because the tests run one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AegisDome.Tests
{
    /// <summary>
    /// One test for each job in shared/JOBS.md, run from the start by host commands.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadRegistersTheRunestoneInTheHammersMiscCategory()
        {
            using var game = new GameSession();
            // The start log must carry the plug-in version and a completion line for each of the
            // six patch groups below.
            Assert.Contains("[Info   :AegisDome] AegisDome v1.5.2 initialized successfully.", game.StartOutput);
            foreach (string patch in new[] { "Build", "Minimap", "SpawnBlock", "Raid", "Session", "Sync" })
            {
                Assert.Contains($"Patch complete: AegisDome{patch}Patches", game.StartOutput);
            }
            // A "fallback generated" line in the start output fails the test.
            Assert.DoesNotContain("fallback generated", game.StartOutput);
            string pieces = game.Run("pieces");
            Assert.Contains("Hammer -> Misc:", pieces);
            Assert.Contains("AegisDome_Runestone \"AegisDome Runestone\": Stone 45, Silver 20, DragonTear 1, Thunderstone 1, TrophyCultist 3, TrophyGoblinShaman 1", pieces);
            // The prefab must carry no RuneStone component, not even on inactive children, because
            // the true argument includes them.
            Assert.Null(AegisDomePlugin.AegisDomePrefab!.GetComponentInChildren<RuneStone>(true));
        }

        [Fact]
        public void BuiltStoneStartsWithFuelAndShowsItsState()
        {
            using var game = new GameSession();
            // Walking to (21, 20) puts the player next to the stone, so hover reports on it.
            string output = game.Run("build AegisDome_Runestone 20 20", "walk 21 20", "hover", "world");
            Assert.Contains("Fuel: 7200 sec", output);
            Assert.Contains("Area: 0 sq.m", output);
            // With no zone the area is 0, so the rate is 1 + 0.0002 × 0 = 1.00 seconds of fuel per
            // second, the same formula as in FuelBurnsByAreaAndRunsOut.
            Assert.Contains("Consumption: 1.00 sec/sec", output);
            Assert.Contains("Status: Dome INACTIVE", output);
            Assert.Contains("AegisDome_Runestone(Clone) at (20.0, 20.0): piece", output);
            // No RuneStone object may exist in the scene after the stone is built.
            Assert.Empty(UnityEngine.Object.FindObjectsByType<RuneStone>(UnityEngine.FindObjectsSortMode.None));
        }

        [Fact]
        public void TrophiesFeedTheStoneUnlessTheyAreWeak()
        {
            using var game = new GameSession();
            // TrophyBoar and Wood are offered after TrophyDraugr; the asserts below show that only
            // the Draugr trophy is taken.
            string output = game.Run("build AegisDome_Runestone 0 0", "give TrophyDraugr", "give TrophyBoar", "give Wood",
                "useitem TrophyDraugr", "useitem TrophyBoar", "useitem Wood", "hover", "status");
            Assert.Contains("[HUD TopLeft] Fuel added: +1800 sec", output);
            Assert.Contains("[HUD Center] The dome's magic rejects weak trophies from the Meadows and Black Forest!", output);
            // 7200 starting fuel plus 1800 from the Draugr trophy gives 9000, so neither the boar
            // trophy nor the wood added anything.
            Assert.Contains("Fuel: 9000 sec", output);
            // Rejected items must stay in the inventory; only the accepted trophy is consumed.
            Assert.Contains("Inventory: TrophyBoar x1, Wood x1", output);
        }

        [Fact]
        public void ZoneIsDrawnSavedAndDeletedOnTheMap()
        {
            using var game = new GameSession();
            string opened = game.Run("build AegisDome_Runestone 0 0", "use", "screen");
            Assert.Contains("Map: Large", opened);
            Assert.Contains("StatusListText: \"AegisDome | Status: INACTIVE", opened);
            // The four corners span −40 to 40, so the square is 80 × 80 = 6400 sq.m; the click at
            // (−39, −39) lands next to the first corner and closes the contour.
            string saved = game.Run("press PencilSquareBtn", "click -40 -40", "click 40 -40", "click 40 40", "click -40 40", "click -39 -39", "hover");
            Assert.Contains("[HUD Center] Safe area successfully saved and ACTIVATED!", saved);
            Assert.Contains("Area: 6400 sq.m", saved);
            Assert.Contains("Status: Dome ACTIVE", saved);
            // A right click inside the zone, while the stone's own editor is open, deletes it;
            // Escape then closes the large map, which is why the screen shows Map: Small.
            string deleted = game.Run("rclick 10 10", "key Escape", "wait 1", "hover", "screen");
            Assert.Contains("[HUD Center] Safe area removed!", deleted);
            Assert.Contains("Status: Dome INACTIVE", deleted);
            Assert.Contains("Map: Small", deleted);
            Assert.DoesNotContain("StatusListText", deleted);
        }

        [Fact]
        public void FuelBurnsByAreaAndRunsOut()
        {
            using var game = new GameSession();
            // A half-width of 300 gives a 600 × 600 m square centred on the stone.
            game.Zone(0, 0, 300);
            // 600 x 600 m burns 1 + 0.0002 x 360000 = 73 s each second.
            string burning = game.Run("wait 10", "hover");
            Assert.Contains("Consumption: 73.00 sec/sec", burning);
            // 7200 - 10 x 73 = 6470, give or take the one-second drain and sync steps.
            Assert.InRange(int.Parse(Regex.Match(burning, "Fuel: (\\d+) sec").Groups[1].Value), 6470 - 73, 6470 + 73);
            // After 100 seconds in total the fuel is gone, since 7200 / 73 ≈ 98.6 seconds of
            // burning empties it.
            string empty = game.Run("wait 90", "hover");
            // The sound plays at the stone's position when the fuel runs out.
            Assert.Contains("[Sound] sfx_charred_death at (0.0, 0.0)", empty);
            Assert.Contains("Fuel: 0 sec", empty);
            Assert.Contains("Status: Dome INACTIVE", empty);
            // One Draugr trophy adds 1800 seconds, enough to reactivate the saved zone without
            // redrawing it.
            string refuelled = game.Run("give TrophyDraugr", "useitem TrophyDraugr", "wait 1", "hover");
            Assert.Contains("Status: Dome ACTIVE", refuelled);
        }

        [Fact]
        public void PlayerIsProtectedOnlyInsideAnActiveZone()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // The player at the stone, inside the 80 × 80 zone, gets the SE_AegisDome effect
            // within a second.
            Assert.Contains("Status effects: SE_AegisDome", game.Run("wait 1", "status"));
            // At x = 100 the player is outside the zone and the effect list is empty; stripping \r
            // lets the match work with either line ending.
            Assert.Contains("Status effects: \n", game.Run("walk 100 0", "wait 1", "status").Replace("\r", ""));
        }

        [Fact]
        public void HostilesAreRemovedAnimalsStayAndBossesPutTheZoneOut()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            string output = game.Run("spawn Greydwarf", "spawn Deer", "wait 2", "world", "hover");
            // Only the text after the world command's echo is searched, so earlier spawn messages
            // naming the Greydwarf do not count.
            Assert.DoesNotContain("Greydwarf(Clone)", output.Substring(output.IndexOf("> world")));
            Assert.Contains("Deer(Clone) at (0.0, 2.0): creature AnimalsVeg", output);
            Assert.Contains("Status: Dome ACTIVE", output);
            // Fuel must end up nearly 1800 seconds above the starting 7200; the 10-second slack
            // covers the drain at 2.28 s/s during the session.
            Assert.True(SafeZoneManager.GetAllZones().Values.Single().Fuel > 7200f + 1800f - 10f);
            string boss = game.Run("spawn Eikthyr", "wait 2", "hover", "world");
            // The boss is healed and stays in the world, while the zone switches to inactive.
            Assert.Contains("[Heal] Eikthyr +250", boss);
            Assert.Contains("[HUD Center] The Fallen consumes the souls of subjects", boss);
            Assert.Contains("Status: Dome INACTIVE", boss);
            Assert.Contains("Eikthyr(Clone) at (0.0, 2.0): creature Boss boss", boss);
        }

        [Fact]
        public void NaturalHostileSpawnsAreBlockedInsideAZone()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // Thirty seconds inside the zone produce no spawn line at all.
            Assert.DoesNotContain("[Spawn]", game.Run("wait 30"));
            // Outside the zone at (300, 0), the same wait spawns a Greydwarf near the player.
            Assert.Contains("[Spawn] Greydwarf at (310.0, 0.0)", game.Run("walk 300 0", "wait 30"));
        }

        [Fact]
        public void RaidsDoNotStartInsideAZone()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            Assert.DoesNotContain("[Event]", game.Run("event army_eikthyr"));
            // The same raid starts once the player stands outside the zone.
            Assert.Contains("[Event] army_eikthyr started at (300.0, 0.0)", game.Run("walk 300 0", "event army_eikthyr"));
        }

        [Fact]
        public void ZonePinsCanBeHiddenAndStayHiddenWhenTheMapRefreshes()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            Assert.Contains("Pin \"AegisDome\" at (0.0, 0.0), icon 64x64, shown", game.Run("pins"));
            // The second and third M close and reopen the map, which refreshes the pins; they must
            // stay hidden afterwards.
            string hidden = game.Run("key M", "press AegisDome_RunestonePinBtn", "key M", "key M", "pins");
            Assert.Contains("[HUD TopLeft] AegisDome pins are hidden", hidden);
            Assert.Contains("icon 64x64, hidden", hidden);
            string shown = game.Run("press AegisDome_RunestonePinBtn", "pins");
            Assert.Contains("[HUD TopLeft] AegisDome pins are shown", shown);
            Assert.Contains("Pin \"AegisDome\" at (0.0, 0.0), icon 64x64, shown", shown);

            // Before the map's next refresh, showing again brings the pin names back as well.
            AegisDomePinFilter.ToggleVisibility();
            AegisDomePinFilter.ToggleVisibility();
            // The minimap's private pin list is read through Harmony reflection so every pin's
            // name object can be checked.
            var pins = (List<Minimap.PinData>)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance)!;
            Assert.All(pins, pin => Assert.True(pin.m_NamePinData!.PinNameGameObject!.activeSelf));
        }

        [Fact]
        public void MapsDrawTheOutlinesAndTheDrawingInProgress()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // A new map gets its outlines from the start: four lines of two triangles.
            Assert.Contains("AegisDome_MapGraphic_Small (AegisDomeMapGraphic): 8 triangles", game.Run("logout", "login", "wait 1", "screen"));
            // Two points left after a right click: two markers, the line between them and the
            // rubber band out to the pointer.
            string drawing = game.Run("use", "press PencilSquareBtn", "click -20 -20", "click 20 -20", "click 20 20", "rclick 60 60", "screen");
            // Sixteen is the saved square's 8 outline triangles plus two for each of the four
            // drawing items named above.
            Assert.Contains("AegisDome_MapGraphic_Large (AegisDomeMapGraphic): 16 triangles", drawing);
            Assert.Contains("StatusListText: \"AegisDome | Status: ACTIVE | Fuel: ", drawing);
            // The consumption follows 1 + 0.0002 × 6400 = 2.28 seconds per second for the 80 × 80
            // zone.
            Assert.Contains("Area: 6400 sq.m | Consumption: 2.28 s/s\"", drawing);
            Assert.Contains("HintText: \"Drawing Mode (Points: 2) | Place points by clicking LMB on the map.\"", drawing);
        }

        [Fact]
        public void DomeBoundaryIsShownAndCanBeSwitchedOff()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // The vertex count is matched by pattern, so any mesh size passes as long as the
            // renderer and particles are active.
            Assert.Matches("AegisDome_Visual_.*: mesh \\d+ vertices, renderer on, particles playing", game.Run("world"));
            Assert.Contains("renderer off, particles stopped", game.Run("AegisDome visualEffect false", "world"));
            Assert.Contains("renderer on, particles playing", game.Run("AegisDome visualEffect true", "world"));
        }

        [Fact]
        public void ConsoleCommandPrintsHelpSwitchesFuelAndEffects()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // An empty or unknown subcommand prints the help text.
            Assert.Contains("[Console] AegisDome commands:", game.Run("AegisDome"));
            Assert.Contains("[Console] AegisDome commands:", game.Run("AegisDome dance"));
            Assert.Contains("[Console] Usage: AegisDome nocost <near|all> [false|true]", game.Run("AegisDome nocost"));
            // Passing false to nocost turns infinite fuel on, and true turns it off, as the
            // printed messages show.
            string infinite = game.Run("AegisDome nocost near false", "wait 2", "hover");
            Assert.Contains("[Console] AegisDome: Infinite fuel ENABLED (∞) for nearest stone.", infinite);
            Assert.Contains("Fuel: ∞", infinite);
            Assert.Contains("Infinite fuel DISABLED for all stones", game.Run("AegisDome nocost all true"));
            Assert.Contains("[Console] AegisDome: Visual effects DISABLED.", game.Run("AegisDome visualEffect false"));
            Assert.Contains("[Console] AegisDome: Visual effects ENABLED.", game.Run("AegisDome visualEffect true"));
        }

        [Fact]
        public void GlobalMapSyncKnowsZonesOfStonesThatAreNotLoaded()
        {
            using (var game = new GameSession())
            {
                game.Zone(0, 0, 40);
                // With the default global sync, a pin for the zone appears after login even with
                // the player 1000 m from the stone.
                Assert.Contains("Pin \"AegisDome\" at (0.0, 0.0)", game.Run("walk 1000 0", "logout", "login", "wait 2", "pins"));
            }
            using (var game = new GameSession("[Sync]\nEnableGlobalMapSync = false\n"))
            {
                game.Zone(0, 0, 40);
                // With global sync switched off in the config file, the distant zone has no pin
                // after login.
                Assert.Contains("No pins.", game.Run("walk 1000 0", "logout", "login", "wait 2", "pins"));
                // Coming back near the stone loads it, and its pin returns.
                Assert.Contains("Pin \"AegisDome\" at (0.0, 0.0)", game.Run("walk 0 0", "wait 2", "pins"));
            }
        }

        [Fact]
        public void LogoutClearsZonesAndLoginRegistersThemAgain()
        {
            using var game = new GameSession("[Sync]\nEnableGlobalMapSync = false\n");
            game.Zone(0, 0, 40);
            game.Run("logout");
            // Logging out must leave no registered zones and no dome visuals in the scene.
            Assert.Empty(SafeZoneManager.GetAllZones());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<AegisDomeWorldVisual>(UnityEngine.FindObjectsSortMode.None));
            // Sync is off here, so the pin and the visual after login come from the stone near the
            // player.
            string back = game.Run("login", "wait 2", "pins", "world");
            Assert.Contains("Pin \"AegisDome\" at (0.0, 0.0)", back);
            Assert.Contains("renderer on, particles playing", back);
        }

        [Fact]
        public void BreakingTheStoneWipesItsZoneAndClosesItsEditor()
        {
            using var game = new GameSession();
            game.Zone(0, 0, 40);
            // The stone is destroyed while its editor is open, and that closes the large map.
            string output = game.Run("use", "destroy", "screen", "pins", "world");
            Assert.Contains("Map: Small", output);
            Assert.Contains("No pins.", output);
            Assert.DoesNotContain("AegisDome_", output.Substring(output.IndexOf("> world")));
            Assert.Empty(SafeZoneManager.GetAllZones());
            var runestones = new System.Collections.Generic.List<ZDO>();
            int index = 0;
            // A search of all stored world objects for the runestone prefab must find none left.
            ZDOMan.instance!.GetAllZDOsWithPrefabIterative("AegisDome_Runestone", runestones, ref index);
            Assert.Empty(runestones);
        }

        [Fact]
        public void TextsFollowTheChosenLanguage()
        {
            using var game = new GameSession();
            try
            {
                game.Zone(0, 0, 40);
                // Each language switch is followed by a wait before the texts are checked.
                string russian = game.Run("lang Russian", "wait 3", "hover", "use", "screen", "give TrophyBoar", "useitem TrophyBoar");
                Assert.Contains("Статус: Купол АКТИВЕН", russian);
                Assert.Contains("StatusListText: \"AegisDome | Статус: АКТИВЕН", russian);
                Assert.Contains("[HUD Center] Магия купола отвергает слабые трофеи Лугов и Черного Леса!", russian);
                Assert.Contains("Статус: Купол АКТИВНИЙ", game.Run("lang Ukrainian", "wait 3", "hover"));
                Assert.Contains("Estado: Cúpula ACTIVA", game.Run("lang Spanish", "wait 3", "hover"));
            }
            finally
            {
                // English is restored even when an assertion fails, since the other tests match
                // English text.
                game.Run("lang English", "wait 3");
            }
        }
    }
}

/*
 * Runs a fresh server per test and checks world behaviour only through the sync and desync
 * messages a client receives: enemy zones filling and growing, one boss, distance-based sending
 * and dropping, and activity following player presence.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Uses exact float equality, so only coordinates sent as exactly these values match.
        /// </summary>
        static bool At(JObject sync, float x, float y) => (float)sync["x"] == x && (float)sync["y"] == y;

        [Fact]
        public void Zones_fill_half_at_start_grow_every_20_seconds_and_hold_one_boss()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            var player = alice.LogIn("alice");

            // Only syncs logged during LogIn count, so these are the slimes present when the
            // player arrives.
            var slimes = alice.Logged("sync").Where(d => (string)d["name"] == "Slime").ToArray();
            Assert.Equal(2, slimes.Select(d => (int)d["id"]).Distinct().Count()); // half of 4
            Assert.All(slimes, d => Assert.True((float)d["x"] >= 105 && (float)d["x"] < 120 && (float)d["y"] >= 105 && (float)d["y"] < 120));

            // A slime id not seen at login shows that the zone grew within Wait's 30 seconds.
            alice.Wait("sync", d => (string)d["name"] == "Slime" && !slimes.Any(s => (int)s["id"] == (int)d["id"]));

            alice.Move(player, 165, 165);
            alice.Wait("sync", d => (string)d["name"] == "The Mad Lad");
            // Reads every boss sync already sent, so a second boss id would be caught.
            alice.Barrier();
            Assert.Single(alice.Logged("sync").Where(d => (string)d["name"] == "The Mad Lad").Select(d => (int)d["id"]).Distinct());
        }

        [Fact]
        public void A_client_is_sent_what_is_near_its_player_and_loses_what_is_far()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            var player = alice.LogIn("alice");

            var tiles = alice.Logged("sync").Where(d => (string)d["name"] == "grass").ToArray();
            Assert.All(tiles, d => Assert.True(Math.Pow((float)d["x"] - 100, 2) + Math.Pow((float)d["y"] - 100, 2) <= 30 * 30));
            var spawnTile = (int)tiles.Single(d => At(d, 100, 100))["id"];
            var tile30West = (int)tiles.Single(d => At(d, 70, 100))["id"];

            alice.Move(player, 35, 100);
            // The spawn tile is 65 away from 35,100, so it is dropped.
            alice.Wait("desync", d => (int)d["id"] == spawnTile);
            alice.Barrier();
            Assert.DoesNotContain(alice.Logged("desync"), d => (int)d["id"] == tile30West); // 35 away: kept until 40

            alice.Move(player, 15, 100);
            // The wall at 0,80 is 25 away from 15,100, which is within 30.
            alice.Wait("sync", d => (string)d["name"] == "wall" && At(d, 0, 80));
            // The tile at 70,100 is now 55 away, past 40.
            alice.Wait("desync", d => (int)d["id"] == tile30West);
        }

        [Fact]
        public void Tiles_and_enemies_are_active_only_while_a_player_is_near()
        {
            using var server = new ServerProcess();
            using var watcher = new Client();
            // Not in a using, so it can be disposed mid-test as a player leaving; the watcher
            // never logs in.
            var alice = new Client();
            var player = alice.LogIn("alice");
            // Alice's first syncs show the spawn area as inactive, from before her arrival takes
            // effect.
            Assert.False((bool)alice.Logged("sync").First(d => At(d, 100, 100))["active"]);
            Assert.All(alice.Logged("sync").Where(d => (string)d["name"] == "Slime"), d => Assert.False((bool)d["active"]));

            watcher.Wait("sync", d => At(d, 100, 100) && (bool)d["active"]);
            watcher.Wait("sync", d => (string)d["name"] == "Slime" && (bool)d["active"]);

            alice.Move(player, 20, 20);
            watcher.Wait("sync", d => At(d, 20, 20) && (bool)d["active"]);
            watcher.Wait("sync", d => At(d, 100, 100) && !(bool)d["active"]);

            alice.Dispose();
            watcher.Wait("sync", d => At(d, 20, 20) && !(bool)d["active"]);
        }
    }
}

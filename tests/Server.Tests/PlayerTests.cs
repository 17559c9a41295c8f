/*
 * End-to-end tests that start a server process, connect clients to it and follow the messages they
 * receive, checking registration and login, refusal reasons, chat routing and response codes, the
 * player list, saved player state and leaving. Besides messages, they read the server's
 * authentication and storage files and its console output to confirm side effects.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void Registers_then_logs_in_again_in_any_case_with_the_same_id()
        {
            using var server = new ServerProcess();
            using (var alice = new Client())
            using (var bob = new Client())
            {
                alice.Authenticate("alice");
                bob.Authenticate("bob");
                alice.WaitMessage("alice has joined the game!");
                alice.Wait("sync", d => d["name"].Type == JTokenType.Null); // the chat object
                var player = alice.Wait("sync", d => (string)d["name"] == "alice");
                // A new player appears at SharedGame.SpawnPoint, (100, 100).
                Assert.Equal((100f, 100f), ((float)player["x"], (float)player["y"]));
                bob.WaitMessage("bob has joined the game!");
            }
            // Each account file keeps a stored secret on its first line and the user id on its
            // second; that id reappears in the login log line checked at the end.
            var saved = File.ReadAllText(Path.Combine(server.dir, "authentication", "alice")).Split('\n');
            var bobs = File.ReadAllText(Path.Combine(server.dir, "authentication", "bob")).Split('\n');
            Assert.NotEqual(saved[0], bobs[0]); // the same secret, salted apart
            Assert.NotEqual(saved[1], bobs[1]); // registered at once

            var carols = Path.Combine(server.dir, "authentication", "carol");
            // A bare SHA-512 hex digest with id 7; after one login the file must hold 32 hex
            // characters of salt, a colon and a 128-character digest, with the id unchanged.
            File.WriteAllText(carols, Convert.ToHexStringLower(SHA512.HashData("secret"u8)) + "\n7"); // stored before salting
            using (var carol = new Client()) carol.LogIn("carol");
            Assert.Matches("^[0-9a-f]{32}:[0-9a-f]{128}\n7$", File.ReadAllText(carols));

            using var again = new Client();
            // Names match without regard to case: ALICE logs in as alice, and the log then holds
            // two successful logins with the id saved at registration.
            again.Authenticate("ALICE");
            again.WaitMessage("alice has joined the game!");
            Assert.True(SpinWait.SpinUntil(() => server.output.Count(l => l == $"User with id {saved[1]} and username alice was successfully authenticated") == 2, 10000));
        }

        [Fact]
        public void Refuses_wrong_secret_wrong_version_a_name_in_play_an_empty_name_and_a_full_server()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            alice.LogIn("alice");

            // Authenticates with the given values and expects an exit_reason starting with reason;
            // for a wrong version and a full server the test does not wait for the connection to
            // close.
            void Refused(string username, string secret, string version, string reason, bool closed)
            {
                using var client = new Client();
                client.Authenticate(username, secret, version);
                Assert.StartsWith(reason, (string)client.Wait("exit_reason")["exit_reason"]);
                if (closed) client.WaitClosed();
            }
            // An existing name in another case still has its password checked, and an empty name
            // is refused as a wrong password.
            Refused("Alice", "wrong", "vSA1.1.1", "Your password was wrong.", true);
            Refused("bob", "secret", "vSA1.0.0", "Your version was wrong.", false);
            Refused("ALICE", "secret", "vSA1.1.1", "Someone else with your username was already logged in", true);
            Refused("", "secret", "vSA1.1.1", "Your password was wrong.", true);

            // Nineteen more players plus alice make 20, so the next one is told the server is full
            // at (20/20).
            var players = Enumerable.Range(1, 19).Select(i => new Client()).ToArray();
            for (int i = 0; i < players.Length; i++) players[i].LogIn("player" + i);
            Refused("late", "secret", "vSA1.1.1", "The server was full. (20/20)", false);
            foreach (var player in players) player.Dispose();
        }

        [Fact]
        public void Chat_goes_to_the_world_or_to_one_player_and_answers_the_sender()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            using var bob = new Client();
            using (var carol = new Client()) carol.LogIn("carol");
            alice.LogIn("alice");
            bob.LogIn("bob");

            // The first send carries a correlation id that is not a Guid and must get no answer,
            // so the first callback the sender receives has to carry the second send's id.
            int Say(Client sender, string receiver, string message)
            {
                var id = Guid.NewGuid();
                sender.Send("send_message", new { receiver, message, correlation_id = "not a guid" }); // ignored
                sender.Send("send_message", new { receiver, message, correlation_id = id });
                var callback = sender.Wait("send_message_callback");
                Assert.Equal(id, (Guid)callback["correlation_id"]);
                return (int)callback["response"];
            }
            // Responses: 1 when sent to the world with an empty receiver or to a player named in
            // any case, 2 to oneself, 3 to an unknown name, 4 to a registered player who is
            // offline, and 0 from a client not logged in.
            Assert.Equal(1, Say(alice, "", "hello all"));
            Assert.Equal(1, Say(alice, "BOB", "hi bob"));
            Assert.Equal(2, Say(alice, "Alice", "me"));
            Assert.Equal(3, Say(alice, "nobody", "anyone?"));
            Assert.Equal(4, Say(alice, "carol", "offline"));
            using (var stranger = new Client()) Assert.Equal(0, Say(stranger, "", "not logged in"));

            // A world message reaches bob with type "world" and alice as sender; a private one has
            // type "pm".
            var world = bob.WaitMessage("hello all");
            Assert.Equal(("world", "alice"), ((string)world["type"], (string)world["sender"]));
            Assert.Equal("pm", (string)bob.WaitMessage("hi bob")["type"]);
        }

        [Fact]
        public void Player_list_goes_to_the_asking_client_alone()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            using var bob = new Client();
            alice.LogIn("alice");
            bob.LogIn("bob");

            bob.Send("RequestPlayerList", new { });
            // Only bob asked, so he gets the list of both names with "Server" as sender.
            var list = bob.Wait("receive_message", d => ((string)d["message"]).StartsWith("Current players"));
            Assert.Equal(("Server", "Current players (2): alice, bob"), ((string)list["sender"], (string)list["message"]));

            // Alice's next message that is not a join notice is her own world message, which shows
            // no player list reached her.
            alice.Send("send_message", new { receiver = "", message = "after", correlation_id = Guid.NewGuid() });
            Assert.Equal("after", (string)alice.Wait("receive_message", d => !((string)d["message"]).EndsWith("has joined the game!"))["message"]);
        }

        [Fact]
        public void A_new_player_gets_defaults_a_stored_one_its_stored_state_and_both_are_saved_on_leaving()
        {
            using var server = new ServerProcess();
            using (var alice = new Client()) alice.LogIn("alice");
            // A first login stores defaults under user id 1: no gold, the spawn point, a level 1
            // weapon and armor, and hp equal to that armor's maxHp in content.json.
            var saved = server.ReadWhen("storage/1", d => true);
            var content = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json")));
            Assert.Equal((0, 100f, 100f), ((int)saved["gold"], (float)saved["pos_x"], (float)saved["pos_y"]));
            Assert.Equal(1, (int)content["Weapons"][(string)saved["weapon_id"]]["level"]);
            Assert.Equal(1, (int)content["Armors"][(string)saved["armor_id"]]["level"]);
            Assert.Equal((int)content["Armors"][(string)saved["armor_id"]]["maxHp"], (int)saved["hp"]);

            // Written over the saved record before the next login, which must place the player at
            // (50, 60) from it.
            var stored = new JObject { ["user_id"] = 1, ["gold"] = 42, ["hp"] = 7, ["pos_x"] = 50f, ["pos_y"] = 60f, ["weapon_id"] = "iron_sword", ["armor_id"] = "chainmail" };
            File.WriteAllText(Path.Combine(server.dir, "storage", "1"), stored.ToString());
            using (var alice = new Client())
            {
                var player = alice.LogIn("alice");
                alice.Wait("sync", d => (string)d["name"] == "alice" && (float)d["x"] == 50f && (float)d["y"] == 60f);
                alice.Move(player, 70, 80);
                alice.Wait("sync", d => (string)d["name"] == "alice" && (float)d["x"] == 70f);
            }
            stored["pos_x"] = 70f;
            stored["pos_y"] = 80f;
            // After the move to (70, 80) and leaving, the record equals the stored one with only
            // the position changed, so gold 42 and hp 7 are kept as loaded.
            Assert.True(JToken.DeepEquals(stored, server.ReadWhen("storage/1", d => (float)d["pos_x"] == 70f)));
        }

        [Fact]
        public void A_stored_player_is_not_saved_over_when_it_leaves_before_its_load_or_can_not_be_loaded()
        {
            using var server = new ServerProcess();
            using (var alice = new Client()) alice.LogIn("alice");
            server.ReadWhen("storage/1", d => true);
            var path = Path.Combine(server.dir, "storage", "1");

            // Writes a record, joins and leaves, waits for a new "Connection lost" line and then
            // expects the file to stay unchanged for a second.
            void LeavesKeeping(string stored, bool afterLoad)
            {
                File.WriteAllText(path, stored);
                var lost = server.output.Count(l => l.StartsWith("Connection lost"));
                using (var alice = new Client())
                {
                    alice.Authenticate("alice");
                    alice.WaitMessage("alice has joined the game!");
                    if (afterLoad) for (int i = 0; i < 2; i++) alice.Wait("sync", d => (string)d["name"] == "alice"); // the second is the loaded one
                }
                Assert.True(SpinWait.SpinUntil(() => server.output.Count(l => l.StartsWith("Connection lost")) > lost, 10000));
                Assert.False(SpinWait.SpinUntil(() => File.ReadAllText(path) != stored, 1000), "saved over");
            }
            // A full record, left right after joining and before the player state is loaded.
            LeavesKeeping(new JObject { ["user_id"] = 1, ["gold"] = 42, ["hp"] = 7, ["pos_x"] = 50f, ["pos_y"] = 60f, ["weapon_id"] = "iron_sword", ["armor_id"] = "chainmail" }.ToString(), false);
            // A record without hp, position or item ids; the client waits for two player syncs
            // before leaving.
            LeavesKeeping("{\"user_id\": 1, \"gold\": 42}", true);
        }

        [Fact]
        public void Leaving_tells_the_others_destroys_the_player_and_lets_it_log_in_again()
        {
            using var server = new ServerProcess();
            using var alice = new Client();
            alice.LogIn("alice");
            // Not in a using, so bob can be disposed partway through the test.
            var bob = new Client();
            var bobsPlayer = bob.LogIn("bob");
            alice.Wait("sync", d => (string)d["name"] == "bob");

            bob.Dispose();
            alice.WaitMessage("bob has disconnected.");
            // Bob leaving sends alice a disconnect notice and a destroy for his player object, and
            // his state is saved under user id 2.
            alice.Wait("destroy", d => (int)d["id"] == (int)bobsPlayer["id"]);
            server.ReadWhen("storage/2", d => (int)d["user_id"] == 2);

            // A client that leaves right after authenticating must not stop carol from logging in,
            // and bob, gone earlier, can log in again.
            using (var gone = new Client()) gone.Authenticate("carol"); // leaves while it is authenticated
            using var carol = new Client();
            carol.LogIn("carol");

            using var again = new Client();
            again.LogIn("bob");
        }
    }
}

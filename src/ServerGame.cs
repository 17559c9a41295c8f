/*
 * Runs the server session: it opens the network manager, registers handlers for authentication,
 * the player list and chat messages, and builds the world on start. An authenticate call must pass
 * capacity and version checks, then the credential check runs on a worker thread. On success the
 * client gets a player object with storage, sync and nearby-enabler components, tracked in a map
 * keyed by client id. That map also drives chat routing and the player list. A lost connection
 * saves and drops the player and destroys objects the client owns.
 */
using System;
using Newtonsoft.Json.Linq;
using GameShared;
using Server.Builders;
using Server.Modules;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using VikingEngine;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;
using GameShared.Components;

namespace Server
{
    public class ServerGame : SharedGame
    {
        /// <summary>
        /// Capacity counts authenticated players in playerGameobjects, not raw connections.
        /// </summary>
        private const int MAX_USERS = 20;
        public readonly NetworkManagerServer net;

        /// <summary>
        /// Holds authenticated players only; the client Guid is the key used by every handler and
        /// by net calls aimed at one client.
        /// </summary>
        private Dictionary<Guid, GameObject> playerGameobjects = new Dictionary<Guid, GameObject>();

        public ServerGame()
        {
            this.net = new NetworkManagerServer(12537, this);
            this.net.OnConnectionLost += this.Net_OnConnectionLost;
            this.net.SubscribeFunc("authenticate", this.Authenticate);
            this.net.SubscribeFunc("RequestPlayerList", this.RequestPlayerList);
            this.net.SubscribeFunc("send_message", this.SendMessage);
        }

        private void SendMessage(JObject json, IPEndPoint endpoint, Guid otherId)
        {
            // A malformed request gets no reply, not even a callback.
            var (correct_json, receiver, message, correlationId) = JsonHelper.Json.Unmake<string, string, Guid>(json, "receiver", "message", "correlation_id");

            if (!correct_json) return;

            // Internal remains the result when the sender has no player object, so that client
            // still receives a callback carrying it.
            MessageResponse response = MessageResponse.Internal;
            if (playerGameobjects.ContainsKey(otherId))
            {
                var username = playerGameobjects[otherId].Name;
                // An empty receiver means a world message sent to every tracked player, the sender
                // included.
                if (receiver == "")
                {
                    net.InvokeFunc("receive_message", JsonHelper.Json.Make("type", "world", "sender", username, "message", message), playerGameobjects.Keys.ToArray());
                    response = MessageResponse.Sent;
                } else
                {
                    // FirstOrDefault over the dictionary yields a default pair with a null Value
                    // when no online player has that name, and that null is tested below.
                    var client = playerGameobjects.FirstOrDefault(pair => pair.Value.Name.ToLower() == receiver.ToLower());

                    // Checks run in order: receiver is the sender, no such account, account not
                    // online, then delivery; all name comparisons ignore case.
                    if (receiver.ToLower() == username.ToLower())
                    {
                        response = MessageResponse.ReceiverIsSender;
                    } else if (!AuthenticationModule.DoesUserExist(receiver))
                    {
                        response = MessageResponse.NoExistingUser;
                    } else if (client.Value == null)
                    {
                        response = MessageResponse.UserNotOnServer;
                    } else
                    {
                        net.InvokeFunc("receive_message", JsonHelper.Json.Make("type", "pm", "sender", username, "message", message), client.Key);
                        response = MessageResponse.Sent;
                    }
                }
            }

            // The callback echoes the receiver, message and correlation id together with the
            // numeric response.
            net.InvokeFunc("send_message_callback", JsonHelper.Json.Make("receiver", receiver, "message", message, "correlation_id", correlationId, "response", (int)response), otherId);
            
        }

        private void Net_OnConnectionLost(string reason, IPEndPoint endpoint, Guid otherId)
        {
            Console.WriteLine($"Connection lost to {otherId}: {reason}");
            // Save runs before the entry is removed, while the storage handler can still be
            // reached through the map.
            if (playerGameobjects.ContainsKey(otherId))
            {
                ServerChat.I.SendMessageServer(playerGameobjects[otherId].Name + " has disconnected.", MessageType.InternalServer);
                playerGameobjects[otherId].GetComponent<PlayerStorageHandler>().Save();
                playerGameobjects.Remove(otherId);
            }

            // destroy all gameobjects owned by me
            foreach (var go in worldScene.GameObjects)
            {
                // The break stops at the first matching component, so each object gets at most one
                // Destroy call.
                foreach(var comp in go.AllComponents)
                {
                    if (comp is NetworkComponent netComp && netComp.Owner == otherId) {
                        net.Destroy(go);
                        break;
                    }
                }
            }
        }

        private void RequestPlayerList(JObject json, IPEndPoint endpoint, Guid otherId)
        {
            // With two players this yields text such as "Current players (2): a, b", sent only to
            // the requester.
            var playersAsString = $"Current players ({playerGameobjects.Count}): " + String.Join(", ", playerGameobjects.Select(go => go.Value.Name));

            ServerChat.I.SendMessageServer(playersAsString, MessageType.InternalServer, otherId);
        }

        private void SendExitReason(string reason, Guid otherId)
        {
            net.InvokeFunc("exit_reason", JsonHelper.Json.Make("exit_reason", reason), otherId);
        }

        private void Authenticate(JObject json, IPEndPoint endpoint, Guid otherId)
        {
            var (correct_json, token, version) = JsonHelper.Json.Unmake<string, string>(json, "token", "version");

            if (!correct_json) return;

            // With MAX_USERS at 20, a request arriving while 20 players are tracked gets the exit
            // reason, and no credential check is run.
            if(playerGameobjects.Count >= MAX_USERS)
            {
                Console.WriteLine($"Authenticate request denied from {otherId} because the server was full. ({playerGameobjects.Count}/{MAX_USERS})");
                SendExitReason($"The server was full. ({playerGameobjects.Count}/{MAX_USERS})", otherId);
                return;
            }

            // The reported version must equal this exact string; any other value is refused.
            if (version != "vSA1.1.1")
            {
                Console.WriteLine($"Authenticate request denied from {otherId} because they reported version {version} but server is running vSA1.1.1");
                SendExitReason($"Your version was wrong. The server is running vSA1.1.1 but your client reported {version}", otherId);
                return;
            }

            // The file-based credential check runs on a worker thread; Dispatch hands its result
            // back to the engine thread for NewPlayerAuthenticated.
            Engine.NewSafeThread(
                    delegate
                    {
                        // The token is parsed as JSON text and must carry the "username" and
                        // "secret" keys that AuthenticationModule reads.
                        var result = AuthenticationModule.Authenticate(JsonHelper.Json.Make(token));
                        Engine.I.Dispatch(() => NewPlayerAuthenticated(token, otherId, result));
                    }).Start();
        }

        private void NewPlayerAuthenticated(string token, Guid clientId, JObject data)
        {
            if (!net.Connections.Any(c => c.id == clientId)) return; // the client left while it was authenticated
            var (correct_json, success, id, username) = JsonHelper.Json.Unmake<bool, int, string>(data, "success", "id", "username");

            var alreadyJoined = false;
            if (correct_json && success)
                alreadyJoined = playerGameobjects.Count >= 1 && playerGameobjects.Any(go => go.Value.Name.ToLower() == username.ToLower());

            if(correct_json && success && !alreadyJoined) {
                Console.WriteLine($"User with id {id} and username {username} was successfully authenticated");
                
                ServerChat.I.SendMessageServer(username + " has joined the game!", MessageType.InternalServer);

                // The player object is owned by the client id, which the added components also
                // receive; the storage handler gets the account id from the login result.
                var go = net.Instantiate(new PlayerBuilder(username), this.worldScene, clientId);
                go.AddComponent(new PlayerStorageHandler(this, id, token, clientId));
                go.AddComponent(new PlayerGameObjectSyncer(this.net, clientId));
                go.AddComponent(new PlayerNearbyObjectEnabler());

                this.playerGameobjects.Add(clientId, go);

                // Sends the chat object to this client only, since the connection was not part of
                // earlier syncs.
                net.Sync(ServerChat.I.GameObject, clientId);
            }
            else
            {
                // Only the first failing reason is sent, and the client is kicked in every failure
                // case.
                if (!correct_json)
                    SendExitReason("The server was unable to authenticate you. Most likely a problem occured at the login server.", clientId);
                else if (!success)
                    SendExitReason("Your password was wrong.", clientId);
                else if (alreadyJoined)
                    SendExitReason("Someone else with your username was already logged in to this server.", clientId);

                Console.WriteLine($"Authentication failed, kicking {clientId}");
                this.net.Kick(clientId);
            }
        }

        public override void OnClosing()
        {
            net.Close();
            base.OnClosing();
        }

        public override void OnStart()
        {
            Console.WriteLine("Server started using version vSA1.1.1");

            // World tiles are tagged by Generate, and the tag search below finds them only after
            // it has run.
            MapGenerator.Generate(worldScene);
            
            worldScene.AddGameObject(new GameObject().AddComponent<EnemyZoneManager>(new EnemyZoneManager(this.worldScene, this.net)).GameObject);

            foreach (var go in worldScene.FindObjectsByTag("world_tile"))
            {
                // Every world tile deactivates itself on Start and stays off until a player's
                // enabler registers with it.
                go.AddComponent<OnlyActiveWhileNearPlayer>(new OnlyActiveWhileNearPlayer(this.net));
            }

            // The chat object is owned by the server's own network id.
            this.net.Instantiate(new ServerChatBuilder(), this.worldScene, net.id);
        }
    }
}

/*
 * Keeps a game object switched off until at least one player is near it. Start tags the object and
 * deactivates it. Nearby-player components then call RegisterPlayer and DeregisterPlayer: the
 * first registration switches the object on, and removal of the last player switches it off. Each
 * switch is pushed to clients through Sync.
 */
using System.Collections.Generic;
using VikingEngine;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;

namespace Server
{
    class OnlyActiveWhileNearPlayer : Component
    {
        public const string tag = "only_active_while_near_player";

        private NetworkManagerServer server;
        private List<PlayerNearbyObjectEnabler> players = new List<PlayerNearbyObjectEnabler>();

        public OnlyActiveWhileNearPlayer(NetworkManagerServer server)
        {
            this.server = server;
        }

        public override void Start()
        {
            GameObject.AddTag(OnlyActiveWhileNearPlayer.tag);
            GameObject.Active = false;

            base.Start();
        }

        public void RegisterPlayer(PlayerNearbyObjectEnabler player)
        {
            // Duplicate registrations are ignored, so the list holds each player at most once and
            // a single deregistration removes it.
            if (players.Contains(player)) return;

            players.Add(player);

            if (!GameObject.Active)
            {
                GameObject.Active = true;
                this.server.Sync(GameObject);
            }
        }

        public void DeregisterPlayer(PlayerNearbyObjectEnabler player)
        {
            players.Remove(player);

            if (GameObject.Active && players.Count < 1)
            {
                GameObject.Active = false;
                this.server.Sync(GameObject);
            }
        }
    }
}

/*
 * Keeps the enemy population in each map zone topped up. The constructor takes the zone array from
 * MapGenerator, and Start launches a coroutine that first fills each zone to about half its
 * maximum. After that, every 20 seconds, the coroutine adds one enemy to each zone that is below
 * its maximum. Every spawn goes through SpawnEnemy, which holds back boss zones using the shared
 * boss kill time and any high-level enemy already present, then instantiates an EnemyBuilder over
 * the network under the server's own id.
 */
using GameShared;
using System.Linq;
using System.Collections;
using GameShared.Components;
using System.Collections.Generic;
using VikingEngine;
using VikingEngine.Network;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;
using Server.Modules;
using Newtonsoft.Json.Linq;
using Server.Builders;
using System.IO.Compression;
using Newtonsoft.Json;

namespace Server
{
    public class EnemyZoneManager : Component
    {
        private Scene scene;
        private EnemyZone[] zones;
        private NetworkManagerServer net;
        private float nextUpdateTime;
        public EnemyZoneManager(Scene scene, NetworkManagerServer net)
        {
            this.scene = scene;
            this.net = net;
            this.zones = MapGenerator.GetZones();
        }

        public override void Start()
        {
            this.StartCoroutine(SpawnCoroutine());
            base.Start();
        }

        private void SpawnEnemy(EnemyZone zone)
        {
            // A blocked boss zone returns without spawning, so it can stay empty across many
            // 20-second ticks until both checks pass.
            if (zone.enemyContent.IsBoss)
            {
                // if there is an enemy above level 10, do not spawn any new bosses
                if (GameObject.Scene.FindObjectsByTag("enemy").Select(go => go.GetComponent<EnemyBehavior>()).Any(enemy => enemy != null && enemy.Level > 10)) return;

                // respawn the boss after 15 minutes
                if (Engine.TotalSeconds - SharedGame.I.bossKillTime < 900) return;

                // reset "boss dead" flag for its respawn
                SharedGame.I.bossKilled = false;

                ServerChat.I?.SendMessageServer("Once again, The Mad Lad rises from the ashes...");
            }

            net.Instantiate(new EnemyBuilder(net, zone), scene, this.net.id);
        }

        private IEnumerator SpawnCoroutine()
        {
            // initially fill all zones
            foreach (var zone in zones)
            {
                // The int counter is compared with a float half, which rounds up: a maximum of 5
                // runs i = 0, 1, 2 and spawns three enemies, while a maximum of 4 spawns two.
                for(int i = 0; i < zone.MaxEnemiesInZone() / 2f; i++)
                {
                    SpawnEnemy(zone);
                }
            }

            while(true)
            {
                yield return new WaitSeconds(20f);

                // every 20 seconds spawn a new enemy in each zone that is below its maximum
                foreach (var zone in zones)
                {
                    // A zone at or above its cap is skipped, so each tick adds at most one enemy
                    // per zone.
                    if (zone.EnemiesInZone() >= zone.MaxEnemiesInZone())
                    {
                        continue;
                    }

                    SpawnEnemy(zone);
                }
            }
        }
    }
}

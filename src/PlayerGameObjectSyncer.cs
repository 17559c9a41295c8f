/*
 * Decides which "auto_sync" objects one client receives, based on their distance from the player
 * object this component sits on. Every second, SyncCoroutine walks the client connection's
 * components, desyncs objects now farther than 40 units, and syncs objects found within 30 units
 * that it is not already tracking. Because of the gap between the two ranges, an object between 30
 * and 40 units keeps whatever state it had. Separately, every 60 seconds ResyncSynced sends a
 * fresh sync of every object the connection holds components for.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingEngine;
using VikingEngine.Network;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;

namespace Server
{
    class PlayerGameObjectSyncer : Component
    {
        private const float DesyncRange = 40f;
        /// <summary>
        /// 30 units, three quarters of the desync range.
        /// </summary>
        private const float SyncRange = DesyncRange * 0.75f;
        private const float SyncInterval = 1f;
        private const float ResyncInterval = 60f;

        private NetworkManagerServer net;
        private System.Guid clientId;

        public PlayerGameObjectSyncer(NetworkManagerServer net, System.Guid clientId)
        {
            this.net = net;
            this.clientId = clientId;
        }

        public override void Start()
        {
            this.StartCoroutine(SyncCoroutine());
            this.StartCoroutine(ResyncSynced());
            base.Start();
        }

        private IEnumerator ResyncSynced()
        {
            // The connection is looked up once, when the coroutine starts, and that same object is
            // used on every pass.
            var connection = net.Connections.FirstOrDefault(c => c.id == clientId);
            while(true) 
            {
                yield return new WaitSeconds(ResyncInterval);

                List<GameObject> syncGameObjects = new List<GameObject>();
                // Several components can share one game object; the list keeps one entry per
                // object, so each is synced once per pass.
                foreach (var comp in connection.components.ToArray())
                {
                    if (syncGameObjects.Contains(comp.GameObject))
                    {
                        continue;
                    }

                    syncGameObjects.Add(comp.GameObject);
                }

                foreach (GameObject go in syncGameObjects)
                {
                    net.Sync(go, clientId);
                }
            }
        }

        private IEnumerator SyncCoroutine()
        {
            var connection = net.Connections.FirstOrDefault(c => c.id == clientId);
            while(true)
            {
                var alreadySyncedGameObjects = new List<GameObject>();
                var desyncGameObjects = new List<GameObject>();
                foreach(var comp in connection.components.ToArray())
                {
                    // Objects without the auto_sync tag are never desynced here, whatever their
                    // distance.
                    if (!comp.GameObject.HasTag("auto_sync"))
                    {
                        continue;
                    }

                    if (desyncGameObjects.Contains(comp.GameObject))
                    {
                        continue;
                    }

                    if (alreadySyncedGameObjects.Contains(comp.GameObject))
                    {
                        continue;
                    }

                    // Compares squared distances with 40 squared, 1600, which avoids a square
                    // root; an object exactly 40 units away stays synced.
                    if (Vector2.DistanceSqr(comp.GameObject.Transform.Position, GameObject.Transform.Position) > DesyncRange * DesyncRange)
                    {
                        desyncGameObjects.Add(comp.GameObject);
                    } else
                    {
                        alreadySyncedGameObjects.Add(comp.GameObject);
                    }
                }

                foreach(var go in desyncGameObjects)
                {
                    net.Desync(go, clientId);
                }

                List<GameObject> syncGameObjects = new List<GameObject>();
                // Candidates come from a 30-unit search; objects already tracked or just desynced
                // are skipped, so only newly close objects get a Sync.
                foreach (var go in GameObject.Scene.FindGameObjectsWithinDistance(GameObject.Transform, SyncRange, "auto_sync"))
                {
                    if (desyncGameObjects.Contains(go))
                    {
                        continue;
                    }

                    if (alreadySyncedGameObjects.Contains(go))
                    {
                        continue;
                    }

                    syncGameObjects.Add(go);
                }

                foreach (GameObject go in syncGameObjects)
                {
                    net.Sync(go, clientId);
                }

                // The wait comes at the end of the loop, so the first pass runs as soon as the
                // coroutine starts.
                yield return new WaitSeconds(SyncInterval);
            }
        }
    }
}

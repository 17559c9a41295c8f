/*
 * Tracks which OnlyActiveWhileNearPlayer objects lie within 35 units of this player and keeps
 * their registrations current. Once a second it compares the objects now in range with the
 * previous set, deregistering from objects it has left and registering with objects it has
 * reached. On removal it deregisters from every object still held, so those objects can switch off
 * once no player remains.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingEngine;

namespace Server
{
    class PlayerNearbyObjectEnabler : Component
    {
        const float ActiveRange = 35f;
        const float UpdateInterval = 1f;

        List<OnlyActiveWhileNearPlayer> previouslyActive = new List<OnlyActiveWhileNearPlayer>();

        public override void Start()
        {
            this.StartCoroutine(SetActiveCoroutine());
            base.Start();
        }

        private IEnumerator SetActiveCoroutine()
        {
            yield return new WaitSeconds(UpdateInterval);
            while(true)
            {
                // The search filters by tag first, then drops any object lacking the component, so
                // every entry in nowActive holds one.
                var nowActive = GameObject.Scene.FindGameObjectsWithinDistance(GameObject.Transform, ActiveRange, OnlyActiveWhileNearPlayer.tag)
                    .Where(go => go.GetComponent<OnlyActiveWhileNearPlayer>() != null)
                    .Select(go => go.GetComponent<OnlyActiveWhileNearPlayer>()).ToList();

                // disable/deregister gameobjects we were previously near
                foreach(var c in previouslyActive)
                {
                    if (!nowActive.Contains(c)) c.DeregisterPlayer(this);
                }

                // enable/register gameobjects we are now near
                foreach(var c in nowActive)
                {
                    if (!previouslyActive.Contains(c)) c.RegisterPlayer(this);
                }

                // The list is replaced only after both loops, so each loop compares against the
                // other set.
                previouslyActive = nowActive;

                yield return new WaitSeconds(UpdateInterval);
            }
        }

        public override void BeforeRemoved()
        {
            foreach(var c in previouslyActive)
            {
                c.DeregisterPlayer(this);
            }
            base.BeforeRemoved();
        }
    }
}

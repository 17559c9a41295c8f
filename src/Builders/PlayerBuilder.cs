/*
 * Builds the server-side object for a player, named by the given username and placed at the shared
 * spawn point. The transform, sprite, collider and physics each get a syncer. Movement, stats,
 * shooting and player components are added alongside a white name tag.
 */
using VikingEngine;
using GameShared.Components;
using VikingEngine.Network.Components;

namespace Server.Builders
{
    class PlayerBuilder : GameObjectBuilder
    {
        string username;
        public PlayerBuilder(string username)
        {
            this.username = username;
        }

        public override GameObject Build()
        {
            var o = new GameObject();
            o.Name = username;
            o.AddTag("Player");
            o.AddTag("auto_sync");

            o.Transform.Position = GameShared.SharedGame.SpawnPoint;

            o.AddComponent<TransformSyncer>(new TransformSyncer());

            var spriteRenderer = o.AddComponent<SpriteRenderer>(new SpriteRenderer() { Sprite = "sprites/npc/human/human 1", Layer = 0.9f });
            o.AddComponent<SpriteRendererSyncer>(new SpriteRendererSyncer(spriteRenderer));

            // Unlike the enemy collider, this one does not override isSolid.
            o.AddComponent<RectColliderSyncer>(new RectColliderSyncer(o.AddComponent<RectCollider>(new RectCollider())));
            o.AddComponent<PhysicsSyncer>(new PhysicsSyncer(o.AddComponent<Physics>(new Physics())));
            // GetComponent finds the Physics added on the previous line, so these two steps must
            // stay in this order.
            o.GetComponent<Physics>().AddTagMask("world_tile");

            o.AddComponent<PlayerMovement>(new PlayerMovement());

            o.AddComponent<PlayerStats>(new PlayerStats());
            o.AddComponent<PlayerShoot>(new PlayerShoot());

            o.AddComponent<Player>(new Player());

            o.AddComponent<NameTag>(new NameTag(username, GameShared.GameColors.White, "", Color.White));

            return o;
        }
    }
}

/*
 * Builds a server-side enemy from an enemy zone: the zone's content supplies name, sprite, colour
 * and combat stats, and its area bounds a random spawn point. The renderer and collider are each
 * paired with a syncer, and the zone and network manager are passed on to the behaviour and
 * activity components.
 */
using VikingEngine;
using GameShared;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;
using GameShared.Components;

namespace Server.Builders
{
    class EnemyBuilder : GameObjectBuilder
    {
        /// <summary>
        /// The zone supplies both the enemy template and the spawn area, and is also handed to
        /// EnemyBehavior.
        /// </summary>
        EnemyZone zone;
        NetworkManagerServer net;
        public EnemyBuilder(NetworkManagerServer net, EnemyZone zone)
        {
            this.zone = zone;
            this.net = net;
        }

        public override GameObject Build()
        {
            var enemy = zone.enemyContent;

            var o = new GameObject();
            o.Name = enemy.name;
            o.AddTag("enemy");
            o.AddTag("auto_sync");

            // Area bounds are cast to int before sampling, so fractions are dropped: X 10.7 with
            // Width 20.5 samples between 10 and 30.
            o.Transform.Position = new Vector2(Rng.NextInt((int)zone.Area.X, (int)zone.Area.X + (int)zone.Area.Width), Rng.NextInt((int)zone.Area.Y, (int)zone.Area.Y + (int)zone.Area.Height));

            // custom override scale
            if (enemy.IsBoss)
                o.Transform.Size = Vector2.One * 2;

            o.AddComponent<TransformSyncer>(new TransformSyncer());

            // AddComponent returns the added renderer, and the next line hands that renderer to
            // its syncer.
            var spriteRenderer = o.AddComponent<SpriteRenderer>(new SpriteRenderer() { Sprite = enemy.sprite, Color = enemy.color, Layer = 0.9f });
            o.AddComponent<SpriteRendererSyncer>(new SpriteRendererSyncer(spriteRenderer));

            // The inner AddComponent runs first, so the non-solid collider exists before its
            // syncer wraps it.
            o.AddComponent<RectColliderSyncer>(new RectColliderSyncer(o.AddComponent<RectCollider>(new RectCollider() { isSolid = false })));

            o.AddComponent<EnemyBehavior>(new EnemyBehavior(zone, enemy.level, enemy.Speed, enemy.WaitTime, enemy.MaxHP, enemy.GoldDrop, enemy.Firerate, enemy.Damage, enemy.ProjectileLifetime, enemy.ProjectileSpeed, enemy.IsBoss));
            // Passes the server network manager so the enemy is synced to clients when it turns
            // active or inactive.
            o.AddComponent<OnlyActiveWhileNearPlayer>(new OnlyActiveWhileNearPlayer(net));
            // The tag puts the enemy name on one line and "lvl" with its level on the next.
            o.AddComponent<NameTag>(new NameTag($"{enemy.name}\nlvl {enemy.level}", GameColors.Red, "", Color.Transparent));

            return o;
        }
    }
}

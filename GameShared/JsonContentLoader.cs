/*
 * Loads the game content once from content.json beside the application into a Content object:
 * weapons, armors and enemies keyed by id, and an array of spawn zones. Each zone names its enemy
 * by key, caps its count at one for a boss, and counts the enemies in the world scene that point
 * back to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using GameShared.Components;
using Color = VikingEngine.Color;

namespace GameShared
{
    public static class JsonContentLoader
    {
        /// <summary>
        /// Built on first use of the class; if the file is missing or malformed, the type
        /// initializer throws and every later access throws again.
        /// </summary>
        public static readonly Content JsonContent = JsonConvert.DeserializeObject<Content>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json")));
    }

    public class Content
    {
        public Dictionary<string, ItemContent> Weapons;
        public Dictionary<string, ArmorContent> Armors;
        public Dictionary<string, EnemyContent> Enemies;
        public EnemyZone[] Zones;
    }

    public class ItemContent
    {
        public int level;
    }

    public class ArmorContent : ItemContent
    {
        public int maxHp;
    }

    public class EnemyContent
    {
        public string name, sprite;
        public Color color;
        public int level, MaxHP, GoldDrop, Damage;
        public bool IsBoss;
        public float Speed, WaitTime, Firerate, ProjectileLifetime, ProjectileSpeed;
    }

    public class EnemyZone
    {
        public string enemy;
        public RectangleF Area;
        public int maxEnemies;

        /// <summary>
        /// Throws if enemy is not a key of the loaded Enemies.
        /// </summary>
        public EnemyContent enemyContent => JsonContentLoader.JsonContent.Enemies[enemy];

        /// <summary>
        /// E.g. maxEnemies 5 with a boss enemy gives 1.
        /// </summary>
        public int MaxEnemiesInZone() => enemyContent.IsBoss ? 1 : maxEnemies;

        public int EnemiesInZone()
        {
            // Objects tagged "enemy" without an EnemyBehavior give null and are not counted.
            return SharedGame.I.worldScene.FindObjectsByTag("enemy").Count(go => go.GetComponent<EnemyBehavior>()?.zone == this);
        }
    }
}

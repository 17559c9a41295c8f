/*
 * Fills a scene with a square grid of tiles tagged for syncing, walls with colliders on the edge
 * and grass inside, and hands out the spawn zones from the loaded content.
 */
using VikingEngine;
using VikingEngine.Network.Components;

namespace GameShared
{
    public static class MapGenerator
    {
        const int Tiles = 20; // along each side; the outer ring is the wall
        const float TileSize = 10;

        public static void Generate(Scene scene)
        {
            for (int x = 0; x < Tiles; x++)
            {
                for (int y = 0; y < Tiles; y++)
                {
                    // With 20 tiles a side, the 76 edge tiles such as (0,5) and (19,5) are walls
                    // and the inner 18 by 18, 324 tiles, are grass.
                    var wall = x == 0 || y == 0 || x == Tiles - 1 || y == Tiles - 1;
                    var o = new GameObject { Name = wall ? "wall" : "grass" };
                    o.AddTag("world_tile");
                    o.AddTag("auto_sync");
                    o.Transform.Position = new Vector2(x * TileSize, y * TileSize);
                    o.Transform.Size = Vector2.One * TileSize;
                    o.AddComponent(new TransformSyncer());
                    // Only walls get a collider; grass has none.
                    if (wall) o.AddComponent(new RectCollider());
                    scene.AddGameObject(o);
                }
            }
        }

        public static EnemyZone[] GetZones() => JsonContentLoader.JsonContent.Zones;
    }
}

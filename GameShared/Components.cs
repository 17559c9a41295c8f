/*
 * Components that game objects carry: EnemyBehavior ties an enemy to its spawn zone and level,
 * NameTag holds a label's text and colours, PlayerStats keeps a player's gold, hp and equipment
 * ids and reads max hp from the loaded armor content, and ServerChat pushes server chat messages
 * to clients through the network manager in its net field. EnemyZone counts its live enemies by
 * matching the zone stored in each EnemyBehavior.
 */
using System;
using System.Linq;
using VikingEngine;
using VikingEngine.Network.Components;

namespace GameShared.Components
{
    public class EnemyBehavior : Component
    {
        /// <summary>
        /// Matched by reference in EnemyZone.EnemiesInZone, so an enemy counts only toward the very
        /// EnemyZone instance it was given.
        /// </summary>
        public readonly EnemyZone zone;
        public readonly int Level;

        public EnemyBehavior(EnemyZone zone, int level, float speed, float waitTime, int maxHp, int goldDrop, float firerate, int damage, float projectileLifetime, float projectileSpeed, bool isBoss)
        {
            this.zone = zone;
            Level = level;
        }
    }

    public class NameTag : Component
    {
        public readonly string text;
        public readonly Color color, backgroundColor;

        public NameTag(string text, Color color, string backgroundSprite, Color backgroundColor)
        {
            this.text = text;
            this.color = color;
            this.backgroundColor = backgroundColor;
        }
    }

    public class PlayerMovement : Component { }

    public class PlayerShoot : Component { }

    public class Player : Component { }

    public class PlayerStats : Component
    {
        public int Gold, Hp;
        public string WeaponId, ArmorId;

        /// <summary>
        /// Looked up on every read; throws if ArmorId is null or not a key of the loaded Armors.
        /// </summary>
        public int MaxHp => JsonContentLoader.JsonContent.Armors[ArmorId].maxHp;
    }

    public class ServerChat : NetworkComponent
    {
        /// <summary>
        /// Holds whichever instance was constructed last.
        /// </summary>
        public static ServerChat I;

        public ServerChat()
        {
            I = this;
        }

        /// <summary>To every connection when no receivers are named.</summary>
        public void SendMessageServer(string message, MessageType type = MessageType.Server, params Guid[] receivers)
        {
            // With no receivers, every connection open at the time of the call gets it; one that
            // connects later gets nothing.
            if (receivers.Length == 0) receivers = net.Connections.Select(c => c.id).ToArray();
            // The sender is always "Server" and the type is the enum's name, e.g. "Server" or
            // "InternalServer".
            net.InvokeFunc("receive_message", JsonHelper.Json.Make("type", type.ToString(), "sender", "Server", "message", message), receivers);
        }
    }
}

/*
 * Shared game state reached through the static instance: the world scene, spawn point and
 * boss-kill state, plus fixed colours and the kinds of chat messages and responses.
 */
using VikingEngine;

namespace GameShared
{
    public class SharedGame : Game
    {
        /// <summary>
        /// Holds the instance constructed last.
        /// </summary>
        public static SharedGame I;
        public static Vector2 SpawnPoint = new Vector2(100, 100);

        public readonly Scene worldScene = new Scene();
        public bool bossKilled;
        // 15 minutes before the start, so that the boss spawns at once
        public float bossKillTime = -900;

        public SharedGame()
        {
            I = this;
        }
    }

    public static class GameColors
    {
        public static readonly Color Red = new Color(220, 40, 40, 255);
        public static readonly Color White = Color.White;
    }

    public enum MessageType
    {
        Server,
        InternalServer
    }

    /// <summary>
    /// Implicit values run 0 to 4 in this order, the numbers the chat test expects as responses, so
    /// inserting or reordering members would shift them.
    /// </summary>
    public enum MessageResponse
    {
        Internal,
        Sent,
        ReceiverIsSender,
        NoExistingUser,
        UserNotOnServer
    }
}

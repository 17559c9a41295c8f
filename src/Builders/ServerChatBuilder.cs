/*
 * Builds a bare game object holding only a ServerChat component, with no name, tags or position
 * set.
 */
using VikingEngine;

namespace Server.Builders
{
    class ServerChatBuilder : GameObjectBuilder
    {
        public override GameObject Build()
        {
            var o = new GameObject();
            o.AddComponent<GameShared.Components.ServerChat>(new GameShared.Components.ServerChat());
            return o;
        }
    }
}

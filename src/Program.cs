/*
 * Entry point that installs a headless engine provider and starts the engine with a ServerGame.
 */
using GameShared;
using VikingEngine;
using VikingEngine.Network.Components;
using VikingEngine.Network.Manager;

namespace Server
{
    class Program
    {
        static void Main(string[] args)
        {
            Engine.SetEngineProvider(new HeadlessEngineProvider(120));
            Engine.LetTheFunBegin(new ServerGame());
        }
    }
}

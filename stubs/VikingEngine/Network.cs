// A plain stand-in for VikingEngine's network layer: TCP, one JSON object {"func", "data"} a line, both ways.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VikingEngine.Network;
using VikingEngine.Network.Components;

namespace VikingEngine.Network
{
    public class Connection
    {
        public readonly Guid id = Guid.NewGuid();
        /// <summary>The network components synced to this connection.</summary>
        public readonly List<NetworkComponent> components = new List<NetworkComponent>();
        internal readonly TcpClient client;
        internal readonly IPEndPoint endpoint;
        internal readonly StreamWriter writer;

        internal Connection(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            endpoint = (IPEndPoint)client.Client.RemoteEndPoint;
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }
    }
}

namespace VikingEngine.Network.Components
{
    public class NetworkComponent : Component
    {
        public Guid Owner;
        public Manager.NetworkManagerServer net;
    }

    public class TransformSyncer : NetworkComponent { }

    public class SpriteRendererSyncer : NetworkComponent
    {
        public SpriteRendererSyncer(SpriteRenderer spriteRenderer) { }
    }

    public class RectColliderSyncer : NetworkComponent
    {
        public RectColliderSyncer(RectCollider rectCollider) { }
    }

    public class PhysicsSyncer : NetworkComponent
    {
        public PhysicsSyncer(Physics physics) { }
    }
}

namespace VikingEngine.Network.Manager
{
    public class NetworkManagerServer
    {
        public readonly Guid id = Guid.NewGuid();
        public readonly List<Connection> Connections = new List<Connection>();
        public event Action<string, IPEndPoint, Guid> OnConnectionLost;

        readonly TcpListener listener;
        readonly Dictionary<string, Action<JObject, IPEndPoint, Guid>> funcs = new Dictionary<string, Action<JObject, IPEndPoint, Guid>>();

        public NetworkManagerServer(int port, Game game)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Engine.NewSafeThread(Accept).Start();
        }

        public void SubscribeFunc(string func, Action<JObject, IPEndPoint, Guid> handler)
        {
            funcs[func] = handler;
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new Connection(listener.AcceptTcpClient());
                    Engine.I.Dispatch(() => Connections.Add(connection));
                    Engine.NewSafeThread(() => Receive(connection)).Start();
                }
            }
            catch (SocketException) { }
        }

        void Receive(Connection connection)
        {
            var reason = "Connection closed";
            try
            {
                var reader = new StreamReader(connection.client.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string func;
                    JObject data;
                    int id = 0;
                    Vector2 position = default;
                    try
                    {
                        var message = JObject.Parse(line);
                        func = (string)message["func"];
                        data = (JObject)message["data"];
                        if (func == "sync")
                        {
                            id = (int)data["id"];
                            position = new Vector2((float)data["x"], (float)data["y"]);
                        }
                    }
                    catch (Exception)
                    {
                        continue; // not a message: ignored
                    }

                    if (func == "sync")
                        Engine.I.Dispatch(() => Move(connection, id, position));
                    else if (func != null && funcs.TryGetValue(func, out var handler))
                        Engine.I.Dispatch(() => handler(data, connection.endpoint, connection.id));
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }

            Engine.I.Dispatch(() =>
            {
                if (!Connections.Remove(connection)) return;
                connection.client.Close();
                OnConnectionLost?.Invoke(reason, connection.endpoint, connection.id);
            });
        }

        /// <summary>A client moves an object that it owns.</summary>
        void Move(Connection owner, int id, Vector2 position)
        {
            var go = Scene.all.SelectMany(s => s.GameObjects).FirstOrDefault(g => g.id == id && g.AllComponents.OfType<NetworkComponent>().Any(c => c.Owner == owner.id));
            if (go == null) return;

            go.Transform.Position = position;
            foreach (var connection in Connections.Where(c => c.components.Any(nc => nc.GameObject == go)))
                Sync(go, connection);
        }

        void Send(Connection connection, string func, JObject data)
        {
            try
            {
                connection.writer.WriteLine(new JObject { ["func"] = func, ["data"] = data }.ToString(Formatting.None));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        public void InvokeFunc(string func, JObject data, params Guid[] receivers)
        {
            foreach (var connection in Connections.Where(c => receivers.Contains(c.id)).ToArray())
                Send(connection, func, data);
        }

        public GameObject Instantiate(GameObjectBuilder builder, Scene scene, Guid ownerId)
        {
            var go = builder.Build();
            foreach (var component in go.AllComponents.OfType<NetworkComponent>())
            {
                component.Owner = ownerId;
                component.net = this;
            }
            scene.AddGameObject(go);
            return go;
        }

        public void Sync(GameObject go)
        {
            foreach (var connection in Connections) Sync(go, connection);
        }

        public void Sync(GameObject go, Guid clientId)
        {
            var connection = Connections.FirstOrDefault(c => c.id == clientId);
            if (connection != null) Sync(go, connection);
        }

        void Sync(GameObject go, Connection connection)
        {
            var components = go.AllComponents.OfType<NetworkComponent>().ToArray();
            Send(connection, "sync", new JObject { ["id"] = go.id, ["name"] = go.Name, ["owner"] = components.FirstOrDefault()?.Owner, ["active"] = go.Active, ["x"] = go.Transform.Position.X, ["y"] = go.Transform.Position.Y });
            connection.components.AddRange(components.Except(connection.components));
        }

        public void Desync(GameObject go, Guid clientId)
        {
            var connection = Connections.FirstOrDefault(c => c.id == clientId);
            if (connection != null) Forget(go, connection, "desync");
        }

        public void Destroy(GameObject go)
        {
            go.Scene?.Remove(go);
            foreach (var connection in Connections.Where(c => c.components.Any(nc => nc.GameObject == go)))
                Forget(go, connection, "destroy");
        }

        void Forget(GameObject go, Connection connection, string func)
        {
            Send(connection, func, new JObject { ["id"] = go.id });
            connection.components.RemoveAll(nc => nc.GameObject == go);
        }

        /// <summary>Closes the connection after what was sent to it before.</summary>
        public void Kick(Guid clientId)
        {
            Connections.FirstOrDefault(c => c.id == clientId)?.client.Client.Shutdown(SocketShutdown.Both);
        }

        public void Close()
        {
            listener.Stop();
            foreach (var connection in Connections) connection.client.Close();
        }
    }
}

// A stand-in for the game server's server-side API, not the game itself: only the members the mod
// calls, written from those calls.
using Newtonsoft.Json;
using ProtoBuf.Meta;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace Vintagestory.API.Server;

/// <summary>
/// What a mod is handed on start; the stand-in server answers for its network, mod loader, events
/// and world itself.
/// </summary>
public interface ICoreServerAPI
{
    ServerMain Network { get; }
    ServerMain ModLoader { get; }
    ServerMain Event { get; }
    ChatCommand ChatCommands { get; }
    object World { get; }

    /// <summary>
    /// Reads ModConfig/filename as JSON: default when the file is missing, throws when it is broken.
    /// </summary>
    T LoadModConfig<T>(string filename);

    void StoreModConfig<T>(T config, string filename);
}

public interface IServerPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    int ClientId { get; }
    EnumClientState ConnectionState { get; }
    bool HasPrivilege(string privilege);
}

public interface IServerNetworkChannel
{
    void RegisterMessageType(Type type);
    void SetMessageHandler<T>(Action<IServerPlayer, T> handler);
}

public class ServerNetworkChannel : IServerNetworkChannel
{
    private readonly List<Type> _types = [];
    private readonly Dictionary<Type, Action<IServerPlayer, object>> _handlers = [];

    public void RegisterMessageType(Type type) => _types.Add(type);

    public void SetMessageHandler<T>(Action<IServerPlayer, T> handler) =>
        _handlers[typeof(T)] = (player, message) => handler(player, (T)message);

    /// <summary>
    /// Hands a client's message, made from JSON, to its handler after a trip through protobuf-net
    /// as on the wire; false when this channel has no type of that class name.
    /// </summary>
    public bool Receive(IServerPlayer player, string typeName, string json)
    {
        var type = _types.Find(t => t.Name == typeName);
        if (type is null)
        {
            return false;
        }

        using var wire = new MemoryStream();
        RuntimeTypeModel.Default.Serialize(wire, JsonConvert.DeserializeObject(json, type));
        wire.Position = 0;
        _handlers[type](player, RuntimeTypeModel.Default.Deserialize(wire, null, type));
        return true;
    }
}

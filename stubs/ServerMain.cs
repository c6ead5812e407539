// A stand-in for the game server, not the game itself: it loads mods' modinfo.json, keeps configs,
// clients, events and callbacks, and runs a console on which lines play the clients' part.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Server;

public class ConnectedClient(int clientId, string playerName, bool root) : IServerPlayer
{
    public int ClientId { get; } = clientId;
    public string PlayerName { get; } = playerName;

    // There is no account service here, so the name stands for the account's uid.
    public string PlayerUID { get; } = playerName;
    public EnumClientState ConnectionState { get; set; } = EnumClientState.Connecting;

    // A root player holds every privilege, any other player none.
    public bool HasPrivilege(string privilege) => root;
}

public class ServerMain : ICoreServerAPI
{
    private readonly string _dataDir;
    private readonly TextWriter _output;
    private readonly Logger _logger;
    private readonly List<ServerNetworkChannel> _channels = [];
    private readonly List<(double Registered, double Due, Action<float> Callback)> _callbacks = [];

    // Filled from the threads that kick players, emptied by the console's main loop.
    private readonly ConcurrentQueue<Action> _mainThreadTasks = new();

    // Server time runs only while the console waits, so a callback falls due by the waits given,
    // not by how fast lines come in.
    private readonly Stopwatch _clock = new();
    private int _lastClientId;

    /// <summary>
    /// Loads each folder or .zip directly inside modsDir that holds a modinfo.json at its root.
    /// </summary>
    public ServerMain(string dataDir, string modsDir, TextWriter output)
    {
        _dataDir = dataDir;
        _output = output;
        _logger = new Logger(output);
        Mods = Directory.EnumerateFileSystemEntries(modsDir).Select(ReadMod).Where(mod => mod != null).ToList();
    }

    public ServerMain Network => this;
    public ServerMain ModLoader => this;
    public ServerMain Event => this;
    public ChatCommand ChatCommands { get; } = new(null);
    public object World => this;

    public List<Mod> Mods { get; }
    public Dictionary<int, ConnectedClient> Clients { get; } = [];

    public event Action<IServerPlayer> PlayerNowPlaying;
    public event Action<IServerPlayer> PlayerDisconnect;

    /// <summary>
    /// The mod in a folder or .zip, or null when it holds no modinfo.json at its root.
    /// </summary>
    public Mod ReadMod(string path)
    {
        string modInfo = Path.Combine(path, "modinfo.json");
        string json = null;
        if (File.Exists(modInfo))
        {
            json = File.ReadAllText(modInfo);
        }
        else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            using var reader = zip.GetEntry("modinfo.json") is { } entry ? new StreamReader(entry.Open()) : null;
            json = reader?.ReadToEnd();
        }

        return json is null
            ? null
            : new Mod { Info = JsonConvert.DeserializeObject<ModInfo>(json), SourcePath = path, Logger = _logger };
    }

    public T LoadModConfig<T>(string filename)
    {
        string path = ConfigPath(filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T config, string filename)
    {
        string path = ConfigPath(filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    // The console's send finds a channel by the message type, so the name is not needed here.
    public IServerNetworkChannel RegisterChannel(string channelName)
    {
        var channel = new ServerNetworkChannel();
        _channels.Add(channel);
        return channel;
    }

    public void RegisterCallback(Action<float> onDelayed, int millisecondDelay)
    {
        double now = _clock.Elapsed.TotalMilliseconds;
        _callbacks.Add((now, now + millisecondDelay, onDelayed));
    }

    public void EnqueueMainThreadTask(Action action, string code) => _mainThreadTasks.Enqueue(action);

    public void DisconnectPlayer(ConnectedClient client, string othersKickmessage, string hisKickMessage)
    {
        _output.WriteLine($"Kicked {client.PlayerName}: {othersKickmessage} | {hisKickMessage}");
        Leave(client);
    }

    /// <summary>
    /// Runs one console line at a time until input ends: join NAME [root], leave NAME,
    /// send NAME TYPE JSON, wait SECONDS, or /command.
    /// </summary>
    public void RunConsole(TextReader input)
    {
        while (input.ReadLine() is { } line)
        {
            string[] words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case var command when command.StartsWith('/'):
                        var result = ChatCommands.Execute(new Queue<string>(line.TrimStart()[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                        _output.WriteLine(result.Message);
                        break;
                    case "join":
                        var client = new ConnectedClient(++_lastClientId, words[1], words.ElementAtOrDefault(2) == "root");
                        Clients[client.ClientId] = client;
                        client.ConnectionState = EnumClientState.Playing;
                        PlayerNowPlaying?.Invoke(client);
                        break;
                    case "leave":
                        Leave(Player(words[1]));
                        break;
                    case "send":
                        var sender = Player(words[1]);
                        if (!_channels.Any(channel => channel.Receive(sender, words[2], words[3])))
                        {
                            _output.WriteLine($"No channel takes {words[2]}");
                        }
                        break;
                    case "wait":
                        Wait(double.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    default:
                        _output.WriteLine($"Unknown console line: {line}");
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or InvalidOperationException or FormatException or JsonException)
            {
                _output.WriteLine($"Refused '{line}': {e.Message}");
            }
        }
    }

    private string ConfigPath(string filename) => Path.Combine(_dataDir, "ModConfig", filename);

    private ConnectedClient Player(string name) =>
        Clients.Values.FirstOrDefault(client => client.PlayerName == name)
        ?? throw new InvalidOperationException($"no player {name} is connected");

    private void Leave(ConnectedClient client)
    {
        Clients.Remove(client.ClientId);
        PlayerDisconnect?.Invoke(client);
    }

    /// <summary>
    /// Lets that time pass, running the callbacks that fall due and the queued main-thread tasks.
    /// </summary>
    private void Wait(double seconds)
    {
        double until = _clock.Elapsed.TotalMilliseconds + seconds * 1000;
        _clock.Start();
        do
        {
            Thread.Sleep(10);
            while (_mainThreadTasks.TryDequeue(out var task))
            {
                task();
            }

            double now = _clock.Elapsed.TotalMilliseconds;
            foreach (var callback in _callbacks.Where(c => c.Due <= now).ToList())
            {
                _callbacks.Remove(callback);
                callback.Callback((float)(now - callback.Registered) / 1000);
            }
        } while (_clock.Elapsed.TotalMilliseconds < until);

        _clock.Stop();
    }
}

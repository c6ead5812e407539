// A stand-in for the game server's common API, not the game itself: only the members the mod calls,
// written from those calls.
namespace Vintagestory.API.Common;

public abstract class ModSystem
{
    public Mod Mod { get; set; }

    public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api)
    {
    }
}

/// <summary>
/// A loaded mod: its modinfo.json, and the folder or zip it was loaded from.
/// </summary>
public class Mod
{
    public Logger Logger { get; init; }
    public ModInfo Info { get; init; }
    public string SourcePath { get; init; }
}

/// <summary>
/// The keys of modinfo.json that the mod reads; JSON keys match these names in any case.
/// </summary>
public class ModInfo
{
    public string ModID { get; init; }
    public string Version { get; init; }
    public EnumAppSide Side { get; init; }
    public bool RequiredOnClient { get; init; }
}

public enum EnumAppSide
{
    Server,
    Client,
    Universal
}

public enum EnumClientState
{
    Connecting,
    Connected,
    Playing
}

public static class Privilege
{
    public const string root = "root";
}

/// <summary>
/// Writes each entry as one line, `[Level] text`, to the server's output.
/// </summary>
public class Logger(TextWriter output)
{
    public void Error(string message) => output.WriteLine($"[Error] {message}");
    public void Audit(string message) => output.WriteLine($"[Audit] {message}");
    public void Notification(string message) => output.WriteLine($"[Notification] {message}");
}

public class TextCommandResult
{
    public string Message { get; init; }

    public static TextCommandResult Success(string message = "") => new() { Message = message };
}

public class TextCommandCallingArgs
{
    public CommandArgumentParser[] Parsers { get; init; }

    public object this[int index] => Parsers[index].Value;
}

/// <summary>
/// One argument of a command: parse turns a word into its value, or gives null for a word it
/// refuses; a missing word is parsed as defaultWord.
/// </summary>
public class CommandArgumentParser(string name, string accepted, string defaultWord, Func<string, object> parse)
{
    public bool IsMissing { get; private set; }
    public object Value { get; private set; }

    /// <summary>
    /// Gives why the word is refused, or null when it is taken.
    /// </summary>
    public string Parse(string word)
    {
        IsMissing = word is null;
        Value = parse(word ?? defaultWord);
        return Value is null ? $"Argument {name}: '{word}' is not one of {accepted}" : null;
    }
}

public class CommandArgumentParsers
{
    public CommandArgumentParser WordRange(string name, string[] words) =>
        new(name, string.Join("|", words), null, word => words.Contains(word) ? word : null);

    public CommandArgumentParser OptionalBool(string name, string defaultValue = "on") =>
        new(name, "on|off|true|false", defaultValue, word => word?.ToLowerInvariant() switch
        {
            "on" or "true" => true,
            "off" or "false" => false,
            _ => null
        });
}

/// <summary>
/// A node of the command tree: the server's root, whose subcommands are its commands, a command or
/// a subcommand. The builder methods return the node they fill, so calls chain.
/// </summary>
public class ChatCommand(ChatCommand parent)
{
    private readonly Dictionary<string, ChatCommand> _subCommands = [];
    private CommandArgumentParser[] _parsers = [];
    private Func<TextCommandCallingArgs, TextCommandResult> _handler;

    public CommandArgumentParsers Parsers { get; } = new();

    public ChatCommand Create(string name) => BeginSubCommand(name);

    // The console, the only caller here, holds every privilege, so nothing needs checking.
    public ChatCommand RequiresPrivilege(string privilege) => this;

    public ChatCommand BeginSubCommand(string name) => _subCommands[name] = new ChatCommand(this);

    // There is no help command here to show a description.
    public ChatCommand WithDescription(string description) => this;

    public ChatCommand WithArgs(params CommandArgumentParser[] parsers)
    {
        _parsers = parsers;
        return this;
    }

    public ChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler)
    {
        _handler = handler;
        return this;
    }

    public ChatCommand EndSubCommand() => parent;

    /// <summary>
    /// Follows the words down to a subcommand, parses the rest with its arguments and calls its
    /// handler; a word that finds nothing, or that an argument refuses, calls no handler.
    /// </summary>
    public TextCommandResult Execute(Queue<string> words)
    {
        if (words.TryPeek(out var word) && _subCommands.TryGetValue(word, out var subCommand))
        {
            words.Dequeue();
            return subCommand.Execute(words);
        }

        if (_handler is null)
        {
            return new() { Message = word is null ? "Missing subcommand" : $"Unknown command or subcommand: '{word}'" };
        }

        foreach (var parser in _parsers)
        {
            if (parser.Parse(words.TryDequeue(out var argument) ? argument : null) is { } refusal)
            {
                return new() { Message = refusal };
            }
        }

        return _handler(new TextCommandCallingArgs { Parsers = _parsers });
    }
}

/*
 * Server side of a client mod check: after a player starts playing, the server waits for a report
 * of the client's mods and Harmony patches, and kicks or logs the player when none arrives within
 * the configured timeout. CheckPlayersMods compares a received report against the server's
 * client-required mods and the config's allow and block lists. TakeAction logs the resulting
 * blocked, unlisted or mismatched mods and may turn them into a delayed disconnect. The join,
 * report and disconnect handlers share _waitingForReport to tell whether a report came in. Root
 * users edit the lists through a packet or the fpg command, and each change is written back to the
 * config file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FairPlayGuardian.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FairPlayGuardian;

/// <summary>
/// Serialized by name, so the config file holds "Block" or "Allow" instead of a number.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum FairPlayGuardianMode
{
    Block,
    Allow
}

/// <summary>
/// Mods holds blocked or unlisted client mods, MismatchedMods pairs an allowed entry with the
/// client's differing copy, and Patches is passed through unchanged from the client report.
/// </summary>
public class ServerModReport(List<ModPatches> modPatchesList)
{
    public List<ModCompare> MismatchedMods = new List<ModCompare>();
    public List<FairPlayGuardianMod> Mods = new List<FairPlayGuardianMod>();
    public List<ModPatches> Patches = modPatchesList;
}

public class FairPlayGuardianServer : ModSystem
{
    /// <summary>
    /// UIDs of players who joined but have not yet sent a report; added on join, removed by a
    /// report, by disconnect or by the timeout callback.
    /// </summary>
    private readonly HashSet<string> _waitingForReport = [];
    private IServerNetworkChannel _serverNetworkChannel;
    private ICoreServerAPI _sapi;
    private const string ModConfig = "FairPlayGuardianConfig.json";
    internal FairPlayGuardianConfig Config { get; set; }

    /// <summary>
    /// Reference list built at startup, each entry carrying the version and the file or folder hash
    /// of the mod source.
    /// </summary>
    private List<FairPlayGuardianMod> ServerMods { get; set; }
    /// <inheritdoc />
    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;

        try
        {
            Config = _sapi.LoadModConfig<FairPlayGuardianConfig>(ModConfig);
            if (Config is null)
            {
                Config = new FairPlayGuardianConfig();
                _sapi.StoreModConfig(Config, ModConfig);
            }
        }
        catch (System.Exception e)
        {
            // After a config load error the defaults are used, but the method returns before
            // registering the channel, events and commands, so no checks run.
            Config = new FairPlayGuardianConfig();
            Mod.Logger.Error(e.StackTrace);
            Mod.Logger.Error("Failed starting disabling mod FairPlayGuardian");
            return;
        }

        _serverNetworkChannel = _sapi.Network.RegisterChannel("Th3FairPlayGuardian");
        _serverNetworkChannel.RegisterMessageType(typeof(ReportPacket));
        _serverNetworkChannel.RegisterMessageType(typeof(FairPlayGuardianPacketAdd));
        _serverNetworkChannel.SetMessageHandler<ReportPacket>(OnRequestCheck);
        _serverNetworkChannel.SetMessageHandler<FairPlayGuardianPacketAdd>(OnAddMods);
        
        // Only universal mods required on the client are collected; these become the base of the
        // allowed set in CheckPlayersMods.
        ServerMods = _sapi.ModLoader.Mods
            .Where(m => m.Info.Side == EnumAppSide.Universal && m.Info.RequiredOnClient)
            .Select(mod => new FairPlayGuardianMod(mod.Info.ModID, mod.Info.Version, mod.SourcePath))
            .ToList();
        
        _sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        _sapi.Event.PlayerDisconnect += OnPlayerDisconnect;

        // add some command to clear list
        var parsers = _sapi.ChatCommands.Parsers;
        _sapi.ChatCommands.Create("fpg")
            .RequiresPrivilege(Privilege.root)
            .BeginSubCommand("clear")
            .WithDescription("Clear the allow/block list")
            .WithArgs(parsers.WordRange("mode", ["allow", "block"]))
            .HandleWith(OnClearCmd)
            .EndSubCommand()
            .BeginSubCommand("kick")
            .WithDescription("Show or change the kick setting to add new mods")
            .WithArgs(parsers.OptionalBool("mode", "on"))
            .HandleWith(OnKickCmd)
            .EndSubCommand();

    }

    private TextCommandResult OnClearCmd(TextCommandCallingArgs args)
    {
        // The WordRange parser accepts only allow or block, so exactly one list is cleared before
        // the config is rewritten.
        string mode = (string) args[0];
        switch (mode)
        {
            case "allow":
                Config.Allow.Clear();
                break;
            case "block":
                Config.Block.Clear();
                break;
        }
        _sapi.StoreModConfig(Config, ModConfig);
        return TextCommandResult.Success();
    }

    private TextCommandResult OnKickCmd(TextCommandCallingArgs args)
    {
        // With no argument the current value is only shown; otherwise it is changed and persisted.
        if (args.Parsers[0].IsMissing)
        {
            return TextCommandResult.Success($"FPG Kick is: {Config.Kick}");
        }
        Config.Kick = (bool)args[0];
        _sapi.StoreModConfig(Config, ModConfig);
        return TextCommandResult.Success($"FPG Kick now set to: {Config.Kick}");

    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        _waitingForReport.Remove(player.PlayerUID);
    }


    private void OnAddMods(IServerPlayer fromPlayer, FairPlayGuardianPacketAdd packet)
    {
        // Packets from players without root privilege are dropped silently. Entries are keyed by
        // ModId, so a sent mod replaces any existing entry with the same ID.
        if (fromPlayer.HasPrivilege(Privilege.root))
        {
            switch (packet.Mode)
            {
                case "allow":
                    var allow = Config.Allow.ToDictionary(m => m.ModId);
                    foreach (var mod in packet.Mods)
                    {
                        // Allow entries keep the sent version and hash, so Allows later requires
                        // both to match.
                        allow[mod.ModId] = mod;
                    }
                    Config.Allow = allow.Values.ToList();
                    break;
                case "block":
                    var block = Config.Block.ToDictionary(m => m.ModId);
                    foreach (var mod in packet.Mods)
                    {
                        // Block entries keep only the ID; with a null version, Blocks matches
                        // every version of that mod.
                        block[mod.ModId] = new FairPlayGuardianMod(mod.ModId);
                    }
                    Config.Block = block.Values.ToList();
                    break;
            }
            // An unrecognized mode changes no list but still rewrites the config.
            _sapi.StoreModConfig(Config, ModConfig);
        }
    }
    
    /// waiting for the initial report after player connects
    ///
    /// when a player sends the report packet, the packet is processed and the playerUID removed from _waitingForReport,
    /// so when the timeout expires, no action is taken
    ///
    /// when the timeout expires, we check if the player is still waiting (has not sent the report packet) and take
    /// action depending on config
    ///
    /// if the player is still in _waitingForReport, take action
    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        _waitingForReport.Add(player.PlayerUID);
        // Fires after Timeout seconds (15 gives 15000 ms). It acts only if the UID is still
        // waiting, and it removes the UID so the action happens once.
        _sapi.Event.RegisterCallback(_ =>
        {
            if (!_waitingForReport.Contains(player.PlayerUID)) return;

            _waitingForReport.Remove(player.PlayerUID);
            
            // Kicking and logging are decided independently, so both, one or neither can happen.
            if (Config.Kick)
            {
                Mod.Logger.Audit(
                    $"Player: '{player.PlayerName}' <{player.PlayerUID}> kicked for not sending mods report in time (see Timeout in config if this keep happening)");
                DisconnectPlayer(player, "Did not receive clients initial mod report");
            }

            if (Config.Log)
            {
                Mod.Logger.Audit(
                    $"Player: '{player.PlayerName}' <{player.PlayerUID}> did not send initial report");
            }
        }, 1000*Config.Timeout);
    }
    
    private void OnRequestCheck(IServerPlayer player, ReportPacket data)
    {
        // Clearing the waiting flag here stops the pending timeout callback from also acting on
        // this player.
        if (_waitingForReport.Contains(player.PlayerUID))
        {
            _waitingForReport.Remove(player.PlayerUID);
        }

        if (Config.LogMods)
        {
            Mod.Logger.Audit($"Player: '{player.PlayerName}' <{player.PlayerUID}> uses mods: {FairPlayGuardianMod.ToString(data.Mods)}");
        }
        var report = CheckPlayersMods(data);
        // Groups as (mismatches with the check enabled) or any blocked mod, so with
        // DisableMismatchCheck set, mismatches alone trigger nothing and are only logged below.
        if (report.MismatchedMods.Count > 0 && !Config.DisableMismatchCheck || report.Mods.Count > 0)
        {
            TakeAction(player, report);
        }

        if (Config.DisableMismatchCheck)
        {
            foreach (var mod in report.MismatchedMods)
            {
                Mod.Logger.Audit($"Player: '{player.PlayerName}' <{player.PlayerUID}> uses a mismatched Mod (check disabled): {mod}");
            }
        }

        if (report.Patches != null && Config.LogPatches)
        {
            foreach (var patch in report.Patches)
            {
                Mod.Logger.Audit($"Player: '{player.PlayerName}' <{player.PlayerUID}> uses harmony patch: {patch}");
            }

        }

    }

    private ServerModReport CheckPlayersMods(ReportPacket data)
    {
        Mod.Logger.Notification("got report");
        if (data.Mods == null)
        {
            // the client has left out its mods,
            // so every server mod is reported as mismatched
            return new ServerModReport(data.Patches)
            {
                MismatchedMods = ServerMods.Select(m => new ModCompare(m, null)).ToList()
            };
        }

        return CheckPlayersMods(data, Config, ServerMods);
    }

    /// <summary>
    /// Checks the reported mods against the server mods and the config
    /// </summary>
    /// <exception cref="UnreachableException"></exception>
    internal static ServerModReport CheckPlayersMods(ReportPacket data, FairPlayGuardianConfig config,
        List<FairPlayGuardianMod> serverMods)
    {
        // Callers must pass a non-null Mods list; the instance overload handles the null case
        // before calling this.
        if (data.Mods == null)
        {
            throw new UnreachableException();
        }

        var report = new ServerModReport(data.Patches);

        // Server mods form the base allowed set, and a config Allow entry with the same ID
        // replaces the server entry; for example, {A, null, null} relaxes A to any version and
        // hash.
        Dictionary<string, FairPlayGuardianMod> allAllowed = serverMods.ToDictionary(mod => mod.ModId);
        foreach (var mod in config.Allow)
        {
            allAllowed[mod.ModId] = mod;
        }


        // remove permitted mods
        foreach (var (_, mod) in allAllowed)
        {
            // data.Mods is edited in place: each client mod matching an allowed entry is removed,
            // so later steps see only what is left.
            data.Mods.RemoveAll(m => mod.Allows(m));
        }


        // search for blocked mods and add them to report.Mods
        var blockedMods = data.Mods.Where(mod => config.Block.Any(m => m.Blocks(mod))).ToList();
        // Every client entry with a blocked ID is then removed, not only the one that matched.
        report.Mods.AddRange(blockedMods);
        foreach (var mod in blockedMods)
        {
            // we don't need to check these mods later on, so remove them from the data
            data.Mods.RemoveAll(m => m.ModId.Equals(mod.ModId));
        }

        // search for same Mod IDs with a different version or different hash, if version or hash is specified
        var modsToCheck = data.Mods.Where(mod => allAllowed.ContainsKey(mod.ModId)).ToList();
        // Any remaining mod whose ID is allowed has failed Allows, so its version or hash differs;
        // for example, server A 1.0 hash X against client A 1.0 hash Y yields one ModCompare.
        // AddRange enumerates this Select before the removals below change data.Mods.
        var diffMods = modsToCheck.Select(mod => new ModCompare(allAllowed[mod.ModId], mod));
        report.MismatchedMods.AddRange(diffMods);
        foreach (var mod in modsToCheck)
        {
            // we don't need to check these mods later on, so remove them from the data
            data.Mods.RemoveAll(m => m.ModId.Equals(mod.ModId));
        }
        
        if (config.Mode == FairPlayGuardianMode.Allow)
        {
            // leftover Mods are not reported in allow mode
            data.Mods.Clear();
        }

        // In Block mode the leftovers, which are mods the server neither has nor lists, go into
        // report.Mods and are treated like blocked mods.
        report.Mods.AddRange(data.Mods);

        return report;
    }

    private void TakeAction(IServerPlayer fromplayer, ServerModReport report)
    {
        if (Config.Log)
        {
            foreach (var mod in report.Mods)
            {
                Mod.Logger.Audit(
                    $"Player: '{fromplayer.PlayerName}' <{fromplayer.PlayerUID}> uses a blocked Mod: {mod}");
            }

            foreach (var mod in report.MismatchedMods)
            {
                Mod.Logger.Audit(
                    $"Player: '{fromplayer.PlayerName}' <{fromplayer.PlayerUID}> uses a mismatched Mod: {mod}");
            }

        }

        if (Config.Kick)
        {
            Mod.Logger.Audit(
                $"Player: '{fromplayer.PlayerName}' <{fromplayer.PlayerUID}> kicked for not using correct/allowed mods");

            // The kick reason lists blocked mods and then appends the mismatches, which are
            // dropped when the mismatch check is disabled.
            string reasonMismatchedMods =
                "\nusing mismatched Mods: " + string.Join(", ", report.MismatchedMods.Select(m => m.ToShortString()));
            if (Config.DisableMismatchCheck)
            {
                reasonMismatchedMods = "";
            }

            string reasonBlockedMods = string.Join(", ", report.Mods.Select(m => m.ToShortString()));

            DisconnectPlayer(fromplayer, "Error using blocked mods: " + reasonBlockedMods + reasonMismatchedMods);
        }
	}

    private void DisconnectPlayer(IServerPlayer fromplayer, string reason)
	{
        // Runs on a pool thread: it polls every 250 ms until the client leaves the Connecting and
        // Connected states, then waits TimeoutKick seconds (15 gives 15000 ms).
        Task.Run(() =>
		 {
            while (fromplayer.ConnectionState is EnumClientState.Connecting or EnumClientState.Connected)
			 {
                 Thread.Sleep(250);
			 }

            Thread.Sleep(Config.TimeoutKick * 1000);
            // The disconnect is queued onto the server main thread and happens only if the client
            // ID is still among the connected clients, so a player who already left is skipped.
            _sapi.Event.EnqueueMainThreadTask(() =>
			 {
                if (((ServerMain)_sapi.World).Clients.TryGetValue(fromplayer.ClientId, out ConnectedClient client))
				 {
                    ((ServerMain)_sapi.World).DisconnectPlayer(client, "uses mods not allowed on this server", reason);
				 }

			 }, "kick");
		 });
	}
}

/// <summary>
/// Pairs an allowed entry with the client's copy; ClientMod is null when the client sent no mod
/// list, which ToShortString handles through ?.
/// </summary>
public class ModCompare(FairPlayGuardianMod server, FairPlayGuardianMod client)
{
    public readonly FairPlayGuardianMod ServerMod = server;
    public readonly FairPlayGuardianMod ClientMod = client;

    public override string ToString()
    {
        return $"Server: {ServerMod} - Client: {ClientMod}";
    }

    public string ToShortString()
    {
        return $"Server: {ServerMod.ToShortString()} - Client: {ClientMod?.ToShortString()}";
    }
}

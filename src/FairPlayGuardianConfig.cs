using System.Collections.Generic;
using FairPlayGuardian.Common;

namespace FairPlayGuardian;

// <summary>
// Configuration for the FairPlayGuardian mod.
// <see cref="Mode"/> Specifies whether mods are allowed or blocked
// <see cref="Kick"/> Specifies whether to kick a client if using blocked mods
// <see cref="Log"/> Specifies whether to play log if client is using blocked mods
// <see cref="Timeout"/> Specifies the time to wait before timout
// <see cref="TimeoutKick"/> Specifies the time to wait after the client has connected before disconnecting it
// <see cref="DisableMismatchCheck"/> Specifies whether to check mods with different versions/hashes
// <see cref="Allow"/> List of allowed mods
// <see cref="Block"/> List of blocked mods
// <see cref="LogMods"/> (Debug) Specifies whether to log used mods
// <see cref="LogPatches"/> (Debug) Specifies whether to log active patches
// </summary>
public class FairPlayGuardianConfig
{
    /// <summary>
    /// Block reports every unknown client mod; Allow ignores unknown mods and reports only
    /// block-list hits and mismatches.
    /// </summary>
    public FairPlayGuardianMode Mode { get; init; } = FairPlayGuardianMode.Block;

    /// <summary>
    /// Settable so the kick command can toggle it at runtime.
    /// </summary>
    public bool Kick { get; set; } = true;

    public bool Log { get; init; } = true;

    /// <summary>
    /// Seconds to wait for the first report after a player starts playing.
    /// </summary>
    public int Timeout { get; init; } = 15;

    /// <summary>
    /// Seconds to wait after the join finishes before a kick is carried out.
    /// </summary>
    public int TimeoutKick { get; init; } = 15;

    public bool DisableMismatchCheck { get; init; } = false;

    /// <summary>
    /// Entries override server mods with the same id; null version or hash match anything.
    /// </summary>
    public List<FairPlayGuardianMod> Allow { get; set; } = [];

    public List<FairPlayGuardianMod> Block { get; set; } = [];

    public bool LogMods { get; set; } = false;

    public bool LogPatches { get; set; } = false;
}

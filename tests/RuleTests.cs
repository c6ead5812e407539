/*
 * Checks the mod's rules without a server: CheckPlayersMods on a hand-made report against one
 * server mod, the Allows and Blocks matches, and Sha256Util's file and folder hashes. In each
 * report, Mods holds the client mods flagged as blocked or unknown. MismatchedMods pairs a server
 * mod with the client's copy.
 */
using System.Security.Cryptography;
using FairPlayGuardian.Common;

namespace FairPlayGuardian.Tests;

public class RuleTests
{
    private static FairPlayGuardianMod Mod(string modId, string version = null, string hash = null) =>
        new() { ModId = modId, Version = version, Hash = hash };

    /// <summary>
    /// The server side always holds one mod, with id server, version 1 and hash h.
    /// </summary>
    private static ServerModReport Check(FairPlayGuardianConfig config, params FairPlayGuardianMod[] clientMods) =>
        FairPlayGuardianServer.CheckPlayersMods(new ReportPacket([.. clientMods], null), config, [Mod("server", "1", "h")]);

    [Fact]
    public void An_allow_entry_overrides_the_server_mod_and_its_null_fields_match_anything()
    {
        var idOnly = Check(new FairPlayGuardianConfig { Allow = [Mod("server")] }, Mod("server", "9", "x"));
        Assert.Empty(idOnly.Mods);
        Assert.Empty(idOnly.MismatchedMods);

        var versioned = new FairPlayGuardianConfig { Allow = [Mod("server", "2")] };
        Assert.Empty(Check(versioned, Mod("server", "2", "x")).MismatchedMods);
        // The allow entry stands in for the server mod. A client copy equal to the real server mod
        // (v1, h) fails against v2, and ServerMod shows 2.
        Assert.Equal("2", Assert.Single(Check(versioned, Mod("server", "1", "h")).MismatchedMods).ServerMod.Version);
    }

    [Fact]
    public void A_server_mod_with_another_hash_is_mismatched_and_an_equal_one_passes()
    {
        var mismatch = Assert.Single(Check(new FairPlayGuardianConfig(), Mod("server", "1", "other")).MismatchedMods);
        Assert.Equal("h", mismatch.ServerMod.Hash);
        Assert.Equal("other", mismatch.ClientMod.Hash);

        var equal = Check(new FairPlayGuardianConfig(), Mod("server", "1", "h"));
        Assert.Empty(equal.Mods);
        Assert.Empty(equal.MismatchedMods);
    }

    [Fact]
    public void A_block_by_id_covers_every_version_and_unknown_mods_count_only_in_block_mode()
    {
        // In Allow mode the unknown mod is not expected in Mods, while a block by id alone catches
        // both cheat versions. The default config, in Block mode, lists the unknown one.
        var blockedInAllowMode = Check(new FairPlayGuardianConfig { Mode = FairPlayGuardianMode.Allow, Block = [Mod("cheat")] },
            Mod("cheat", "1"), Mod("cheat", "2"), Mod("unknown"));
        Assert.Equal(["cheat", "cheat"], blockedInAllowMode.Mods.Select(m => m.ModId));

        Assert.Equal("unknown", Assert.Single(Check(new FairPlayGuardianConfig(), Mod("unknown")).Mods).ModId);
    }

    [Fact]
    public void Allows_takes_a_null_version_or_hash_as_any()
    {
        Assert.True(Mod("a").Allows(Mod("a", "1", "h")));
        Assert.True(Mod("a", "1").Allows(Mod("a", "1", "h")));
        Assert.False(Mod("a", "1").Allows(Mod("a", "2", "h")));
        Assert.False(Mod("a", "1", "h").Allows(Mod("a", "1", "x")));
        Assert.False(Mod("a").Allows(Mod("b")));
    }

    [Fact]
    public void Blocks_ignores_the_hash_and_takes_a_null_version_on_either_side_as_any()
    {
        // A null version on either side counts as any version. The hash never counts, as the third
        // line shows.
        Assert.True(Mod("a").Blocks(Mod("a", "1")));
        Assert.True(Mod("a", "1").Blocks(Mod("a")));
        Assert.True(Mod("a", "1", "h").Blocks(Mod("a", "1", "x")));
        Assert.False(Mod("a", "1").Blocks(Mod("a", "2")));
        Assert.False(Mod("a").Blocks(Mod("b")));
    }

    [Fact]
    public void A_file_hash_is_its_lowercase_sha256_and_a_folder_hash_follows_its_files()
    {
        string one = Directory.CreateTempSubdirectory().FullName, two = Directory.CreateTempSubdirectory().FullName;
        foreach (string folder in new[] { one, two })
        {
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "b.txt"), "beta");
        }

        // The u8 literal gives the same UTF-8 bytes that WriteAllText writes, without a byte order
        // mark.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("alpha"u8)), Sha256Util.ComputeHash(Path.Combine(one, "a.txt")));
        // Two folders at different paths with equal trees hash the same, and one changed byte in a
        // nested file changes the hash.
        Assert.Equal(Sha256Util.ComputeHash(one), Sha256Util.ComputeHash(two));
        File.WriteAllText(Path.Combine(two, "sub", "b.txt"), "betb");
        Assert.NotEqual(Sha256Util.ComputeHash(one), Sha256Util.ComputeHash(two));
    }
}

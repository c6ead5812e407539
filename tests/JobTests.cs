/*
 * Runs the mod end to end through Host: each test feeds console lines, then checks the printed log
 * lines or the config file the mod stored. Server time passes only inside a wait, so tests that
 * expect a kick set Timeout or TimeoutKick to 0 and end with wait 1. That wait lets the delayed
 * callbacks and the queued main-thread kicks run.
 */
namespace FairPlayGuardian.Tests;

public class JobTests
{
    [Fact]
    public void Start_without_config_writes_the_defaults()
    {
        var host = new Host();
        // With no console lines at all, starting alone is expected to create the config with these
        // defaults.
        host.Run();

        var config = host.Config;
        Assert.Equal("Block", (string)config["Mode"]);
        Assert.True((bool)config["Kick"]);
        Assert.True((bool)config["Log"]);
        Assert.Equal(15, (int)config["Timeout"]);
        Assert.Equal(15, (int)config["TimeoutKick"]);
        Assert.Empty(config["Allow"]);
        Assert.Empty(config["Block"]);
    }

    [Fact]
    public void Start_on_a_broken_config_logs_the_error_and_registers_nothing()
    {
        // The truncated JSON makes loading the config throw. The test then expects no /fpg command
        // and no channel for ReportPacket, so the send is refused.
        string output = new Host("""{"Kick": tru""").Run("/fpg kick", "join p", "send p ReportPacket {}");

        Assert.Contains("[Error] Failed starting disabling mod FairPlayGuardian", output);
        Assert.DoesNotContain("FPG Kick", output);
        Assert.Contains("No channel takes ReportPacket", output);
    }

    [Fact]
    public void A_blocked_mod_is_logged_and_the_player_kicked()
    {
        string output = new Host("""{"TimeoutKick":0,"Block":[{"ModId":"cheat"}]}""")
            .Run("join p", """send p ReportPacket {"Mods":[{"ModId":"cheat","Version":"1.2"}]}""", "wait 1");

        Assert.Contains("[Audit] Player: 'p' <p> uses a blocked Mod: cheat (v1.2)", output);
        Assert.Contains("Kicked p: uses mods not allowed on this server | Error using blocked mods: cheat (v1.2)", output);
    }

    [Fact]
    public void A_report_without_mods_counts_each_client_required_server_mod_as_mismatched()
    {
        // Of these three mods, only the two with requiredOnClient true, one a folder and one a
        // zip, are expected to be reported as mismatched after an empty report.
        var host = new Host("""{"TimeoutKick":0}""");
        host.AddMod("folder", "Universal", true);
        host.AddMod("zipped", "Universal", true, zipped: true);
        host.AddMod("serveronly", "Server", false);

        string output = host.Run("join p", "send p ReportPacket {}", "wait 1");

        Assert.Contains("uses a mismatched Mod: Server: folder (v1.0)", output);
        Assert.Contains("uses a mismatched Mod: Server: zipped (v1.0)", output);
        Assert.DoesNotContain("serveronly", output);
        Assert.Contains("Kicked p", output);
    }

    [Fact]
    public void A_player_who_sends_no_report_in_time_is_logged_and_kicked()
    {
        // erin never reports, frank reports at once and gina leaves before the wait, so only erin
        // is expected in the output.
        string output = new Host("""{"Timeout":0,"TimeoutKick":0}""")
            .Run("join erin", "join frank", "send frank ReportPacket {}", "join gina", "leave gina", "wait 1");

        Assert.Contains("[Audit] Player: 'erin' <erin> kicked for not sending mods report in time", output);
        Assert.Contains("[Audit] Player: 'erin' <erin> did not send initial report", output);
        Assert.Contains("Kicked erin: uses mods not allowed on this server | Did not receive clients initial mod report", output);
        Assert.DoesNotContain("frank", output);
        Assert.DoesNotContain("gina", output);
    }

    [Fact]
    public void A_root_players_packets_are_stored_and_a_plain_players_dropped()
    {
        var host = new Host();
        // The second allow for x is expected to replace the first, and the block entry is expected
        // to keep only its ModId. joe's packet, sent without root, is expected to be dropped.
        host.Run("join admin root", "join joe",
            """send admin FairPlayGuardianPacketAdd {"Mods":[{"ModId":"x","Version":"1.0"}],"Mode":"allow"}""",
            """send admin FairPlayGuardianPacketAdd {"Mods":[{"ModId":"x","Version":"2.0"}],"Mode":"allow"}""",
            """send admin FairPlayGuardianPacketAdd {"Mods":[{"ModId":"y","Version":"3","Hash":"abc"}],"Mode":"block"}""",
            """send joe FairPlayGuardianPacketAdd {"Mods":[{"ModId":"z"}],"Mode":"block"}""");

        var config = host.Config;
        Assert.Equal("2.0", (string)Assert.Single(config["Allow"])["Version"]);
        var blocked = Assert.Single(config["Block"]);
        Assert.Equal("y", (string)blocked["ModId"]);
        Assert.Null((string)blocked["Version"]);
        Assert.Null((string)blocked["Hash"]);
    }

    [Fact]
    public void Fpg_kick_off_is_stored_and_fpg_clear_block_empties_block()
    {
        var host = new Host("""{"Allow":[{"ModId":"a"}],"Block":[{"ModId":"b"}]}""");
        // A bare /fpg kick reads the current value, which is True by default. The next two lines
        // change Kick and Block only.
        string output = host.Run("/fpg kick", "/fpg kick off", "/fpg clear block");

        Assert.Contains("FPG Kick is: True", output);
        Assert.Contains("FPG Kick now set to: False", output);
        var config = host.Config;
        Assert.False((bool)config["Kick"]);
        Assert.Empty(config["Block"]);
        Assert.Single(config["Allow"]);
    }
}

// The host's part: starts the mod in the stand-in game server on DATA_DIR and MODS_DIR, then runs the
// server console on standard input until input ends.
using FairPlayGuardian;
using Vintagestory.Server;

var server = new ServerMain(args[0], args[1], Console.Out);
var guardian = new FairPlayGuardianServer { Mod = server.ReadMod(AppContext.BaseDirectory) };
guardian.StartServerSide(server);
server.RunConsole(Console.In);

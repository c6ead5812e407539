using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Vintagestory.Server;

namespace FairPlayGuardian.Tests;

/// <summary>
/// Fresh DATA_DIR and MODS_DIR folders; Run starts the mod in the stand-in server as the example
/// does, feeds it console lines and gives what it printed.
/// </summary>
internal sealed class Host
{
    public string Data { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Mods { get; } = Directory.CreateTempSubdirectory().FullName;
    public string ConfigFile => Path.Combine(Data, "ModConfig", "FairPlayGuardianConfig.json");
    /// <summary>
    /// Reads the file again on each access, and throws when neither the constructor nor a run has
    /// written it.
    /// </summary>
    public JObject Config => JObject.Parse(File.ReadAllText(ConfigFile));

    public Host(string config = null)
    {
        if (config is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, config);
        }
    }

    public void AddMod(string modId, string side, bool requiredOnClient, bool zipped = false)
    {
        // A zipped mod is built in its own temp folder, so only the .zip lands in MODS_DIR.
        // CreateFromDirectory puts the files at the zip's root, where ReadMod looks for
        // modinfo.json.
        string folder = zipped ? Directory.CreateTempSubdirectory().FullName : Directory.CreateDirectory(Path.Combine(Mods, modId)).FullName;
        File.WriteAllText(Path.Combine(folder, "modinfo.json"),
            new JObject { ["modid"] = modId, ["version"] = "1.0", ["side"] = side, ["requiredOnClient"] = requiredOnClient }.ToString());
        File.WriteAllText(Path.Combine(folder, modId + ".dll"), modId);
        if (zipped)
        {
            ZipFile.CreateFromDirectory(folder, Path.Combine(Mods, modId + ".zip"));
        }
    }

    public string Run(params string[] lines)
    {
        var output = new StringWriter();
        var server = new ServerMain(Data, Mods, output);
        new FairPlayGuardianServer { Mod = server.ReadMod(AppContext.BaseDirectory) }.StartServerSide(server);
        server.RunConsole(new StringReader(string.Join('\n', lines)));
        return output.ToString();
    }
}

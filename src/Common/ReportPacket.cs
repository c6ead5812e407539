/*
 * Client report of its mods and patches; a null mod list makes the server mark every server mod as
 * mismatched.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace FairPlayGuardian.Common;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ReportPacket
{
    public List<FairPlayGuardianMod> Mods;
    public List<ModPatches> Patches;

    public ReportPacket() { }

    public ReportPacket(List<FairPlayGuardianMod> mods, List<ModPatches> patches)
    {
        Mods = mods;
        Patches = patches;
    }
}

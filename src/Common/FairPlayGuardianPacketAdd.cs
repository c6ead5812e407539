using System.Collections.Generic;
using ProtoBuf;

namespace FairPlayGuardian.Common;

/// <summary>
/// Wire format for an admin's request to add mods to the allow or block list; every public member
/// is serialized by protobuf-net.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FairPlayGuardianPacketAdd
{
    public List<FairPlayGuardianMod> Mods { get; set; }
    public string Mode { get; set; }

    public FairPlayGuardianPacketAdd()
    {
        Mods = [];
        Mode = string.Empty;
    }
    
    /// <summary>
    /// Create a new FairPlayGuardianPacketAdd
    /// </summary>
    /// <param name="modsToAdd">Mods to add</param>
    /// <param name="mode">Mode to add -> block|allow</param>
    public FairPlayGuardianPacketAdd(List<FairPlayGuardianMod> modsToAdd, string mode)
    {
        // The list is stored as given, not copied, so later changes by the caller show up here.
        Mods = modsToAdd;
        Mode = mode;
    }
}

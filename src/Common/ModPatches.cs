/*
 * Names one patch method by its declaring type's full name and method name, together with the
 * owner IDs the caller supplies, for a client report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProtoBuf;

namespace FairPlayGuardian.Common;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ModPatches
{
    public string Type;
    public string Name;
    public List<string> Owners;

    public ModPatches() { }
    public ModPatches(MethodBase patch, List<string> owners)
    {
        // This is null when the method has no declaring type.
        Type = patch.DeclaringType?.FullName;
        Name = patch.Name;
        Owners = owners;
    }

    public override string ToString()
    {
        string ownerString = Owners != null ? string.Join(", ", Owners) : "null";
        return $"Type: {Type}, Name: {Name}, Owners: {ownerString}";
    }
}

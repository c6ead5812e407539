/*
 * Describes one mod by ID, version and content hash, sent with protobuf-net and kept in the config
 * lists. Equals compares all three values, while Allows and Blocks treat an entry as a rule in
 * which a null version or hash matches anything.
 */
using System.Collections.Generic;
using System.Text;
using ProtoBuf;

namespace FairPlayGuardian.Common;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FairPlayGuardianMod
{
    public string ModId { get; set; }
    public string Version { get; set; }
    public string Hash { get; set; }

    /// <summary>
    /// Leaves Version and Hash null, so in Allows such an entry accepts any version and hash of the
    /// ID.
    /// </summary>
    public FairPlayGuardianMod()
    {
        ModId = string.Empty;
    }
    public FairPlayGuardianMod(string modId)
    {
        ModId = modId;
    }
    public FairPlayGuardianMod(string modId, string version, string filePath)
    {
        ModId = modId;
        Version = version;
        // The hash is SHA-256 hex; a folder source hashes all its files.
        Hash = Sha256Util.ComputeHash(filePath);
    }

    private bool Equals(FairPlayGuardianMod other)
    {
        return other != null &&
               string.Equals(ModId, other.ModId) &&
               string.Equals(Version, other.Version) &&
               string.Equals(Hash, other.Hash);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        return obj.GetType() == GetType() && Equals((FairPlayGuardianMod) obj);
    }

    public override int GetHashCode()
    {
        return ModId.GetHashCode()*17 + (Version?.GetHashCode() ?? 0)*17 + (Hash?.GetHashCode() ?? 0);
    }

    public override string ToString()
    {
        return $"{ModId} (v{Version}) [{Hash}]";
    }

    public string ToShortString()
    {
        return $"{ModId} (v{Version})";
    }

    /// <summary>
    /// Accepts a mod with the same ID whose version and hash match each field this entry sets; for
    /// example, entry {A, null, null} allows A in any version, while {A, 1.0, X} rejects A 1.0 with
    /// hash Y.
    /// </summary>
    public bool Allows(FairPlayGuardianMod mod)
    {
        if (ModId == mod.ModId)
        {
            if (Version == null || Version == mod.Version)
            {
                if (Hash == null || Hash == mod.Hash)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike Allows, the hash is never compared, and a null version on either side counts as a
    /// match, so entry {A, null} blocks every A.
    /// </summary>
    public bool Blocks(FairPlayGuardianMod mod)
    {
        if (ModId == mod.ModId)
        {
            // testing for equivalence cause of null case
            if (Version == null || mod.Version == null || Version == mod.Version)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list gives empty text; otherwise each mod is written as ID and version, without its
    /// hash.
    /// </summary>
    public static string ToString(List<FairPlayGuardianMod> mods)
    {
        if (mods is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (FairPlayGuardianMod mod in mods)
        {
            sb.Append($"{mod.ModId} (v{mod.Version}), ");
        }
        return sb.ToString();
    }
}

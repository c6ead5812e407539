using System;
using System.IO;
using System.Security.Cryptography;

namespace FairPlayGuardian.Common;

public static class Sha256Util
{
    // Computes the hash for a file
    public static string ComputeHash(string path)
    {
        // Mods can be loaded from a folder or a single archive, so both forms need one
        // fingerprint.
        if (Directory.Exists(path))
        {
            return ComputeFolderHash(path);  // If it's a folder, compute the folder hash
        }

        return ComputeFileHash(path);  // Otherwise, compute the file hash
    }

    // Compute hash for a single file
    public static string ComputeFileHash(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        byte[] hashBytes = sha256.ComputeHash(stream);
    
        // Lowercase hex with no separators, e.g. 64 characters for a 32-byte digest.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
    }
    // This takes the binary contents of the files into account.
    // https://stackoverflow.com/a/3195136
    // https://stackoverflow.com/q/3195086    
    public static string ComputeFolderHash(string folderPath)
    {
        using var sha256 = SHA256.Create();
        
        // Sorting case-insensitively gives the same order on every platform, so equal folders give
        // equal hashes.
        string[] filePaths = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);

        Array.Sort(filePaths, StringComparer.OrdinalIgnoreCase);
        
        foreach (string filePath in filePaths)
        {
            using var stream = File.OpenRead(filePath);
            // ComputeHash resets the outer hasher, so each file's digest is fed into it before the
            // next file is read.
            byte[] fileHash = sha256.ComputeHash(stream);
            // The per-file digest feeds the running folder hash; file names are not included, only
            // contents and order.
            sha256.TransformBlock(fileHash, 0, fileHash.Length, fileHash, 0);
        }
        
        // Finalizes the running hash so Hash is filled; an empty folder still yields a digest.
        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

        return BitConverter.ToString(sha256.Hash).Replace("-", "").ToLower();
    }
}

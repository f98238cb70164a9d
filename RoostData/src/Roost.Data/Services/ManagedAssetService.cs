using System.Buffers.Binary;
using System.Security.Cryptography;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Services;

/// <summary>
/// Stores images and attachments once per content (SHA-256) under <c>&lt;data&gt;/assets</c> and records which
/// note block shows which asset.
/// </summary>
public sealed class ManagedAssetService
{
    public const string AssetsDirectoryName = "assets";

    /// <summary>
    /// Used forwards to guess a MIME type and backwards to pick an extension. Several extensions
    /// share image/jpeg and image/tiff, so the reverse lookup may return either.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypesByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".webp"] = "image/webp",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".svg"] = "image/svg+xml",
        [".ico"] = "image/x-icon"
    };

    private readonly IRoostDataStore _store;

    public ManagedAssetService(IRoostDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The folder beside the database that holds the asset files.</summary>
    public string AssetsDirectory =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_store.DatabasePath))!, AssetsDirectoryName);

    /// <summary>Copies a file into the asset store (or finds the stored copy of the same content).</summary>
    public async Task<ManagedAsset> ImportFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var stream = File.OpenRead(fullPath);
        await using (stream.ConfigureAwait(false))
        {
            // Only file imports record a source path. Pasted content passes null.
            return await ImportCoreAsync(stream, Path.GetFileName(fullPath), GuessMimeType(fullPath), fullPath, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Stores pasted or dropped content (or finds the stored copy of the same content).</summary>
    public Task<ManagedAsset> ImportAsync(Stream stream, string fileName, string mimeType, CancellationToken cancellationToken = default) =>
        ImportCoreAsync(stream, fileName, mimeType, null, cancellationToken);

    /// <summary>Points a note's block at the asset (replacing the block's previous asset).</summary>
    public async Task AddReferenceAsync(Guid noteId, ManagedAsset asset, string blockId, int sortOrder, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentException.ThrowIfNullOrWhiteSpace(blockId);
        await using var session = await _store.OpenSessionAsync(writable: true, cancellationToken).ConfigureAwait(false);
        await session.AssetReferences.AddAsync(noteId, asset.Id, blockId, sortOrder, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the reference of a note's block; the content-addressed file stays for other references and backups.</summary>
    public async Task RemoveReferenceAsync(Guid noteId, string blockId, CancellationToken cancellationToken = default)
    {
        await using var session = await _store.OpenSessionAsync(writable: true, cancellationToken).ConfigureAwait(false);
        await session.AssetReferences.DeleteAsync(noteId, blockId, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The absolute path of the asset's stored file.</summary>
    public string ResolvePath(ManagedAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Relative stored paths such as assets/<hash>.png resolve against the folder that holds
        // the assets folder. Rooted paths are used as they are.
        return Path.IsPathRooted(asset.StoredPath)
            ? asset.StoredPath
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(AssetsDirectory)!, asset.StoredPath));
    }

    private async Task<ManagedAsset> ImportCoreAsync(
        Stream stream, string fileName, string mimeType, string? sourcePath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The whole content is held in memory so one byte array can be hashed, measured and
        // written.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        var bytes = buffer.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        await using var session = await _store.OpenSessionAsync(writable: true, cancellationToken).ConfigureAwait(false);
        // Deduplicated by hash: an existing record is returned as is, keeping its earlier file
        // name and MIME type.
        var existing = await session.ManagedAssets.GetByHashAsync(hash, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            // Restores a missing file for a known hash. Nothing is committed on this path.
            if (!File.Exists(ResolvePath(existing)))
                await WriteAtomicallyAsync(ResolvePath(existing), bytes, cancellationToken).ConfigureAwait(false);
            return existing;
        }

        // Drops any folder part of the given name. A null name becomes empty.
        var name = Path.GetFileName(fileName ?? string.Empty);
        var mime = string.IsNullOrWhiteSpace(mimeType) ? GuessMimeType(name) : mimeType;
        var (width, height) = ReadImageSize(bytes);
        var asset = new ManagedAsset
        {
            Hash = hash,
            MimeType = mime,
            FileName = string.IsNullOrWhiteSpace(name) ? "asset" + ExtensionFor(name, mime) : name,
            StoredPath = AssetsDirectoryName + "/" + hash + ExtensionFor(name, mime),
            SourcePath = sourcePath,
            SizeBytes = bytes.LongLength,
            Width = width,
            Height = height
        };
        // The file is written before the record is committed, so a committed record has its file.
        // If the commit fails, the file is simply overwritten by the next import of that content.
        await WriteAtomicallyAsync(ResolvePath(asset), bytes, cancellationToken).ConfigureAwait(false);
        await session.ManagedAssets.AddAsync(asset, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return asset;
    }

    private static async Task WriteAtomicallyAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            // Overwriting lets two imports of identical content both succeed, since they write the
            // same bytes.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static string GuessMimeType(string fileName) =>
        MimeTypesByExtension.TryGetValue(Path.GetExtension(fileName), out var mime) ? mime : "application/octet-stream";

    private static string ExtensionFor(string fileName, string mimeType)
    {
        var extension = Path.GetExtension(fileName);
        // Keeps an extension of 1 to 9 ASCII letters or digits after the dot, such as .png or
        // .mp4. Others fall back to the MIME lookup, then .bin.
        if (extension.Length is > 1 and <= 10 && extension.Skip(1).All(char.IsAsciiLetterOrDigit))
            return extension.ToLowerInvariant();
        var known = MimeTypesByExtension.FirstOrDefault(pair => string.Equals(pair.Value, mimeType, StringComparison.OrdinalIgnoreCase));
        return known.Key ?? ".bin";
    }

    /// <summary>Pixel size from a PNG, GIF, BMP or JPEG header; nulls for other content.</summary>
    internal static (int? Width, int? Height) ReadImageSize(ReadOnlySpan<byte> data)
    {
        // Width and height are the first two fields of the IHDR chunk, big-endian at offsets 16
        // and 20.
        if (data.Length >= 24 && data[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return (BinaryPrimitives.ReadInt32BigEndian(data[16..]), BinaryPrimitives.ReadInt32BigEndian(data[20..]));
        // Logical screen width and height, 16-bit little-endian at offsets 6 and 8.
        if (data.Length >= 10 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
            return (BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..]));
        // Height is negative for top-down bitmaps, hence Math.Abs.
        if (data.Length >= 26 && data[0] == 'B' && data[1] == 'M')
            return (BinaryPrimitives.ReadInt32LittleEndian(data[18..]), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data[22..])));
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            var index = 2;
            // Walks segments of 0xFF, marker and a big-endian length that counts its own two
            // bytes. index + 9 keeps both size fields in range.
            while (index + 9 < data.Length && data[index] == 0xFF)
            {
                var marker = data[index + 1];
                var length = BinaryPrimitives.ReadUInt16BigEndian(data[(index + 2)..]);
                // Start-of-frame markers carry the frame header: height at +5, width at +7. C4, C8
                // and CC are not frame headers.
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return (BinaryPrimitives.ReadUInt16BigEndian(data[(index + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(data[(index + 5)..]));
                // A byte other than 0xFF at the next position ends the walk with no size.
                index += 2 + length;
            }
        }

        return (null, null);
    }
}

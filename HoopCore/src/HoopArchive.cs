/*
 * Pairs bytes with a target directory and file name, and uploads them once per path and origin.
 * Receipts and spaces get fixed directories, and receipt names carry a content hash.
 * SynchronizeAsync reads the remote copy first. It writes only when that read fails with an
 * Incompatible error, then checks the write by reading it back.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HoopCore;

public sealed class HoopArchive
{
    public const string ReceiptDirectory = "Documents/Hoop PC";
    public const string SpaceDirectory = "Documents/Hoop Spaces";
    public const int SizeLimit = 20_000_000;

    public string Directory { get; }
    public string Name { get; }
    public byte[] Data { get; }

    public string Path => Directory + "/" + Name;

    HoopArchive(string directory, string name, byte[] data)
    {
        Directory = directory;
        Name = name;
        Data = data;
    }

    public static HoopArchive Bytes(string directory, string name, byte[] data) => new(directory, name, data);

    public static HoopArchive Receipt(HoopReceipt receipt)
    {
        var data = Encoding.UTF8.GetBytes(receipt.ToJson().ToJsonString());
        // Hash appends the 64-character SHA-256 hex of the bytes, so receipts with the same Id but
        // different content get different names.
        return new HoopArchive(ReceiptDirectory, $"pc-receipt-{receipt.Id.ToString().ToLowerInvariant()}-{Hash(data)}.json", data);
    }

    public static HoopArchive Space(HoopSpace space, Guid revision) =>
        new(SpaceDirectory, space.Id + "--" + revision.ToString().ToLowerInvariant() + ".json", space.Encoded());

    public static string Hash(byte[] data) =>
        string.Concat(SHA256.HashData(data).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));

    public async Task SynchronizeAsync(IHoopFiles api, HoopLocalState local, CancellationToken cancellation = default)
    {
        var origin = api.Origin;
        // The synced mark is keyed by both path and origin, so the same archive is uploaded again
        // for another origin.
        if (local.IsSynced(Path, origin)) { return; }
        if (Data.Length > SizeLimit)
        {
            throw HoopConnectionException.Rejected(413);
        }
        try
        {
            var existing = await api.GetFileAsync(Path, cancellation).ConfigureAwait(false);
            // A remote file whose bytes differ is treated as a conflict rather than overwritten.
            if (!existing.AsSpan().SequenceEqual(Data))
            {
                throw HoopConnectionException.Rejected(409);
            }
        }
        catch (HoopConnectionException exception) when (exception.Kind == HoopConnectionErrorKind.Incompatible)
        {
            await api.PutFileAsync(Directory, Name, Data, cancellation).ConfigureAwait(false);
            var saved = await api.GetFileAsync(Path, cancellation).ConfigureAwait(false);
            if (!saved.AsSpan().SequenceEqual(Data))
            {
                throw HoopConnectionException.Rejected(409);
            }
        }
        // Reached only after an equal read or a verified write.
        local.MarkSynced(Path, origin);
    }
}

/*
 * Records for clipboard data in several formats, a converted paste result (a document, its assets
 * tied to block ids, and plain text), and an internal envelope pairing document JSON with its
 * assets.
 */
using System.IO;
using System.Text;
using Roost.Core.Models;

namespace NoteRoost.Services;

public sealed record ClipboardAssetContent(string BlockId, byte[] Bytes, string FileName,
    string MimeType, string AltText = null);
public sealed record PasteConversion(RichTextDocument Document,
    IReadOnlyList<ClipboardAssetContent> Assets, string PlainText);

internal sealed record NativeClipboardEnvelope(string DocumentJson,
    IReadOnlyList<NativeClipboardAsset> Assets);

/// <summary>
/// Unlike ClipboardAssetContent, AltText here has no default, so it must be passed, even as null.
/// </summary>
internal sealed record NativeClipboardAsset(string BlockId, byte[] Bytes, string FileName,
    string MimeType, string AltText);

public sealed class ClipboardPayload
{
    public const string NoteRoostFormat = "NoteRoost.RichTextDocument.v2";
    /// <summary>
    /// Defaults to an empty array, so it is not null unless set so.
    /// </summary>
    public IReadOnlyList<string> Formats { get; init; } = Array.Empty<string>();
    public string NativeJson { get; init; }
    public byte[] XamlPackage { get; init; }
    public string Html { get; init; }
    public string Rtf { get; init; }
    public string UnicodeText { get; init; }
    public string Text { get; init; }
    public byte[] Svg { get; init; }
    public byte[] Image { get; init; }
    public string ImageMimeType { get; init; }
}

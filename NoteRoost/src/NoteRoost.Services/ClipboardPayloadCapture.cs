/*
 * Reads the clipboard forms that paste may use into one ClipboardPayload: the advertised format
 * list, SVG, an encoded image chosen by preference (or a bitmap re-encoded as PNG), native JSON,
 * XAML package, HTML, RTF and both text forms. Each read goes through String or Bytes. These
 * return null on a clipboard failure or an oversized value, so one bad format leaves the others
 * intact. A module initializer also installs the FlowDocument reader that the paste pipeline
 * calls.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Documents;
using WinMedia = System.Windows.Media;

namespace NoteRoost.Services;

/// <summary>
/// The WPF side of clipboard paste, kept out of the WPF-free NoteRoost.Services: reading the system clipboard into a
/// <see cref="ClipboardPayload"/> (called as <c>ClipboardPayload.Capture(source)</c>), and the FlowDocument reader for
/// XAML-package and RTF content that <see cref="ClipboardPastePipeline"/> uses, registered when the app's assembly loads.
/// </summary>
public static class ClipboardPayloadCapture
{
    /// <summary>
    /// The text limit is measured in UTF-8 bytes of the decoded string, not in characters; 16 MiB
    /// is 16,777,216 bytes.
    /// </summary>
    private const int TextLimit = 16 * 1024 * 1024;
    /// <summary>
    /// Caps SVG, image and XAML-package bytes, and the PNG re-encoded from a bitmap, at 52,428,800
    /// bytes; anything larger reads as null.
    /// </summary>
    private const int AssetLimit = 50 * 1024 * 1024;

    /// <summary>
    /// A C# extension block: Capture becomes a static member called on ClipboardPayload itself.
    /// </summary>
    extension(ClipboardPayload)
    {
        /// <summary>
        /// Materializes clipboard data once so paste can use it consistently across
        /// arbitrary foreign applications. WPF clipboard access throws when another
        /// application holds the clipboard, on invalid data, or on temporary contention.
        /// </summary>
        public static ClipboardPayload Capture(System.Windows.IDataObject source)
        {
            string[] formats;
            // If the format list can't be read, capture goes on with an empty list. SVG and the
            // preferred image formats are then skipped, but the bitmap fallback and the
            // named-format reads below still query the data object directly.
            try { formats = source.GetFormats(false) ?? []; }
            catch (Exception ex) when (ClipboardFailure(ex)) { formats = []; }
            // Any format whose name contains "svg", in any case, is tried in list order, read
            // without conversion; the first one that yields non-empty bytes wins.
            byte[] svg = formats.Where(format => format.Contains("svg", StringComparison.OrdinalIgnoreCase))
                .Select(format => Bytes(source, format)).FirstOrDefault(value => value is { Length: > 0 });
            byte[] image = null;
            string imageMime = null;
            // Order of preference: the first listed format that the clipboard advertises and that
            // yields non-empty bytes sets both the image and its MIME type. A clipboard offering
            // both JFIF and PNG therefore gives PNG.
            foreach (var (format, mime) in new[]
            {
                ("PNG", "image/png"), ("image/png", "image/png"),
                ("JFIF", "image/jpeg"), ("image/jpeg", "image/jpeg"),
                ("GIF", "image/gif"), ("image/webp", "image/webp")
            })
            {
                if (!formats.Contains(format, StringComparer.OrdinalIgnoreCase)) continue;
                image = Bytes(source, format);
                // A read that failed, was empty or exceeded the limit moves on to the next format
                // in the list.
                if (image is not { Length: > 0 }) continue;
                imageMime = mime;
                break;
            }
            // Only when no encoded image was found does the code ask for a bitmap, with conversion
            // allowed, and re-encode it as a single-frame PNG.
            if (image is null)
            {
                try
                {
                    if (source.GetDataPresent(System.Windows.DataFormats.Bitmap, true)
                        && source.GetData(System.Windows.DataFormats.Bitmap, true)
                            is WinMedia.Imaging.BitmapSource bitmap)
                    {
                        var encoder = new WinMedia.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(WinMedia.Imaging.BitmapFrame.Create(bitmap));
                        using var memory = new MemoryStream();
                        encoder.Save(memory);
                        // A PNG larger than the asset limit is dropped, and the image and its MIME
                        // type stay null.
                        if (memory.Length <= AssetLimit) { image = memory.ToArray(); imageMime = "image/png"; }
                    }
                }
                catch (Exception ex) when (ClipboardFailure(ex)) { }
            }
            // Each field is read on its own; a failed or oversized format becomes null without
            // affecting the others.
            return new ClipboardPayload
            {
                Formats = formats,
                NativeJson = String(source, ClipboardPayload.NoteRoostFormat),
                XamlPackage = Bytes(source, System.Windows.DataFormats.XamlPackage),
                Html = String(source, System.Windows.DataFormats.Html),
                Rtf = String(source, System.Windows.DataFormats.Rtf),
                UnicodeText = String(source, System.Windows.DataFormats.UnicodeText),
                Text = String(source, System.Windows.DataFormats.Text),
                Svg = svg, Image = image, ImageMimeType = imageMime
            };
        }
    }

#pragma warning disable CA2255 // This is the app's own assembly: the reader is in place before any paste.
    /// <summary>
    /// Runs when this assembly loads and stores the reader in the pipeline's static
    /// FlowContentReader.
    /// </summary>
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RegisterFlowContentReader() =>
        ClipboardPastePipeline.FlowContentReader = (bytes, format) =>
        {
            // TextRange.Load replaces the whole range, which starts as one empty paragraph, with
            // the bytes parsed in the given data format, such as XamlPackage or RTF. A load error
            // propagates to the caller because nothing here catches it.
            var fd = new FlowDocument(new Paragraph());
            using (var s = new MemoryStream(bytes, false))
                new TextRange(fd.ContentStart, fd.ContentEnd).Load(s, format);
            return RichTextDocumentAdapter.FromFlowDocument(fd);
        };

    private static string String(System.Windows.IDataObject source, string format)
    {
        try
        {
            // Conversion is allowed, so WPF may supply these text formats converted from other
            // clipboard data.
            if (!source.GetDataPresent(format, true)) return null;
            object value = source.GetData(format, true);
            string text = value as string;
            // Some formats arrive as a stream rather than a string. The stream is decoded as UTF-8
            // unless a byte-order mark says otherwise, and it is left open.
            if (text is null && value is Stream stream)
            {
                // A seekable stream over the limit is rejected before reading; a non-seekable one
                // is caught by the byte count below.
                if (stream.CanSeek && stream.Length > TextLimit) return null;
                long start = stream.CanSeek ? stream.Position : 0;
                using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
                text = reader.ReadToEnd();
                // Restores the position, so a later read of the same stream object starts where
                // this one began.
                if (stream.CanSeek) stream.Position = start;
            }
            // The final check counts UTF-8 bytes: 9 million two-byte characters make 18 million
            // bytes and give null.
            return text is not null && Encoding.UTF8.GetByteCount(text) <= TextLimit ? text : null;
        }
        catch (Exception ex) when (ClipboardFailure(ex)) { return null; }
    }

    private static byte[] Bytes(System.Windows.IDataObject source, string format)
    {
        try
        {
            // No conversion: only data stored in exactly this format is taken.
            if (!source.GetDataPresent(format, false)) return null;
            object value = source.GetData(format, false);
            // A byte array is copied, so the payload doesn't share the array that the data object
            // returned.
            if (value is byte[] bytes) return bytes.Length <= AssetLimit ? bytes.ToArray() : null;
            if (value is string text)
            {
                // String data, such as SVG markup, is stored as its UTF-8 bytes.
                byte[] encoded = Encoding.UTF8.GetBytes(text);
                return encoded.Length <= AssetLimit ? encoded : null;
            }
            // Any other value type gives null.
            if (value is not Stream stream || stream.CanSeek && stream.Length > AssetLimit) return null;
            long start = stream.CanSeek ? stream.Position : 0;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            if (stream.CanSeek) stream.Position = start;
            // A non-seekable stream can only be measured after the full copy.
            return memory.Length <= AssetLimit ? memory.ToArray() : null;
        }
        catch (Exception ex) when (ClipboardFailure(ex)) { return null; }
    }

    /// <summary>
    /// Avoids catching programming/resource exceptions while covering the common
    /// transient failure modes of the system clipboard.
    /// </summary>
    private static bool ClipboardFailure(Exception exception) => exception is
        COMException or ExternalException or IOException or InvalidOperationException;
}

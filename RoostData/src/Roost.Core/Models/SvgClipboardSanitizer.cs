/*
 * TrySanitize reads the bytes with a locked-down XmlReader and checks that the root is an svg
 * element. It then removes unsafe elements, then unsafe attributes, and writes the root back as
 * UTF-8 without a byte-order mark or XML declaration. It returns false with an empty array for
 * empty input, unreadable XML or a non-svg root. The helper methods decide which href, style and
 * url() values stay.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Roost.Core.Models;

/// <summary>
/// Makes pasted SVG safe to store and show: parsed as XML with DTDs prohibited and no resolver; script,
/// foreignObject and embedded-content elements, event-handler attributes and links to anything but a fragment
/// or a raster data image are removed. Content whose root is not an svg element is refused.
/// </summary>
public static class SvgClipboardSanitizer
{
    /// <summary>
    /// This is 16,777,216 characters, given to the reader as a limit; a larger document makes it
    /// throw XmlException, so the paste is refused.
    /// </summary>
    private const int MaxCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// These are matched by local name, ignoring case, so prefixed or namespaced forms are removed
    /// as well.
    /// </summary>
    private static readonly string[] _removedElements = ["script", "foreignObject", "iframe", "embed", "object", "handler", "listener"];
    private static readonly string[] _safeDataImages = ["data:image/png", "data:image/jpeg", "data:image/gif", "data:image/webp"];

    public static bool TrySanitize(byte[] svg, out byte[] sanitized)
    {
        // Set first so that every false return leaves an empty array.
        sanitized = [];
        if (svg is not { Length: > 0 })
        {
            return false;
        }

        XDocument document;
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxCharacters,
                IgnoreProcessingInstructions = true,
            };
            using var stream = new MemoryStream(svg, false);
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return false;
        }

        // An svg root in any other namespace fails here, for example under the XHTML namespace.
        if (document.Root is not { } root || root.Name.LocalName != "svg"
            || root.Name.NamespaceName is not ("" or "http://www.w3.org/2000/svg"))
        {
            return false;
        }

        // ToList takes a snapshot before anything is removed, and removing an element also drops
        // its subtree. A set or animate whose attributeName ends in href, such as "xlink:href",
        // goes because it could swap a link in later.
        root.DescendantsAndSelf()
            .Where(element => _removedElements.Contains(element.Name.LocalName, StringComparer.OrdinalIgnoreCase)
                || element.Name.LocalName is "set" or "animate" && element.Attribute("attributeName")?.Value.EndsWith("href", StringComparison.OrdinalIgnoreCase) == true
                || element.Name.LocalName == "style" && IsUnsafeCss(element.Value))
            .ToList()
            .ForEach(element => element.Remove());
        root.DescendantsAndSelf().Attributes()
            .Where(attribute => attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                || attribute.Name.LocalName == "href" && !IsLocalReference(attribute.Value)
                || (attribute.Name.LocalName == "style" ? IsUnsafeCss(attribute.Value) : HasExternalUrl(attribute.Value))
                || attribute.Value.Contains("javascript:", StringComparison.OrdinalIgnoreCase))
            .ToList()
            .ForEach(attribute => attribute.Remove());

        using var output = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }))
        {
            root.WriteTo(writer);
        }

        sanitized = output.ToArray();
        return true;
    }

    private static bool IsLocalReference(string value)
    {
        var link = value.Trim();
        // "#clip" and "data:image/png;base64,..." pass. "data:image/svg+xml" is not in the list,
        // so it is removed.
        return link.StartsWith('#') || _safeDataImages.Any(prefix => link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    // CSS may fetch: only url(#fragment) references are kept.
    private static bool IsUnsafeCss(string css) =>
        css.Contains("@import", StringComparison.OrdinalIgnoreCase)
        || css.Contains("expression", StringComparison.OrdinalIgnoreCase)
        || HasExternalUrl(css);

    // Presentation attributes such as fill or filter take url() too.
    private static bool HasExternalUrl(string value) =>
        value.ToLowerInvariant().Split("url(", StringSplitOptions.None).Skip(1).Any(part => !part.TrimStart(' ', '\'', '"').StartsWith('#'));
}

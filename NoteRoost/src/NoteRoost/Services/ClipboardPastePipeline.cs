/*
 * Turns a clipboard payload into a rich text document, the image assets it needs and its plain
 * text, following one of the paste modes. Convert tries the sources in a fixed order: the native
 * JSON envelope, then the XAML package, then HTML, then RTF, then SVG, then a raster image, and
 * last plain or Markdown text. The first source that yields a document wins. HTML is unwrapped
 * from its CF_HTML envelope, parsed with AngleSharp and walked recursively: Block emits
 * block-level items, Inline collects runs, and a Style value gathered by Decorate carries
 * formatting down the tree. Finish strips per-mode formatting and derives the plain text.
 * SerializeNativeClipboard writes the envelope that TryNative reads back.
 */
using System; using System.Globalization; using System.IO; using System.Text; using System.Text.Json; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions; using Roost.Core.Models; using AngleSharp.Html.Parser; using AngleSharp.Dom;
namespace NoteRoost.Services;
public sealed class ClipboardPastePipeline{
/// <summary>Reads clipboard XAML-package or RTF bytes (the data format name says which) into a document; set by the WPF host, which owns FlowDocument. Without it those formats are passed over for HTML or text.</summary>
public static Func<byte[],string,RichTextDocument?>? FlowContentReader{get;set;}
/// <summary>
/// A failure in a reader falls through to the next source only for the exception types listed in
/// each filter; any other exception propagates. detectMarkdown matters only for the final text
/// fallback.
/// </summary>
private readonly HtmlParser _parser=new();private static readonly Regex White=new(@"\s+",RegexOptions.Compiled);public PasteConversion Convert(ClipboardPayload payload,PasteMode mode,bool detectMarkdown=false){
// Text-only mode never produces assets. It prefers the clipboard's own text and otherwise flattens
// the first rich format that parses. The plain text is returned as-is, not recomputed from the
// document.
if(mode==PasteMode.KeepTextOnly){var plain=payload.UnicodeText??payload.Text??RichText(payload);return new(RichTextDocumentCodec.FromPlainText(plain),[],plain);}
// The app's own format takes priority because it round-trips blocks and asset bytes losslessly.
if(TryNative(payload.NativeJson,out var d,out var assets))return Finish(d,assets,mode);
// A null result from the host reader also falls through to the next format.
if(payload.XamlPackage is { Length:>0 }xaml&&FlowContentReader is {}readFlow)try{if(readFlow(xaml,"XamlPackage") is {}fd)return Finish(fd,[],mode);}catch(Exception ex)when(ex is ArgumentException or IOException or InvalidDataException or NotSupportedException){}
if(!string.IsNullOrWhiteSpace(payload.Html))try{return Html(payload.Html,mode);}catch(Exception ex)when(ex is ArgumentException or InvalidOperationException or FormatException){}
// The host reader takes bytes, so the RTF string is re-encoded as UTF-8 before the call.
if(!string.IsNullOrWhiteSpace(payload.Rtf)&&FlowContentReader is {}readRtf)try{if(readRtf(Encoding.UTF8.GetBytes(payload.Rtf),"Rich Text Format") is {}fd)return Finish(fd,[],mode);}catch(Exception ex)when(ex is ArgumentException or IOException or InvalidDataException){}
// SVG is used only when the sanitizer accepts it. A raster image also needs a MIME type, which
// picks the file name, e.g. image/jpeg gives "pasted-image.jpg".
if(payload.Svg is { Length:>0 }svg&&SvgClipboardSanitizer.TrySanitize(svg,out var clean))return Asset(clean,"pasted-vector.svg","image/svg+xml","Pasted SVG",mode);if(payload.Image is { Length:>0 }image&&payload.ImageMimeType is {}mime)return Asset(image,"pasted-image"+Extension(mime),mime,"Pasted image",mode);
// Final fallback: missing text becomes an empty document. Markdown is parsed only when the caller
// asks for it and the heuristic agrees.
var text=payload.UnicodeText??payload.Text??"";return Finish(detectMarkdown&&MarkdownDocumentCodec.LooksLikeMarkdown(text)?MarkdownDocumentCodec.Parse(text):RichTextDocumentCodec.FromPlainText(text),[],mode);}
/// <summary>
/// Accepts two shapes: an envelope holding DocumentJson plus assets, or a bare serialized document.
/// </summary>
private static bool TryNative(string? json,out RichTextDocument? document,out IReadOnlyList<ClipboardAssetContent> assets){document=null;assets=[];if(string.IsNullOrWhiteSpace(json))return false;
 try{var env=JsonSerializer.Deserialize<NativeClipboardEnvelope>(json);
   // An envelope whose document is unsupported fails outright, with no bare-document retry. Assets
   // keep only byte arrays of 1 byte to 50 MiB, and each kept array is copied.
   if(!string.IsNullOrWhiteSpace(env?.DocumentJson)){var r=RichTextDocumentCodec.Deserialize(env.DocumentJson);if(!r.IsSupported||r.Document is null)return false;document=r.Document;assets=(env.Assets??[]).Where(a=>a.Bytes is {Length:>0 and<=50*1024*1024}).Select(a=>new ClipboardAssetContent(a.BlockId,a.Bytes!.ToArray(),a.FileName,a.MimeType,a.AltText)).ToArray();return true;}}
 catch(JsonException){}
 // Reached when the JSON is not an envelope or has no DocumentJson. The bare document carries no
 // assets.
 var result=RichTextDocumentCodec.Deserialize(json);if(!result.IsSupported||result.Document is null)return false;document=result.Document;return true;}
/// <summary>The private clipboard format of a copied selection: the document JSON and the bytes of its image assets (each at most 50 MB), read through <paramref name="resolveAssetPath"/>.</summary>
public static string SerializeNativeClipboard(RichTextDocument model,Func<Guid,string?>? resolveAssetPath)
{
    var assets=new List<NativeClipboardAsset>();
    // Only image blocks that reference a stored asset can contribute bytes.
    foreach(var block in RichTextDocumentCodec.EnumerateBlocks(model).Where(b=>b.Type=="image"&&b.Payload?.AssetId is not null))
    {
        // With no resolver the path is null, and the block is skipped below.
        var path=resolveAssetPath?.Invoke(block.Payload!.AssetId!.Value);
        // Missing, empty or over-50-MiB files are skipped, which matches the size window TryNative
        // accepts on the way back.
        if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)||new FileInfo(path).Length is 0 or >50*1024*1024)continue;
        // The asset is keyed by block Id, so a paste reattaches it to the same block. Name and
        // MIME fall back to the file's own name and extension.
        assets.Add(new(block.Id,File.ReadAllBytes(path),block.Payload.DisplayName??Path.GetFileName(path),block.Payload.MimeType??MimeFromExtension(path),block.Payload.AltText));
    }
    // The document is nested as a JSON string, so reading it back takes two deserialization steps.
    return JsonSerializer.Serialize(new NativeClipboardEnvelope(RichTextDocumentCodec.Serialize(model),assets));
}
/// <summary>
/// The match is case-insensitive through lowercasing. Any unlisted extension, including none, maps
/// to PNG.
/// </summary>
private static string MimeFromExtension(string path)=>Path.GetExtension(path).ToLowerInvariant() switch
{
    ".jpg" or ".jpeg" => "image/jpeg",
    ".gif" => "image/gif",
    ".webp" => "image/webp",
    ".svg" => "image/svg+xml",
    _ => "image/png"
};
/// <summary>
/// Parsing starts at the body, or at the root element if there is none. An empty result gets one
/// empty block so the document is never blockless.
/// </summary>
private PasteConversion Html(string clipboardHtml,PasteMode mode){var doc=_parser.ParseDocument(ExtractHtmlFragment(clipboardHtml));var blocks=new List<RichTextBlock>();var assets=new List<ClipboardAssetContent>();var root=doc.Body??doc.DocumentElement;foreach(var node in root.ChildNodes)Block(node,blocks,assets,0,mode);if(blocks.Count==0)blocks.Add(new());return Finish(new(){Blocks=blocks},assets,mode);}
/// <summary>
/// inheritedStyle carries formatting from enclosing containers that were flattened away.
/// </summary>
private void Block(INode node,List<RichTextBlock> blocks,List<ClipboardAssetContent> assets,int indent,PasteMode mode,Style inheritedStyle=default){
// Loose text at block level becomes its own paragraph after whitespace collapsing. Whitespace-only
// text is dropped.
if(node is IText text){var value=Normal(text.Data);if(!string.IsNullOrWhiteSpace(value))blocks.Add(new(){Runs=[Run(value,inheritedStyle,mode)]});return;}
// A rejected element is dropped together with its whole subtree.
if(node is not IElement element||Reject(element))return;var tag=element.LocalName;var style=Decorate(inheritedStyle,element,mode);
// A container holding structural children is flattened rather than merged. For example,
// <div><p>a</p><p>b</p></div> yields two paragraphs at the same indent.
if(tag is "div"or"section"or"article"&&element.Children.Any(IsStructuralBlock)){foreach(var child in element.ChildNodes)Block(child,blocks,assets,indent,mode,style);return;}
// Data-URI images inside table cells are appended to blocks during Table, so they land ahead of
// the table block itself.
if(tag is "ul"or"ol"){List(element,blocks,assets,indent,mode);return;}if(tag=="table"){var t=Table(element,assets,blocks,mode);if(t is not null)blocks.Add(t);return;}if(tag=="img"){Image(element,blocks,assets);return;}
// pre keeps whitespace exactly and forces monospace. Inline applies the pre element's own
// decoration.
var runs=new List<RichTextRun>();if(tag=="pre"){Inline(element,runs,inheritedStyle with{Mono=true},true,assets,blocks,mode);blocks.Add(new(){Type="codeBlock",Style="code",Payload=new(){Language="Plain text"},Runs=Runs(runs)});return;}
if(tag is "p"or"div"or"section"or"article"or"blockquote"or"h1"or"h2"or"h3"or"h4"or"h5"or"h6"){
    // When any direct child is an img, content is split at each image so text and pictures keep
    // their document order.
    if(element.ChildNodes.Any(child=>child is IElement{LocalName:"img"})){
        var imageStyle=style;
        foreach(var child in element.ChildNodes){
            // Pending text is flushed first so it precedes the image block.
            if(child is IElement{LocalName:"img"}img){FlushRuns();Image(img,blocks,assets);continue;}
            Inline(child,runs,imageStyle,false,assets,blocks,mode);
        }
        FlushRuns();
        return;
    }
    // Inline decorates the element itself, so the inherited style is passed in. Heading runs lose
    // explicit font sizes so the heading style controls size.
    Inline(element,runs,inheritedStyle,false,assets,blocks,mode);var blockRuns=Runs(runs);if(tag.StartsWith('h'))foreach(var r in blockRuns)r.FontSize=null;blocks.Add(new(){Type=tag=="blockquote"?"blockQuote":tag.StartsWith('h')?"heading":"paragraph",Style=tag=="blockquote"?"quote":tag switch{"h1"=>"heading1","h2"=>"heading2","h3"=>"heading3","h4"=>"heading4","h5"=>"heading5","h6"=>"heading6",_=>null},IndentLevel=indent,Runs=blockRuns});return;}
// Captures runs, tag and indent from this call. Each flush creates one text block of the enclosing
// tag's kind.
void FlushRuns(){if(runs.Count==0)return;blocks.Add(TextBlock(tag,indent,runs.ToList()));runs.Clear();}
// Any other element at block level, such as a bare span, is recursed as blocks, so each of its
// text nodes becomes a separate paragraph.
foreach(var child in element.ChildNodes)Block(child,blocks,assets,indent,mode,style);
}

/// <summary>
/// Uses the same tag-to-type and tag-to-style mapping as the non-image branch of Block.
/// </summary>
private static RichTextBlock TextBlock(string tag,int indent,List<RichTextRun> runs)=>new(){Type=tag=="blockquote"?"blockQuote":tag.StartsWith('h')?"heading":"paragraph",Style=tag=="blockquote"?"quote":tag switch{"h1"=>"heading1","h2"=>"heading2","h3"=>"heading3","h4"=>"heading4","h5"=>"heading5","h6"=>"heading6",_=>null},IndentLevel=indent,Runs=Runs(runs)};
private static bool IsStructuralBlock(IElement element)=>element.LocalName is "p" or "div" or "pre" or "section" or "article" or "blockquote" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "ul" or "ol" or "table";
/// <summary>
/// Each direct li child becomes one item built from its non-list content, starting from the default
/// style. Nested lists follow the item at indent + 1, e.g.
/// &lt;ul&gt;&lt;li&gt;a&lt;ul&gt;&lt;li&gt;b&lt;/li&gt;&lt;/ul&gt;&lt;/li&gt;&lt;/ul&gt; gives "a"
/// at n and "b" at n+1. Non-li children are ignored.
/// </summary>
private void List(IElement list,List<RichTextBlock> blocks,List<ClipboardAssetContent> assets,int indent,PasteMode mode){var kind=list.LocalName=="ol"?RichListKind.Numbered:RichListKind.Bulleted;foreach(var li in list.Children.Where(child=>child.LocalName=="li")){var runs=new List<RichTextRun>();foreach(var child in li.ChildNodes.Where(child=>child is not IElement{LocalName:"ul"or"ol"}))Inline(child,runs,default,false,assets,blocks,mode);blocks.Add(new(){Type=kind==RichListKind.Numbered?"numberedListItem":"bulletedListItem",ListKind=kind,IndentLevel=indent,Runs=Runs(runs)});foreach(var child in li.Children.Where(child=>child.LocalName is "ul" or "ol"))List(child,blocks,assets,indent+1,mode);}}
/// <summary>
/// exact keeps pre text verbatim. A br becomes a newline run. A data-URI img becomes a separate
/// image block appended to blocks, ahead of the block still being built. Any other img leaves only
/// its alt text, linked to src when the scheme is allowed.
/// </summary>
private void Inline(INode node,List<RichTextRun> runs,Style style,bool exact,List<ClipboardAssetContent> assets,List<RichTextBlock> blocks,PasteMode mode){if(node is IText text){var value=exact?text.Data:Normal(text.Data);if(value.Length>0)runs.Add(Run(value,style,mode));return;}if(node is not IElement element||Reject(element))return;if(element.LocalName=="br"){runs.Add(Run(Environment.NewLine,style,mode));return;}if(element.LocalName=="img"){var src=element.GetAttribute("src");if(DataImage(src,out var bytes,out var mime)){Image(element,blocks,assets);return;}var alt=element.GetAttribute("alt")??"";if(alt.Length>0)runs.Add(Run(alt,style with{Link=SafeLinkProtocols.IsSafe(src)?src:null},mode));return;}
var updated=Decorate(style,element,mode);if(element.LocalName=="code")updated=updated with{Mono=true};foreach(var child in element.ChildNodes)Inline(child,runs,updated,exact,assets,blocks,mode);
}
/// <summary>
/// Takes at most 100 tr elements, found at any depth, and 20 td/th cells per row. A th anywhere in
/// the first row marks a header row, and th cells start bold. Rows without cells are dropped, and
/// no rows yields null.
/// </summary>
private RichTextBlock? Table(IElement table,List<ClipboardAssetContent> assets,List<RichTextBlock> blocks,PasteMode mode){var rows=table.QuerySelectorAll("tr").Take(100).ToArray();var payload=new RichBlockPayload{HasHeaderRow=rows.FirstOrDefault()?.Children.Any(c=>c.LocalName=="th")==true};foreach(var row in rows){var tableRow=new RichTableRow();foreach(var cell in row.Children.Where(c=>c.LocalName is "td" or "th").Take(20)){var runs=new List<RichTextRun>();Inline(cell,runs,cell.LocalName=="th"?Style.Default with{Bold=true}:default,false,assets,blocks,mode);tableRow.Cells.Add(new(){Runs=Runs(runs)});}if(tableRow.Cells.Count>0)payload.Rows.Add(tableRow);}return payload.Rows.Count==0?null:new(){Type="table",Payload=payload};}
/// <summary>
/// A missing alt gives "Pasted image", but an empty alt stays empty, so a non-data image with
/// alt="" adds nothing.
/// </summary>
private static void Image(IElement element,List<RichTextBlock> blocks,List<ClipboardAssetContent> assets){var alt=element.GetAttribute("alt")?.Trim()??"Pasted image";var src=element.GetAttribute("src");if(DataImage(src,out var bytes,out var mime)){var name="pasted-image"+Extension(mime);var block=ImageBlock(name,mime,alt);blocks.Add(block);assets.Add(new(block.Id,bytes,name,mime,alt));}else if(alt.Length>0)blocks.Add(new(){Runs=[new(){Text=alt,Hyperlink=SafeLinkProtocols.IsSafe(src)?src:null}]});}
/// <summary>
/// Flags are only ever OR-ed in, so a descendant cannot switch off an ancestor's bold or underline.
/// A link comes only from an a element with an allowed href; otherwise the inherited link is kept.
/// </summary>
private static Style Decorate(Style current,IElement element,PasteMode mode){var tag=element.LocalName;var semanticBold=tag is "b"or"strong"or"th";var semanticItalic=tag is "i"or"em";var next=current with{Bold=current.Bold||semanticBold,Italic=current.Italic||semanticItalic,Underline=current.Underline||tag=="u",Strike=current.Strike||tag is "s"or"strike"or"del",Link=tag=="a"&&SafeLinkProtocols.IsSafe(element.GetAttribute("href"))?element.GetAttribute("href"):current.Link};
// Match mode ignores inline CSS entirely. CSS bold needs the exact value "bold", so "700" does not
// count. Color falls back to the legacy color attribute. Any unparsable value keeps the inherited
// one.
if(mode==PasteMode.MatchNoteRoostFormatting)return next;var css=Css(element.GetAttribute("style"));var decoration=css.GetValueOrDefault("text-decoration")??"";return next with{Bold=next.Bold||(css.GetValueOrDefault("font-weight")??"")=="bold",Italic=next.Italic||(css.GetValueOrDefault("font-style")??"")=="italic",Underline=next.Underline||decoration.Contains("underline",StringComparison.OrdinalIgnoreCase),Strike=next.Strike||decoration.Contains("line-through",StringComparison.OrdinalIgnoreCase),Foreground=Color(css.GetValueOrDefault("color")??element.GetAttribute("color"))??next.Foreground,Highlight=Color(css.GetValueOrDefault("background-color"))??next.Highlight,Font=SafeFont(css.GetValueOrDefault("font-family"))??next.Font,Size=Size(css.GetValueOrDefault("font-size"))??next.Size};}
/// <summary>
/// Monospace overrides the font in every mode. Source font, size and colors survive only in
/// KeepSourceFormatting.
/// </summary>
private static RichTextRun Run(string text,Style style,PasteMode mode)=>new(){Text=text,Bold=style.Bold,Italic=style.Italic,Underline=style.Underline,Strikethrough=style.Strike,Hyperlink=style.Link,FontFamily=style.Mono?"Cascadia Mono, Consolas":mode==PasteMode.KeepSourceFormatting?style.Font:null,FontSize=mode==PasteMode.KeepSourceFormatting?style.Size:null,ForegroundColor=mode==PasteMode.KeepSourceFormatting?style.Foreground:null,HighlightColor=mode==PasteMode.KeepSourceFormatting?style.Highlight:null};
/// <summary>
/// In Match mode, size and colors are cleared on every block run and table-cell run, but FontFamily
/// is kept, so monospace survives. Plain text is derived after that cleanup.
/// </summary>
private static PasteConversion Finish(RichTextDocument document,IReadOnlyList<ClipboardAssetContent> assets,PasteMode mode){if(mode==PasteMode.MatchNoteRoostFormatting)foreach(var b in RichTextDocumentCodec.EnumerateBlocks(document)){foreach(var r in b.Runs.Concat(b.Payload?.Rows.SelectMany(r=>r.Cells).SelectMany(c=>c.Runs)??[]))   {r.FontSize=null;r.ForegroundColor=null;r.HighlightColor=null;}}return new(document,assets.ToArray(),RichTextDocumentCodec.ToPlainText(document));}
/// <summary>
/// Text-only fallback using Convert's order minus SVG and images. It swallows every exception and
/// yields an empty string when nothing parses.
/// </summary>
private string RichText(ClipboardPayload payload){if(TryNative(payload.NativeJson,out var d,out _))return RichTextDocumentCodec.ToPlainText(d);if(payload.XamlPackage is { Length:>0 }xaml&&FlowContentReader is {}readFlow)try{if(readFlow(xaml,"XamlPackage") is {}fd)return RichTextDocumentCodec.ToPlainText(fd);}catch{}
// Trailing line breaks are trimmed from the RTF text.
if(!string.IsNullOrWhiteSpace(payload.Html))try{return Html(payload.Html,PasteMode.MatchNoteRoostFormatting).PlainText;}catch{}if(!string.IsNullOrWhiteSpace(payload.Rtf)&&FlowContentReader is {}readRtf)try{if(readRtf(Encoding.UTF8.GetBytes(payload.Rtf),"Rich Text Format") is {}fd)return RichTextDocumentCodec.ToPlainText(fd).TrimEnd('\r','\n');}catch{}return"";}
/// <summary>
/// The bytes are copied, and the asset shares the new block's Id so the block can find its content.
/// </summary>
private static PasteConversion Asset(byte[] bytes,string file,string mime,string alt,PasteMode mode){var block=ImageBlock(file,mime,alt);return Finish(new(){Blocks=[block]},[new(block.Id,bytes.ToArray(),file,mime,alt)],mode);}private static RichTextBlock ImageBlock(string file,string mime,string alt)=>new(){Type="image",Payload=new(){DisplayName=file,MimeType=mime,AltText=alt,PreserveAspectRatio=true}};
private static List<RichTextRun>Runs(List<RichTextRun> runs)=>runs.Count==0?[new()]:runs;private static string Normal(string text)=>White.Replace(text.Replace('\u00A0',' '),@" ");
/// <summary>
/// Unwraps the Windows CF_HTML clipboard envelope to the fragment it carries. The header offsets count
/// UTF-8 bytes, so extraction runs over the UTF-8 bytes of the clipboard text: first the StartFragment/EndFragment
/// offsets, then the fragment comment markers, then the StartHTML/EndHTML offsets; otherwise the text is returned as is.
/// </summary>
public static string ExtractHtmlFragment(string html)
{
    if (string.IsNullOrEmpty(html)) return string.Empty;
    // The header offsets count bytes, so they are applied to this UTF-8 array rather than to
    // string indexes.
    var utf8=Encoding.UTF8.GetBytes(html);
    if(TryHtmlOffsets(html,"StartFragment","EndFragment",utf8,out var extracted))return extracted;
    var startMarker = html.IndexOf("<!--StartFragment-->",StringComparison.OrdinalIgnoreCase);
    var endMarker = html.IndexOf("<!--EndFragment-->",StringComparison.OrdinalIgnoreCase);
    // Returns the text strictly between the marker comments, which are matched case-insensitively.
    if (startMarker >= 0 && endMarker > startMarker) return html[(startMarker + "<!--StartFragment-->".Length)..endMarker];
    // Falls back to the whole HTML span when no fragment boundaries are usable.
    if(TryHtmlOffsets(html,"StartHTML","EndHTML",utf8,out extracted))return extracted;
    return html;
}
private static bool TryHtmlOffsets(string envelope,string startName,string endName,byte[] utf8,out string extracted)
{
    extracted=string.Empty;
    // Matches a header line such as "StartFragment:000000150", case-insensitively at any line
    // start.
    var startMatch=Regex.Match(envelope,@"(?im)^"+startName+@":\s*(\d+)");
    var endMatch=Regex.Match(envelope,@"(?im)^"+endName+@":\s*(\d+)");
    // NumberStyles.None rejects signs and spaces. The range must be non-empty and end within the
    // byte array, e.g. 150 to 200 takes bytes 150 through 199.
    if(!startMatch.Success||!endMatch.Success||!int.TryParse(startMatch.Groups[1].Value,NumberStyles.None,CultureInfo.InvariantCulture,out var start)||!int.TryParse(endMatch.Groups[1].Value,NumberStyles.None,CultureInfo.InvariantCulture,out var end)||start<0||end<=start||end>utf8.Length)return false;
    // The throwing decoder makes an offset that splits a multi-byte character fail, so the next
    // strategy is tried.
    try{extracted=new UTF8Encoding(false,true).GetString(utf8,start,end-start);return true;}
    catch(DecoderFallbackException){return false;}
}
/// <summary>
/// The display:none test is a literal substring check, so "display: none" with a space is not
/// caught.
/// </summary>
private static bool Reject(IElement element)=>element.LocalName is "script"or"iframe"or"object"or"button"or"select"or"style"or"embed"or"input"or"template"or"textarea"or"form"||(element.GetAttribute("style")??"").Contains("display:none",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// Declarations over 65,536 characters are ignored. Each part splits at its first colon, values
/// containing url( or expression are dropped, names compare case-insensitively, and a later
/// duplicate wins.
/// </summary>
private static Dictionary<string,string>Css(string? style){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(style?.Length>65_536)return d;foreach(var part in (style??"").Split(';')){var pair=part.Split(':',2);if(pair.Length==2&&!pair[1].Contains("url(",StringComparison.OrdinalIgnoreCase)&&!pair[1].Contains("expression",StringComparison.OrdinalIgnoreCase))d[pair[0].Trim()]=pair[1].Trim();}return d;}
/// <summary>
/// SafeFont allows 1 to 80 letters, digits, spaces, commas and hyphens after stripping quotes.
/// Color accepts what ColorTranslator.FromHtml parses, rejects zero alpha, and emits #RRGGBB
/// without alpha.
/// </summary>
private static string? SafeFont(string? value){value=value?.Trim(' ','\'','"');return value is { Length:>0 and<=80 }&&Regex.IsMatch(value,@"^[\p{L}\p{N}\s,\-]+$")?value:null;}private static string? Color(string? value){if(string.IsNullOrWhiteSpace(value)||value.Length>32)return null;try{return System.Drawing.ColorTranslator.FromHtml(value.Trim()) is var c&&c.A>0?$"#{c.R:X2}{c.G:X2}{c.B:X2}":null;}catch{return null;}}
/// <summary>
/// Only a bare number, px or pt is accepted, and pt is scaled by 4/3. For example, "12pt" becomes
/// 16, "100px" clamps to 48, and "1em" gives null.
/// </summary>
private static double? Size(string? value){var m=Regex.Match(value??"",@"^(\d+(?:\.\d+)?)(px|pt)?$");if(!m.Success||!double.TryParse(m.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out var size))return null;if(m.Groups[2].Value=="pt")size*=4d/3d;return Math.Clamp(size,9,48);}
/// <summary>
/// Requires data:image/ with ;base64 before the comma. The MIME is the lowercased text between
/// "data:" and the first semicolon and must be allowlisted. The decoded size must be 1 byte to 50
/// MiB, and SVG bytes are replaced by their sanitized form.
/// </summary>
private static bool DataImage(string? source,out byte[] bytes,out string mime){bytes=[];mime="";if(string.IsNullOrWhiteSpace(source)||!source.StartsWith("data:image/",StringComparison.OrdinalIgnoreCase))return false;var semi=source.IndexOf(';');var comma=source.IndexOf(',');if(semi<5||comma<0||!source[..comma].Contains(";base64",StringComparison.OrdinalIgnoreCase))return false;mime=source[5..semi].ToLowerInvariant();if(mime is not("image/png"or"image/jpeg"or"image/gif"or"image/webp"or"image/svg+xml"))return false;try{bytes=System.Convert.FromBase64String(source[(comma+1)..]);return bytes.Length is>0 and<=50*1024*1024&&(mime!="image/svg+xml"||SvgClipboardSanitizer.TrySanitize(bytes,out bytes));}catch{return false;}}
/// <summary>
/// Any unlisted MIME type falls back to .png.
/// </summary>
private static string Extension(string mime)=>mime switch{"image/jpeg"=>".jpg","image/gif"=>".gif","image/webp"=>".webp","image/svg+xml"=>".svg",_=>".png"};
/// <summary>
/// An immutable formatting snapshot updated through with-expressions. Default equals
/// default(Style), with every flag false and every value null.
/// </summary>
private readonly record struct Style(bool Bold=false,bool Italic=false,bool Underline=false,bool Strike=false,bool Mono=false,string?Foreground=null,string?Highlight=null,string?Font=null,double?Size=null,string?Link=null){public static Style Default=>new(false,false,false,false,false,null,null,null,null,null);}}

/*
 * Decides whether downloaded update-feed bytes offer a version newer than the installed one, and
 * checks the form of an update public key. HasNewerUpdate parses a size-capped RSS 2.0 document
 * with DTDs and external resolution turned off, and answers true only if some enclosure passes
 * every check in ValidEnclosure.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Calrobex;

static class DesktopUpdaterPolicy
{
    public static readonly Uri Feed=new("https://updates.example/desktop-updates/windows.xml");
    public const int MaximumFeedBytes=32768;
    static readonly XNamespace Sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle";
    /// <summary>
    /// Only plain major.minor.patch with parts of up to six digits and no leading zeros parses;
    /// "1.2" or "01.2.3" give null.
    /// </summary>
    static Version? Parse(string? raw)
        =>raw!=null&&System.Text.RegularExpressions.Regex.IsMatch(raw,@"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z")&&Version.TryParse(raw,out var value)?value:null;
    public static bool HasNewerUpdate(byte[] bytes,string current)
    {
        if(bytes.Length<=MaximumFeedBytes&&Parse(current)is {}installed)
        try
        {
            using var memory=new MemoryStream(bytes,false);
            using var reader=XmlReader.Create(memory,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaximumFeedBytes,MaxCharactersFromEntities=0});
            var root=XDocument.Load(reader).Root;if(root?.Name!="rss"||(string?)root.Attribute("version")!="2.0")return false;
            // A feed with more than six items is rejected outright.
            var items=root.Elements("channel").Elements("item").ToArray();if(items.Length>6)return false;
            return items.Any(item=>item.Elements("enclosure").Any(enclosure=>ValidEnclosure(item,enclosure,installed)));
        }
        catch(Exception e)when(e is XmlException or ArgumentException or FormatException or OverflowException){return false;}
        return false;
    }
    static bool ValidEnclosure(XElement item,XElement enclosure,Version installed)
    {
        // The candidate must be strictly newer and target windows with the exact installer
        // arguments.
        if(Parse((string?)enclosure.Attribute(Sparkle+"version"))is not{} candidate||candidate<=installed||
            (string?)enclosure.Attribute(Sparkle+"os")!="windows"||(string?)enclosure.Attribute(Sparkle+"installerArguments")!="/USTNOUPDATE")return false;
        var itemVersion=(string?)item.Element(Sparkle+"version");
        // An item-level version, if present, must equal the enclosure's.
        if(itemVersion!=null&&itemVersion!=(string?)enclosure.Attribute(Sparkle+"version"))return false;
        // The length must be plain digits, from 1 byte up to 512 MiB.
        if(!long.TryParse((string?)enclosure.Attribute("length"),NumberStyles.None,CultureInfo.InvariantCulture,out var length)||length<=0||length>512L*1024*1024)return false;
        var rawUrl=(string?)enclosure.Attribute("url");
        // The download URL must be https on the feed's host and default port, with no user info,
        // query or fragment, and a path of 64 lowercase hex characters plus .exe, written exactly
        // in its normalized form.
        if(!Uri.TryCreate(rawUrl,UriKind.Absolute,out var url)||url.Scheme!="https"||url.Host!=Feed.Host||!url.IsDefaultPort||url.UserInfo!=""||url.Query!=""||
            url.Fragment!=""||!System.Text.RegularExpressions.Regex.IsMatch(url.AbsolutePath,@"\A/desktop-downloads/[a-f0-9]{64}\.exe\z")||
            rawUrl!=url.AbsoluteUri)return false;
        // The signature must be 88 base64 characters that decode to 64 bytes and re-encode
        // unchanged; malformed base64 throws FormatException, which HasNewerUpdate turns into
        // false.
        var raw=(string?)enclosure.Attribute(Sparkle+"edSignature");return raw!=null&&raw.Length==88&&Convert.FromBase64String(raw) is {Length:64}&&Convert.ToBase64String(Convert.FromBase64String(raw))==raw;
    }
    public static bool ValidPublicKey(string raw)
    {
        // A key is valid when 44 base64 characters decode to 32 bytes and re-encode unchanged.
        try{var bytes=Convert.FromBase64String(raw);return raw.Length==44&&bytes.Length==32&&Convert.ToBase64String(bytes)==raw;}
        catch(FormatException){return false;}
    }
}

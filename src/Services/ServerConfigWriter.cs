using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FreeJackLauncher.Services;

/// <summary>
/// Rewrites the IP / TCP_PORT values in Resource/Config/ServerConfig.xml
/// on every launcher boot so the XML points at the server the player is
/// connecting to.
///
/// The XML is CP949 encoded and uses self-closing tags with `value="..."`
/// attributes. We do targeted regex surgery rather than parsing the whole
/// document — the file has comments mixed in, and an XML-serializer
/// round-trip would lose those.
/// </summary>
public static partial class ServerConfigWriter
{
    /// <summary>
    /// Group 1 needs at least one whitespace character after the tag name, so longer tags that
    /// begin with IP are not matched. The lazy match stops at the first value= attribute.
    /// </summary>
    [GeneratedRegex("<IP(\\s+[^>]*?)value=\"[^\"]*\"\\s*/?>")]
    private static partial Regex IpRegex();

    [GeneratedRegex("<TCP_PORT(\\s+[^>]*?)value=\"[^\"]*\"\\s*/?>")]
    private static partial Regex PortRegex();

    static ServerConfigWriter()
    {
        // .NET Core ships only ISO-8859-1 / ASCII / UTF-8 encodings by default;
        // CP949 etc. need the code-pages provider registered explicitly.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static void Write(string gameRoot, string ip, int port)
    {
        string path = Path.Combine(gameRoot, "Resource", "Config", "ServerConfig.xml");
        // A missing file is a silent no-op; no file is created.
        if (!File.Exists(path)) return;

        // CP949 = Windows Korean. Read with that encoding, do the regex on a
        // managed string (which is Unicode internally), write back as CP949.
        // The IP digits and port number are ASCII so the round-trip is safe.
        var enc = Encoding.GetEncoding(949);
        string text = File.ReadAllText(path, enc);

        text = IpRegex().Replace(text, m =>
        {
            // Preserve any other attributes (e.g. r="-1") by capturing them.
            string attrs = m.Groups[1].Value;
            // Every matching IP tag in the file is rewritten, not just the first one.
            return $"<IP{attrs}value=\"{ip}\" />";
        });

        text = PortRegex().Replace(text, m =>
        {
            string attrs = m.Groups[1].Value;
            return $"<TCP_PORT{attrs}value=\"{port}\" />";
        });

        File.WriteAllText(path, text, enc);
    }
}

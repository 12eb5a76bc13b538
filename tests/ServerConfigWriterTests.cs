/*
 * Rewrites the server IP and port in ServerConfig.xml under Resource/Config, and leaves a missing
 * file missing.
 */
using System.Text;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.Tests;

public class ServerConfigWriterTests
{
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private string Xml => Path.Combine(_game, "Resource", "Config", "ServerConfig.xml");

    [Fact]
    public void Write_ReplacesEveryIpAndPort_KeepingTheOtherAttributesAndTheKoreanTextInCp949()
    {
        // .NET needs this provider registered before code page 949 can be fetched.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp949 = Encoding.GetEncoding(949);
        Directory.CreateDirectory(Path.GetDirectoryName(Xml)!);
        File.WriteAllText(Xml,
            "<Config>\r\n" +
            "  <!-- 접속 서버 설정 -->\r\n" +
            "  <IP r=\"-1\" value=\"198.51.100.7\"/>\r\n" +
            "  <TCP_PORT value=\"1111\" />\r\n" +
            "  <Name value=\"한글 서버\" />\r\n" +
            "</Config>\r\n", cp949);

        ServerConfigWriter.Write(_game, "127.0.0.1", 20010);

        // Only the values change. The r attribute, the Korean comment and name, and the CRLF
        // endings survive, the IP tag gains a space before />, and the file stays CP949.
        Assert.Equal(
            "<Config>\r\n" +
            "  <!-- 접속 서버 설정 -->\r\n" +
            "  <IP r=\"-1\" value=\"127.0.0.1\" />\r\n" +
            "  <TCP_PORT value=\"20010\" />\r\n" +
            "  <Name value=\"한글 서버\" />\r\n" +
            "</Config>\r\n",
            File.ReadAllText(Xml, cp949));
    }

    [Fact]
    public void Write_LeavesAMissingFileMissing()
    {
        // With no file there, nothing is created.
        ServerConfigWriter.Write(_game, "127.0.0.1", 20010);
        Assert.False(File.Exists(Xml));
    }
}

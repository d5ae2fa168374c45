using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorreTia.Core;

namespace TorreTia.Tests.Core;

/// <summary>
/// A real ngIRCd (Debian package "ngircd") on 127.0.0.1, shared by every test that needs an IRC
/// server. Use it by putting <c>[Collection(NgircdCollection.Name)]</c> on the test class and
/// taking an <see cref="NgircdFixture"/> in its constructor; <see cref="Profile"/> makes a
/// <see cref="ServerProfile"/> that points at it (plain, or TLS with a self-signed certificate).
/// The fixture writes its configuration and certificate into a temporary folder, starts the server
/// on two free ports (plain and TLS), waits until both accept, and stops it by its PID when the
/// collection ends. Tests should use unique nicks and channel names, since the server is shared.
/// IRC operator: <see cref="OperName"/>/<see cref="OperPassword"/>.
/// </summary>
public sealed class NgircdFixture : IDisposable
{
    public const string OperName = "testoper";
    public const string OperPassword = "testpass";
    public const string NetworkName = "TestNet";

    private readonly string _folder;
    private readonly Process _server;
    private readonly StringBuilder _log = new();

    public string Host => "127.0.0.1";
    public int Port { get; }
    public int TlsPort { get; }

    public NgircdFixture()
    {
        _folder = Directory.CreateTempSubdirectory("torretia-ngircd-").FullName;
        // ngIRCd started as root drops to nobody before it writes its PID file into this folder.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_folder, (UnixFileMode)0x1FF);
        Port = FreePort();
        TlsPort = FreePort();
        WriteCertificate();
        var asRoot = Environment.UserName == "root";
        var conf = Path.Combine(_folder, "ngircd.conf");
        Directory.CreateDirectory(Path.Combine(_folder, "conf.d"));
        File.WriteAllText(conf, $"""
            [Global]
            Name = irc.test.local
            Info = TorreTia loopback test server
            Network = {NetworkName}
            AdminInfo1 = TorreTia test
            AdminInfo2 = loopback only
            AdminEMail = nobody@localhost
            Listen = 127.0.0.1
            Ports = {Port}
            MotdPhrase = "TorreTia test server"
            PidFile = {_folder}/ngircd.pid
            {(asRoot ? "ServerUID = nobody\nServerGID = nogroup" : "")}

            [Limits]
            MaxConnectionsIP = 0
            MaxJoins = 0
            MaxNickLength = 30
            PingTimeout = 120
            PongTimeout = 20

            [Options]
            DNS = no
            Ident = no
            PAM = no
            MorePrivacy = no
            RequireAuthPing = no
            IncludeDir = {_folder}/conf.d
            OperCanUseMode = yes

            [SSL]
            CertFile = {_folder}/cert.pem
            KeyFile = {_folder}/key.pem
            Ports = {TlsPort}

            [Operator]
            Name = {OperName}
            Password = {OperPassword}
            """);

        _server = new Process
        {
            StartInfo = new ProcessStartInfo("ngircd", ["-n", "-f", conf])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            },
        };
        _server.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _server.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _server.Start();
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        // Generating DH parameters takes about a second before the ports accept.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!(Accepts(Port) && Accepts(TlsPort)))
        {
            if (_server.HasExited || DateTime.UtcNow > deadline)
            {
                Dispose();
                throw new InvalidOperationException("ngircd did not start:\n" + Log);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>What ngIRCd printed so far, for failure messages.</summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>A profile for this server: no gateway, no services login, no auto-join.</summary>
    public ServerProfile Profile(string nick, bool tls = false) => new()
    {
        Name = "ngircd test",
        Host = Host,
        Port = tls ? TlsPort : Port,
        UseTls = tls,
        AllowInvalidCert = tls,
        UseTorreTiaGateway = false,
        Nickname = nick,
        AltNickname = nick + "_",
        Username = "tt",
        RealName = "TorreTia test " + nick,
        AutoIdentify = false,
    };

    public void Dispose()
    {
        try
        {
            if (!_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
        _server.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void WriteCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        var certPath = Path.Combine(_folder, "cert.pem");
        var keyPath = Path.Combine(_folder, "key.pem");
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(certPath, (UnixFileMode)0x1A4);
        File.SetUnixFileMode(keyPath, (UnixFileMode)0x1A4);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

/// <summary>The xunit collection that shares one <see cref="NgircdFixture"/> among IRC test classes.</summary>
[CollectionDefinition(Name)]
public sealed class NgircdCollection : ICollectionFixture<NgircdFixture>
{
    public const string Name = "ngircd";
}

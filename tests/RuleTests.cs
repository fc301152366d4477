/*
 * Checks update and relay rules one refusal at a time. The cases cover manifest reading against
 * the release key, version ordering and strict base64. They also cover downloads checked by size
 * and hash from a local one-answer server, server address normalising and address classing.
 * Refusals are matched by their UpdateRefused message, so changing a message text breaks these
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelvoTor;
using Xunit;

namespace MelvoTor.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Touching Sandbox.Root runs its static constructor, so the test root, environment
        /// variable and assembly resolver are in place before any test body uses Paths or Updater.
        /// </summary>
        public RuleTests() { Assert.NotNull(Sandbox.Root); }

        [Fact]
        public void ReadRefusesAManifestBeforeAndAtItsSignature()
        {
            RSAParameters key = Updater.KeyFrom(Updater.ReleaseModulus, Updater.ReleaseExponent);
            // Each refusal is read from the thrown UpdateRefused message. The carriage-return case
            // also carries a sig line, so that check comes before the signature is looked at.
            Func<byte[], string> refusal = bytes => Assert.Throws<UpdateRefused>(() => Updater.Read(bytes, Updater.App, key)).Message;
            Func<string, string> refusalOf = text => refusal(Encoding.UTF8.GetBytes(text));
            // One byte past MaxManifest is refused as too big, whatever the bytes hold.
            Assert.Equal("too big", refusal(new byte[Updater.MaxManifest + 1]));
            // A byte sequence that does not decode as UTF-8 is refused before any line is parsed.
            Assert.Equal("not UTF-8", refusal(new byte[] { 0xc3, 0x28 }));
            Assert.Equal("carriage return", refusalOf("QUAMEDOR-UPDATE 1\r\napp melvotor\nsig QQ==\n"));
            Assert.Equal("no signature", refusalOf("QUAMEDOR-UPDATE 1\napp melvotor\n"));
            // A space inside the base64 fails the same canonical rule that
            // TakesOnlyCanonicalBase64 pins down.
            Assert.Equal("signature not base64", refusalOf("QUAMEDOR-UPDATE 1\napp melvotor\nsig Q Q==\n"));
            // Shorter than the key, so refused before any RSA is done.
            Assert.Equal("bad signature", refusalOf("QUAMEDOR-UPDATE 1\napp melvotor\nsig QQ==\n"));
        }

        [Fact]
        public void ComparesVersionsByTheirNumbers()
        {
            // Parts compare as numbers, so 10 beats 9. A missing part counts as zero, so 1.2
            // equals 1.2.0. The first differing part decides, so 1.2.9 is below 1.3.
            Assert.Equal(1, Updater.CompareVersions("1.10", "1.9"));
            Assert.Equal(0, Updater.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(-1, Updater.CompareVersions("1.2.9", "1.3"));
        }

        [Fact]
        public void TakesOnlyCanonicalBase64()
        {
            // Only one spelling is taken: a changed last character, missing padding or inner
            // whitespace each give null rather than bytes.
            Assert.Equal(new byte[] { 0x41 }, Updater.CanonicalBase64("QQ=="));
            Assert.Null(Updater.CanonicalBase64("QR=="));
            Assert.Null(Updater.CanonicalBase64("QQ"));
            Assert.Null(Updater.CanonicalBase64("Q Q=="));
        }

        [Fact]
        public void DownloadKeepsOnlyAFileOfTheStatedSizeAndHash()
        {
            byte[] exe = Encoding.ASCII.GetBytes("a newer MELVOTOR.exe");
            // The content's SHA-256 as 64 lowercase hex digits is the form UpdateFile.Sha256 is
            // given in here.
            string hash = string.Concat(SHA256.Create().ComputeHash(exe).Select(b => b.ToString("x2")));
            // A fresh root for this test keeps the emptiness check below free of other tests'
            // files.
            string dir = Path.Combine(Sandbox.NewRoot(), Updater.Folder);
            using (var server = new OneAnswer(exe, "application/octet-stream"))
            {
                var manifest = new UpdateManifest { Source = new Uri(server.Address + "latest.txt") };
                // With the last argument false, the http address of the local server is refused as
                // not https, so true is what lets the other cases reach the size and hash checks.
                Func<long, string, bool, string> refusal = (size, sha, sandbox) => Assert.Throws<UpdateRefused>(() =>
                    Updater.Download(manifest, new UpdateFile { Name = "MELVOTOR.exe", Size = size, Sha256 = sha }, dir, sandbox)).Message;
                // A stated size one byte short is exceeded by the body, one byte long is never
                // reached, and a right size with a wrong hash fails the digest check.
                Assert.Equal("longer than stated", refusal(exe.Length - 1, hash, true));
                Assert.Equal("shorter than stated", refusal(exe.Length + 1, hash, true));
                Assert.Equal("sha256 differs", refusal(exe.Length, new string('0', 64), true));
                Assert.Equal("only https is fetched", refusal(exe.Length, hash, false));
                // After every refusal no file, finished or partial, is left in the folder.
                Assert.Empty(Directory.GetFiles(dir));

                // With size and hash both matching, the file is kept under its stated name in the
                // given folder and that path is returned.
                string got = Updater.Download(manifest, new UpdateFile { Name = "MELVOTOR.exe", Size = exe.Length, Sha256 = hash }, dir, true);
                Assert.Equal(Path.Combine(dir, "MELVOTOR.exe"), got);
                Assert.Equal(exe, File.ReadAllBytes(got));
            }
        }

        [Theory]
        [InlineData(" http:/Example.com:8080/player_api.php?username=a ", "http://Example.com:8080")]
        [InlineData("HTTPS://host/c/", "https://host")]
        [InlineData("host\u200B:25461/get.php", "http://host:25461")]
        [InlineData("\u200B ", "")]
        public void NormalisesAServerAddress(string typed, string server)
        {
            // Spaces and zero-width spaces are trimmed and the scheme is lowercased while host
            // case is kept. A single slash after the scheme is repaired and http is filled in when
            // no scheme is typed. Only scheme, host and port remain, so paths and queries are
            // dropped, and nothing left gives an empty string.
            Assert.Equal(server, Relay.NormaliseServer(typed));
        }

        [Theory]
        [InlineData("127.0.0.1", 1)]
        [InlineData("::1", 1)]
        [InlineData("10.1.2.3", 2)]
        [InlineData("172.31.0.1", 2)]
        [InlineData("100.64.0.1", 2)]
        [InlineData("::ffff:192.168.1.1", 2)]
        [InlineData("fd00::1", 2)]
        [InlineData("172.32.0.1", 3)]
        [InlineData("2001:db8::1", 3)]
        [InlineData("0.0.0.0", 0)]
        [InlineData("169.254.1.1", 0)]
        [InlineData("224.0.0.1", 0)]
        [InlineData("fe80::1", 0)]
        public void ClassesAnAddress(string address, int cls)
        {
            // The cases give 1 for loopback and 2 for private, shared and unique-local ranges,
            // including an IPv4-mapped private address. They give 3 for public addresses and 0 for
            // unspecified, link-local and multicast ones.
            Assert.Equal(cls, Relay.AddressClass(IPAddress.Parse(address)));
        }
    }
}

/*
 * Tests SignUdfAsync against the test token. The first test builds a one-entry UDF package in a
 * temporary folder, signs it twice and opens each result. AssertSignedPackage checks that
 * content.xml is unchanged and that sign.sgn is a detached CMS that verifies with the card's
 * certificate. The second test covers each rejection message, plus the log line written when the
 * input cannot be decoded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Cms;
using UyapImzaPro.Core.Models;
using Xunit;

namespace SmartCard.Tests
{
    public class SignUdfTests
    {
        /// <summary>
        /// The same bytes serve as the content.xml entry and as raw non-ZIP input in the rejection
        /// test. The non-ASCII text makes the exact byte comparison check that the content is not
        /// re-encoded.
        /// </summary>
        private static readonly byte[] ContentXml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><template><content>Dilekçe</content></template>");

        [Fact]
        public async Task SignUdf_PacksADetachedSignatureOfContentXml_AndReportsAnEarlierOne()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(folder, "dilekce.udf");
            // Both the entry stream and the package are disposed before signing. The ZIP is only
            // complete and readable after the package is disposed.
            using (var package = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var entry = package.CreateEntry("content.xml").Open())
            {
                entry.Write(ContentXml, 0, ContentXml.Length);
            }
            var service = TestCard.NewService(out _);
            // The certificate comes from detection, so the signature is checked against the card's
            // certificate and not against anything the sign result reports.
            var certificate = (await service.DetectCardAsync()).CertificateBase64;

            var first = await service.SignUdfAsync(new UdfSignRequest { FilePath = path, Pin = TestCard.Pin });

            Assert.True(first.Success, first.ErrorMessage);
            Assert.False(first.WasAlreadySigned);
            // With no OutputPath, the output is expected beside the input, with "_imzali" inserted
            // before the extension.
            Assert.Equal(Path.Combine(folder, "dilekce_imzali.udf"), first.OutputFilePath);
            AssertSignedPackage(File.ReadAllBytes(first.OutputFilePath), certificate);

            // No Pin is given here, so this call depends on the PIN cached by the first call. The
            // input already holds sign.sgn; AssertSignedPackage requires exactly two entries, so a
            // second sign.sgn would fail the test.
            var second = await service.SignUdfAsync(new UdfSignRequest { FilePath = first.OutputFilePath });

            Assert.True(second.Success, second.ErrorMessage);
            Assert.True(second.WasAlreadySigned);
            AssertSignedPackage(Convert.FromBase64String(second.SignedUdfBase64), certificate);
        }

        [Fact]
        public async Task SignUdf_RejectsAMissingRequestFileOrContentXml()
        {
            var service = TestCard.NewService(out var logPath);
            var noContent = new MemoryStream();
            // leaveOpen keeps noContent readable after the archive is disposed. The archive holds
            // only styles.xml.
            using (var package = new ZipArchive(noContent, ZipArchiveMode.Create, leaveOpen: true))
            {
                package.CreateEntry("styles.xml");
            }

            Assert.Equal("Geçersiz UDF isteği.", (await service.SignUdfAsync(null)).ErrorMessage);
            Assert.Equal("UDF dosyası veya içeriği bulunamadı.",
                (await service.SignUdfAsync(new UdfSignRequest { FilePath = "/yok/belge.udf", Pin = TestCard.Pin })).ErrorMessage);
            // A ZIP without content.xml and plain XML bytes that are no ZIP at all both get the
            // same message.
            foreach (var bytes in new[] { noContent.ToArray(), ContentXml })
            {
                var result = await service.SignUdfAsync(new UdfSignRequest { FileBase64 = Convert.ToBase64String(bytes), Pin = TestCard.Pin });
                Assert.Equal("Geçersiz UDF dosyası (content.xml eksik).", result.ErrorMessage);
            }

            // "%%%" is not valid Base64, so decoding fails inside the service. The logger appends
            // " - " and the exception message after the log text, so the assertion shows that
            // ErrorMessage carries that exception message.
            var malformed = await service.SignUdfAsync(new UdfSignRequest { FileBase64 = "%%%", Pin = TestCard.Pin });
            Assert.False(malformed.Success);
            Assert.Contains("[ERROR] UDF: UDF imzalama hatası - " + malformed.ErrorMessage, File.ReadAllText(logPath));
        }

        /// <summary>
        /// The package must hold content.xml unchanged and exactly one sign.sgn, a detached CMS
        /// over content.xml.
        /// </summary>
        private static void AssertSignedPackage(byte[] udf, string certificateBase64)
        {
            using (var package = new ZipArchive(new MemoryStream(udf), ZipArchiveMode.Read))
            {
                // Sorting the names makes the check independent of entry order while still
                // requiring exactly these two entries.
                Assert.Equal(new[] { "content.xml", "sign.sgn" }, package.Entries.Select(e => e.FullName).OrderBy(n => n));
                var content = Read(package.GetEntry("content.xml"));
                Assert.Equal(ContentXml, content);
                var cms = new CmsSignedData(Read(package.GetEntry("sign.sgn")));
                // A null SignedContent shows that the CMS does not embed content.xml.
                Assert.Null(cms.SignedContent);
                // The content is reattached as external data, because a detached signature can
                // only be verified together with the bytes it covers.
                TestCard.VerifySignedBy(new CmsSignedData(new CmsProcessableByteArray(content), cms.GetEncoded()), certificateBase64);
            }
        }

        private static byte[] Read(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}

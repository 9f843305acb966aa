/*
 * Tests SmartCardService against the SoftHSM token, using a fresh service and temporary log per
 * test. The tests cover detection and its caching, the CMS shape with and without attached
 * content, the PIN cache, rejection of empty data and of a wrong PIN, skipping a driver that fails
 * to load, and a token that disappears. The libc imports change the native process environment
 * that the token library reads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Xunit;

namespace SmartCard.Tests
{
    public class SmartCardServiceTests
    {
        /// <summary>
        /// Non-ASCII text, so the round trip of the attached content is checked on multi-byte
        /// UTF-8.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("İmzalanacak metin");

        [Fact]
        public async Task DetectCard_ReadsTheCertificate_CachesIt_AndRescansOnForceRefresh()
        {
            var service = TestCard.NewService(out var logPath);

            var card = await service.DetectCardAsync();

            Assert.True(card.IsDetected, card.ErrorMessage);
            Assert.Equal("TEST KULLANICI", card.OwnerName);
            Assert.Equal("12345678901", card.CitizenId);
            // CardType ends with the name of the driver file in parentheses.
            Assert.EndsWith("(pkcs11.dll)", card.CardType);
            // A plain second call returns the very same cached object. forceRefresh builds a new
            // one that reads the same certificate.
            Assert.Same(card, await service.DetectCardAsync());
            var refreshed = await service.DetectCardAsync(forceRefresh: true);
            Assert.NotSame(card, refreshed);
            Assert.Equal(card.CertificateBase64, refreshed.CertificateBase64);
            Assert.Contains("[SUCCESS] SmartCard: Kart algılandı: TEST KULLANICI", File.ReadAllText(logPath));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SignBytes_MakesACadesBesCms_HoldingTheContentOnlyWhenAttached(bool attached)
        {
            var result = await TestCard.NewService(out _).SignBytesAsync(Data, TestCard.Pin, attached);

            Assert.True(result.Success, result.ErrorMessage);
            var signature = Convert.FromBase64String(result.SignatureBase64);
            var cms = new CmsSignedData(signature);
            // Encapsulated content is present exactly when attached is true.
            Assert.Equal(attached, cms.SignedContent != null);
            if (!attached)
            {
                // Without embedded content, Data must be supplied as external content before the
                // signer can be verified.
                cms = new CmsSignedData(new CmsProcessableByteArray(Data), signature);
            }
            else
            {
                var content = new MemoryStream();
                cms.SignedContent.Write(content);
                Assert.Equal(Data, content.ToArray());
            }

            var signer = TestCard.VerifySignedBy(cms, result.CertificateBase64);
            // The signing-certificate-v2 attribute must name the signer certificate by its SHA-256
            // hash over the DER bytes.
            var attribute = signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2];
            var certId = SigningCertificateV2.GetInstance(attribute.AttrValues[0]).GetCerts()[0];
            Assert.Equal(SHA256.HashData(Convert.FromBase64String(result.CertificateBase64)), certId.GetCertHash());
        }

        [Fact]
        public async Task SignBytes_FallsBackToTheCachedPin_UntilItIsCleared()
        {
            var service = TestCard.NewService(out _);

            // A successful sign caches the PIN it used, so the following call with a null PIN
            // still succeeds.
            Assert.True((await service.SignBytesAsync(Data, TestCard.Pin)).Success);
            Assert.Equal(TestCard.Pin, service.GetCachedPin());
            Assert.True((await service.SignBytesAsync(Data, null)).Success);

            service.ClearCachedPin();
            Assert.Null(service.GetCachedPin());
            // After clearing, no PIN is available and the call fails before reaching the card.
            Assert.Equal("PIN kodu girilmedi.", (await service.SignBytesAsync(Data, null)).ErrorMessage);

            service.SetCachedPin(TestCard.Pin);
            // An empty string is treated like null and falls back to the cached PIN.
            Assert.True((await service.SignBytesAsync(Data, string.Empty)).Success);
        }

        [Fact]
        public async Task SignBytes_RejectsEmptyDataAndAWrongPin_KeepingTheCachedPin()
        {
            var service = TestCard.NewService(out _);
            // The PIN is cached first, so the test can show that a wrong PIN leaves the cache
            // untouched.
            service.SetCachedPin(TestCard.Pin);

            // Empty data is rejected with its own message.
            Assert.Equal("İmzalanacak veri boş.", (await service.SignBytesAsync(new byte[0], TestCard.Pin)).ErrorMessage);
            var wrong = await service.SignBytesAsync(Data, "0000");

            Assert.False(wrong.Success);
            Assert.Equal("Hatalı PIN kodu.", wrong.ErrorMessage);
            Assert.Equal(TestCard.Pin, service.GetCachedPin());
        }

        [Fact]
        public async Task SignBytes_SkipsAnEarlierDriverThatFailsToLoad()
        {
            // opensc-pkcs11.dll is probed before pkcs11.dll, which holds the card.
            var broken = Path.Combine(AppContext.BaseDirectory, "opensc-pkcs11.dll");
            // A file that is not a loadable library makes that driver fail to load. Signing must
            // then go on probing and reach pkcs11.dll. The finally block removes the file so later
            // tests are unaffected.
            File.WriteAllText(broken, "not a library");
            try
            {
                var service = TestCard.NewService(out _);
                Assert.True((await service.DetectCardAsync()).IsDetected);
                var result = await service.SignBytesAsync(Data, TestCard.Pin);
                Assert.True(result.Success, result.ErrorMessage);
            }
            finally
            {
                File.Delete(broken);
            }
        }

        [Fact]
        public async Task WithoutACard_SigningFails_AndDetectionScansAgain()
        {
            var service = TestCard.NewService(out _);
            // Detecting first leaves a cached card. The failing sign below shows that signing
            // looks at the token again instead of trusting that cache.
            Assert.True((await service.DetectCardAsync()).IsDetected);

            // SoftHSM reads SOFTHSM2_CONF natively on every load; pointing it at an empty token
            // folder takes the card out.
            var tokens = Directory.CreateTempSubdirectory().FullName;
            var config = Path.Combine(tokens, "softhsm2.conf");
            // The configuration points the token directory at an empty folder, so no token is
            // found.
            File.WriteAllText(config, "directories.tokendir = " + tokens + "\n");
            var original = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
            // setenv changes the native environment the library reads, which the managed
            // Environment.SetEnvironmentVariable on Linux does not.
            setenv("SOFTHSM2_CONF", config, 1);
            try
            {
                var result = await service.SignBytesAsync(Data, TestCard.Pin);
                Assert.Equal("İmza sertifikası içeren akıllı kart bulunamadı.", result.ErrorMessage);

                // Without forceRefresh this still reports no card, so the result cached earlier is
                // not returned after the failed signing.
                var card = await service.DetectCardAsync();
                Assert.False(card.IsDetected);
                Assert.Equal("Takılı e-imza kartı / sertifikası bulunamadı.", card.ErrorMessage);
            }
            finally
            {
                // The variable is restored, or removed if it was absent, so later serial tests see
                // the real token again.
                if (original == null)
                {
                    unsetenv("SOFTHSM2_CONF");
                }
                else
                {
                    setenv("SOFTHSM2_CONF", original, 1);
                }
            }
        }

        /// <summary>
        /// Binds directly to the Linux C library, so these tests need Linux.
        /// </summary>
        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc.so.6")]
        private static extern int unsetenv(string name);
    }
}

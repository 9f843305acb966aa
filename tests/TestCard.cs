using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using UyapImzaPro.Core.SmartCard;
using UyapImzaPro.Core.Storage;
using Xunit;

// Each call loads and finalises the PKCS#11 library, and two services doing so at once crash the
// process, so no tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartCard.Tests
{
    /// <summary>
    /// The SoftHSM token made by stubs/setup-softhsm.sh plays the card.
    /// </summary>
    internal static class TestCard
    {
        public const string Pin = "1234";

        public static SmartCardService NewService(out string logPath)
        {
            logPath = Path.GetTempFileName();
            return new SmartCardService(new AppLogger(logPath));
        }

        /// <summary>
        /// Checks that the CMS has one signer whose signature verifies with the given certificate.
        /// </summary>
        public static SignerInformation VerifySignedBy(CmsSignedData cms, string certificateBase64)
        {
            var certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certificateBase64));
            var signer = Assert.Single(cms.GetSignerInfos().GetSigners().Cast<SignerInformation>());
            Assert.True(signer.Verify(certificate));
            return signer;
        }
    }
}

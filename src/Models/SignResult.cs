using System;

namespace UyapImzaPro.Core.Models
{
    /// <summary>
    /// Outcome of SignBytesAsync: the CAdES-BES CMS and the signer certificate on success, or an
    /// ErrorMessage.
    /// </summary>
    public class SignResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string SignatureBase64 { get; set; }
        public string CertificateBase64 { get; set; }
        public string SignerSubject { get; set; }
        public DateTime SignedAtUtc { get; set; }
    }
}

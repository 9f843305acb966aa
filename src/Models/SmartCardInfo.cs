using System;

namespace UyapImzaPro.Core.Models
{
    /// <summary>
    /// Result of a card detection: the reader, the token and the first certificate found on it,
    /// or IsDetected false with an ErrorMessage.
    /// </summary>
    public class SmartCardInfo
    {
        public bool IsDetected { get; set; }
        public string ReaderName { get; set; }
        public string CardType { get; set; }
        public long SlotId { get; set; }
        public string CertificateSubject { get; set; }
        public string CertificateIssuer { get; set; }
        public string SerialNumber { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string CertificateBase64 { get; set; }
        public string OwnerName { get; set; }
        public string CitizenId { get; set; }
        public string ErrorMessage { get; set; }
    }
}

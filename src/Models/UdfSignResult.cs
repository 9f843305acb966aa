namespace UyapImzaPro.Core.Models
{
    /// <summary>
    /// Outcome of SignUdfAsync: the signed package and where it was written, or an ErrorMessage.
    /// </summary>
    public class UdfSignResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string OutputFilePath { get; set; }
        public string SignedUdfBase64 { get; set; }
        public bool WasAlreadySigned { get; set; }
    }
}

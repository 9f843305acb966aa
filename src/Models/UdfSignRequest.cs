namespace UyapImzaPro.Core.Models
{
    /// <summary>
    /// A UDF package to sign, given either as FileBase64 or by FilePath; FileBase64 wins when both
    /// are set. An empty Pin falls back to the cached PIN.
    /// </summary>
    public class UdfSignRequest
    {
        public string FilePath { get; set; }
        public string FileBase64 { get; set; }
        public string OutputPath { get; set; }
        public string Pin { get; set; }
    }
}

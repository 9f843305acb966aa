using System.IO;
using System.IO.Compression;

namespace UyapImzaPro.Core.Storage
{
    /// <summary>
    /// A UDF document is a ZIP package whose document is the entry content.xml; a signed one also
    /// holds the CMS signature in the entry sign.sgn.
    /// </summary>
    public static class UdfUtils
    {
        private const string ContentEntryName = "content.xml";
        private const string SignatureEntryName = "sign.sgn";

        /// <summary>
        /// False for bytes that are no ZIP at all as well as for a ZIP without content.xml.
        /// </summary>
        public static bool IsValid(byte[] udfBytes)
        {
            try
            {
                return HasEntry(udfBytes, ContentEntryName);
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        public static bool IsSigned(byte[] udfBytes)
        {
            return HasEntry(udfBytes, SignatureEntryName);
        }

        public static byte[] GetContentXml(byte[] udfBytes)
        {
            using (var archive = new ZipArchive(new MemoryStream(udfBytes), ZipArchiveMode.Read))
            using (var entryStream = archive.GetEntry(ContentEntryName).Open())
            using (var content = new MemoryStream())
            {
                entryStream.CopyTo(content);
                return content.ToArray();
            }
        }

        /// <summary>
        /// Copies every entry of the package except an earlier sign.sgn, then adds sign.sgn holding
        /// the given signature.
        /// </summary>
        public static byte[] CompressWithSignature(byte[] udfBytes, byte[] signature)
        {
            var output = new MemoryStream();
            using (var source = new ZipArchive(new MemoryStream(udfBytes), ZipArchiveMode.Read))
            using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in source.Entries)
                {
                    if (entry.FullName == SignatureEntryName)
                    {
                        continue;
                    }

                    using (var from = entry.Open())
                    using (var to = target.CreateEntry(entry.FullName).Open())
                    {
                        from.CopyTo(to);
                    }
                }

                using (var to = target.CreateEntry(SignatureEntryName).Open())
                {
                    to.Write(signature, 0, signature.Length);
                }
            }

            return output.ToArray();
        }

        private static bool HasEntry(byte[] udfBytes, string entryName)
        {
            using (var archive = new ZipArchive(new MemoryStream(udfBytes), ZipArchiveMode.Read))
            {
                return archive.GetEntry(entryName) != null;
            }
        }
    }
}

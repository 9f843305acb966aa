/*
 * Command-line example that signs one file with the smart card. It logs to smartcard.log beside
 * the executable, prints the detected card's details or the detection error, and then signs the
 * file. A missing card does not stop it here; the signing call reports its own failure. It exits
 * with 2 on missing arguments, 1 when signing fails and 0 on success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UyapImzaPro.Core.Models;
using UyapImzaPro.Core.SmartCard;
using UyapImzaPro.Core.Storage;

namespace SmartCardExample
{
    /// <summary>
    /// Usage: dotnet run --project example -- &lt;PIN&gt; &lt;file&gt;. Shows the card, then signs the
    /// file: a .udf through SignUdfAsync, anything else as an attached CMS written to &lt;file&gt;.p7s.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Fewer than two arguments prints the usage line. It returns 2 so callers can tell a
            // usage error from a signing failure, which returns 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Kullanım: dotnet run --project example -- <PIN> <dosya>");
                return 2;
            }

            var pin = args[0];
            var path = args[1];
            var logger = new AppLogger(Path.Combine(AppContext.BaseDirectory, "smartcard.log"));
            var service = new SmartCardService(logger);

            var card = await service.DetectCardAsync();
            if (card.IsDetected)
            {
                Console.WriteLine("Sahibi: " + card.OwnerName);
                Console.WriteLine("T.C. Kimlik No: " + card.CitizenId);
                Console.WriteLine("Okuyucu: " + card.ReaderName);
                Console.WriteLine("Kart türü: " + card.CardType);
                Console.WriteLine("Geçerlilik: " + card.ValidFrom + " - " + card.ValidTo);
            }
            else
            {
                Console.WriteLine(card.ErrorMessage);
            }

            // The extension match ignores case, so "Dilekce.UDF" also takes the UDF path.
            if (path.EndsWith(".udf", StringComparison.OrdinalIgnoreCase))
            {
                // OutputPath is left null, so the service chooses where the signed package goes;
                // the tests expect "name_imzali.udf" in the input's folder.
                var udfResult = await service.SignUdfAsync(new UdfSignRequest { FilePath = path, Pin = pin });
                if (!udfResult.Success)
                {
                    Console.WriteLine(udfResult.ErrorMessage);
                    return 1;
                }

                Console.WriteLine("İmzalı UDF: " + udfResult.OutputFilePath);
                Console.WriteLine("Önceden imzalı: " + (udfResult.WasAlreadySigned ? "evet" : "hayır"));
                return 0;
            }

            // The whole file is read into memory before signing.
            var result = await service.SignBytesAsync(File.ReadAllBytes(path), pin);
            if (!result.Success)
            {
                Console.WriteLine(result.ErrorMessage);
                return 1;
            }

            var signaturePath = path + ".p7s";
            // SignatureBase64 is decoded back to the raw CMS bytes, and any existing .p7s is
            // overwritten. For example, report.pdf gets report.pdf.p7s.
            File.WriteAllBytes(signaturePath, Convert.FromBase64String(result.SignatureBase64));
            Console.WriteLine("İmza: " + signaturePath);
            return 0;
        }
    }
}

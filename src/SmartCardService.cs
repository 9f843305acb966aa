/*
 * Finds a smart card by loading each known PKCS#11 driver found on disk, opening every slot that
 * has a token, and reading the first certificate object it finds; the resulting card details are
 * cached for 30 minutes. Signing repeats that scan, logs in with the given or cached PIN, pairs
 * the certificate with its private key, and builds a CMS SignedData carrying a
 * signing-certificate-v2 attribute and the certificate chain. The RSA operation itself runs on the
 * card through the nested signature factory and stream calculator. The UDF path pulls content.xml
 * out of the package, signs it detached through the same routine, and packs the signature back in.
 * One lock object guards all card access and both caches, and the public async methods only move
 * this blocking work onto the thread pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using UyapImzaPro.Core.Models;
using UyapImzaPro.Core.Storage;

namespace UyapImzaPro.Core.SmartCard
{
    /// <summary>
    /// PKCS#11 tabanli akilli kart servisi.
    /// Kartin icindeki sertifikayi okur ve PKCS#1 v1.5 SHA-256 imzasi
    /// alir. Imzayi CAdES-BES CMS olarak paketleyerek UYAP'a hazir
    /// hale getirir.
    /// </summary>
    public class SmartCardService
    {
        /// <summary>
        /// Never null, because the constructor throws when it is given no logger.
        /// </summary>
        private readonly AppLogger _logger;
        /// <summary>
        /// Set by SetCachedPin and by every successful signature, and cleared only by
        /// ClearCachedPin. SignBytesInternal falls back to it when the caller passes no PIN.
        /// </summary>
        private string _cachedPin;
        /// <summary>
        /// Holds the last successful detection, which DetectCardInternal reuses while it is younger
        /// than CardCacheTtl. SignBytesInternal sets it to null when no slot yields a signature.
        /// </summary>
        private SmartCardInfo _cachedCardInfo;
        /// <summary>
        /// One monitor serialises PIN cache access, detection and signing, so only one thread
        /// drives the PKCS#11 libraries at a time.
        /// </summary>
        private readonly object _cardLock = new object();
        /// <summary>
        /// File names probed in each search directory. This order decides which driver is tried
        /// first and therefore which card wins when several are present.
        /// </summary>
        private static readonly string[] Pkcs11DriverCandidates = new[]
        {
            "akisp11.dll",
            "etpkcs11.dll",
            "aetpkss1.dll",
            "gclib.dll",
            "siecap11.dll",
            "bit4xpki.dll",
            "asepkcs.dll",
            "opensc-pkcs11.dll",
            "pkcs11.dll"
        };

        /// <summary>
        /// Age limit for reusing _cachedCardInfo; a forced refresh ignores it.
        /// </summary>
        private static readonly TimeSpan CardCacheTtl = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Starts at MinValue, so the entry counts as expired until a detection succeeds and stamps
        /// it.
        /// </summary>
        private DateTime _cachedCardAtUtc = DateTime.MinValue;

        public SmartCardService(AppLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Stores the value as given, even null or empty; SignBytesInternal treats an empty value
        /// the same as no PIN.
        /// </summary>
        public void SetCachedPin(string pin)
        {
            lock (_cardLock)
            {
                _cachedPin = pin;
            }
        }

        public void ClearCachedPin()
        {
            lock (_cardLock)
            {
                _cachedPin = null;
            }
        }

        /// <summary>
        /// Returns null when no PIN has been stored or after ClearCachedPin.
        /// </summary>
        public string GetCachedPin()
        {
            lock (_cardLock)
            {
                return _cachedPin;
            }
        }

        /// <summary>
        /// Uses the cached card when it is still fresh; use the overload with forceRefresh set to
        /// true to rescan.
        /// </summary>
        public Task<SmartCardInfo> DetectCardAsync(CancellationToken cancellationToken = default)
        {
            return Task.Run(() => DetectCardInternal(forceRefresh: false, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// The token passed to Task.Run only stops the work from starting; once it runs,
        /// DetectCardInternal checks the token between passes, drivers and slots.
        /// </summary>
        public Task<SmartCardInfo> DetectCardAsync(bool forceRefresh, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => DetectCardInternal(forceRefresh, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// With attached true the data is embedded in the CMS; with false the signature is detached
        /// and the caller must keep the data.
        /// </summary>
        public Task<SignResult> SignBytesAsync(byte[] data, string pin, bool attached = true, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => SignBytesInternal(data, pin, attached, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Runs the whole UDF flow on the thread pool; failures come back in the result rather than
        /// as exceptions.
        /// </summary>
        public Task<UdfSignResult> SignUdfAsync(UdfSignRequest request, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => SignUdfInternal(request, cancellationToken), cancellationToken);
        }

        // ------------------------------------------------------------------
        // Ic operasyonlar (Task.Run disindan cagrilir)
        // ------------------------------------------------------------------
        private SmartCardInfo DetectCardInternal(bool forceRefresh, CancellationToken ct)
        {
            // The lock is held for the whole scan, including the sleeps, so a concurrent signing
            // call waits until detection finishes.
            lock (_cardLock)
            {
                // The cache is used only for a detected card within the TTL. Example: detected at
                // 10:00 UTC, a call at 10:29 returns the cached info, while one at 10:31 scans
                // again.
                if (!forceRefresh && _cachedCardInfo != null && _cachedCardInfo.IsDetected
                    && (DateTime.UtcNow - _cachedCardAtUtc) < CardCacheTtl)
                {
                    return _cachedCardInfo;
                }

                var factories = new Pkcs11InteropFactories();

                // Kart henuz hazir olmayabilir: tum suruculeri birkac kez, aralarda bekleyerek tara.
                int[] delaysMs = { 350, 600, 0 };
                // Three passes over all drivers: wait 350 ms after the first, 600 ms after the
                // second, and nothing after the last, which adds at most 950 ms. Failures are
                // logged only on the last pass, so errors from a card that is still starting up
                // stay silent.
                for (int attempt = 0; attempt < delaysMs.Length; attempt++)
                {
                    ct.ThrowIfCancellationRequested();

                    // GetAvailableDrivers is an iterator, so each pass checks the file system
                    // again.
                    foreach (var driverPath in GetAvailableDrivers())
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // The library is disposed on every exit from this block, including the
                            // return of a found card and each continue.
                            using (var library = LoadPkcs11WithFallback(factories, driverPath))
                            {
                                var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                                if (slots == null || slots.Count == 0)
                                {
                                    continue;
                                }

                                foreach (var slot in slots)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    try
                                    {
                                        var slotInfo = slot.GetSlotInfo();
                                        var tokenInfo = slot.GetTokenInfo();

                                        // A read-only session without login is enough to read
                                        // certificate objects.
                                        using (var session = slot.OpenSession(SessionType.ReadOnly))
                                        {
                                            var certs = FindCertificateObjects(factories, session);
                                            if (certs.Count == 0)
                                                continue;

                                            // Only the first certificate object is used. Signing
                                            // takes the same index, so detection and signing
                                            // report the same certificate as long as the driver
                                            // lists objects in a stable order.
                                            var derBytes = ReadCertificateBytes(session, certs[0]);
                                            if (derBytes == null || derBytes.Length == 0)
                                                continue;

                                            // Malformed DER throws here; the slot handler below
                                            // catches it and moves to the next slot.
                                            var dotnetCert = new X509Certificate2(derBytes);
                                            var subject = dotnetCert.Subject;
                                            // PKCS#11 text fields can carry NUL padding, so NULs
                                            // are stripped before trimming. An empty reader name
                                            // falls back to the driver file name.
                                            var readerName = (slotInfo.SlotDescription ?? string.Empty).Replace("\0", string.Empty).Trim();
                                            // Example: model "ABC" with driver path
                                            // C:\Windows\System32\pkcs11.dll gives "ABC
                                            // (pkcs11.dll)"; an empty model gives "(pkcs11.dll)"
                                            // after the outer Trim.
                                            var cardType = ((tokenInfo.Model ?? string.Empty).Replace("\0", string.Empty).Trim()
                                                + " (" + Path.GetFileName(driverPath) + ")").Trim();

                                            var info = new SmartCardInfo
                                            {
                                                IsDetected = true,
                                                ReaderName = string.IsNullOrEmpty(readerName) ? Path.GetFileName(driverPath) : readerName,
                                                CardType = cardType,
                                                SlotId = (long)slot.SlotId,
                                                CertificateSubject = subject,
                                                CertificateIssuer = dotnetCert.Issuer,
                                                SerialNumber = dotnetCert.SerialNumber,
                                                ValidFrom = dotnetCert.NotBefore,
                                                ValidTo = dotnetCert.NotAfter,
                                                CertificateBase64 = Convert.ToBase64String(derBytes),
                                                OwnerName = ExtractCn(subject),
                                                CitizenId = ExtractCitizenId(subject)
                                            };

                                            // Stamped in UTC to match the TTL check at the top of
                                            // the method.
                                            _cachedCardInfo = info;
                                            _cachedCardAtUtc = DateTime.UtcNow;

                                            _logger.Success("SmartCard", "Kart algılandı: " + info.OwnerName + " [" + info.ReaderName + " / " + info.CardType + "]");
                                            return info;
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Cancellation must pass the generic handler below;
                                        // otherwise a cancelled scan would be logged as a slot
                                        // failure and go on.
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Slot errors on earlier passes are swallowed because the
                                        // scan will retry that slot.
                                        if (attempt == delaysMs.Length - 1)
                                        {
                                            _logger.Warn("SmartCard", string.Format("Slot okunamadı (Slot {0}): {1}", slot.SlotId, ex.Message));
                                        }
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Driver load or slot listing errors are likewise reported only on the
                            // final pass.
                            if (attempt == delaysMs.Length - 1)
                            {
                                _logger.Warn("SmartCard", "Sürücü tarama uyarısı (" + Path.GetFileName(driverPath) + "): " + ex.Message);
                            }
                        }
                    }

                    if (delaysMs[attempt] > 0)
                    {
                        Thread.Sleep(delaysMs[attempt]);
                    }
                }

                // A failed detection is not cached, so the next call always scans again.
                return new SmartCardInfo { IsDetected = false, ErrorMessage = "Takılı e-imza kartı / sertifikası bulunamadı." };
            }
        }

        /// <summary>
        /// Validates the input, chooses a PIN, then makes a single pass over drivers and slots (no
        /// retry delays and no card cache), returning the first signature produced.
        /// </summary>
        private SignResult SignBytesInternal(byte[] data, string pin, bool attached, CancellationToken ct)
        {
            if (data == null || data.Length == 0)
            {
                return new SignResult { Success = false, ErrorMessage = "İmzalanacak veri boş." };
            }

            // A non-empty PIN argument wins; otherwise the cached PIN is used, and if both are
            // empty nothing touches the card.
            var usedPin = !string.IsNullOrEmpty(pin) ? pin : _cachedPin;
            if (string.IsNullOrEmpty(usedPin))
            {
                return new SignResult { Success = false, ErrorMessage = "PIN kodu girilmedi." };
            }

            lock (_cardLock)
            {
                var factories = new Pkcs11InteropFactories();

                foreach (var driverPath in GetAvailableDrivers())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        using (var library = LoadPkcs11WithFallback(factories, driverPath))
                        {
                            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                            if (slots == null || slots.Count == 0)
                            {
                                continue;
                            }

                            foreach (var slot in slots)
                            {
                                ct.ThrowIfCancellationRequested();
                                try
                                {
                                    // The session is opened without using, so the inner finally
                                    // can log out before the outer finally disposes it; a continue
                                    // inside still runs both.
                                    var session = slot.OpenSession(SessionType.ReadOnly);
                                    try
                                    {
                                        var certs = FindCertificateObjects(factories, session);
                                        if (certs.Count == 0)
                                            continue;

                                        // Takes the first certificate object, matching what
                                        // DetectCardInternal reports.
                                        var certHandle = certs[0];
                                        var certDer = ReadCertificateBytes(session, certHandle);
                                        if (certDer == null || certDer.Length == 0)
                                            continue;

                                        // The certificate's CKA_ID is the link FindPrivateKey uses
                                        // to pick the key with the same ID.
                                        var certIdAttr = ReadAttributeBytes(session, certHandle, CKA.CKA_ID);

                                        try
                                        {
                                            // An already-logged-in session is accepted. A wrong or
                                            // locked PIN propagates, is rethrown past the slot
                                            // handler, and becomes a result in the driver-level
                                            // handlers.
                                            session.Login(CKU.CKU_USER, usedPin);
                                        }
                                        catch (Pkcs11Exception loginEx) when (loginEx.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                                        {
                                        }

                                        try
                                        {
                                            // Searched after Login, because PKCS#11 private key
                                            // objects are normally visible only to a logged-in
                                            // user. A null result skips this slot.
                                            var privateKeyHandle = FindPrivateKey(factories, session, certIdAttr);
                                            if (privateKeyHandle == null)
                                                continue;

                                            var dotnetCert = new X509Certificate2(certDer);
                                            // The CMS generator needs the Bouncy Castle form of
                                            // the same certificate.
                                            var bouncyCert = DotNetUtilities.FromX509Certificate(dotnetCert);

                                            // CAdES-BES icin sertifika zinciri eklenir; zincir kurulamazsa yalnizca imzaci sertifikasi gonderilir.
                                            var chainCerts = new ArrayList { bouncyCert };
                                            // The chain is built with revocation checks off, so no
                                            // revocation lookup happens. Every element other than
                                            // the signer is appended after it. If the build fails
                                            // or throws, only the signer certificate goes into the
                                            // CMS.
                                            try
                                            {
                                                using (var chain = new X509Chain())
                                                {
                                                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                                    if (chain.Build(dotnetCert))
                                                    {
                                                        foreach (var element in chain.ChainElements)
                                                        {
                                                            var bouncyChainCert = DotNetUtilities.FromX509Certificate(element.Certificate);
                                                            // Skips the signer itself, which the built chain
                                                            // also contains.
                                                            if (!bouncyChainCert.Equals(bouncyCert))
                                                            {
                                                                chainCerts.Add(bouncyChainCert);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                // ignore chain build failure (signature will still be produced)
                                            }

                                            // Wraps the collected certificates so the generator
                                            // can embed them in the SignedData certificates field.
                                            var certStore = X509StoreFactory.Create(
                                                "Certificate/Collection",
                                                new X509CollectionStoreParameters(chainCerts));

                                            // CAdES-BES CMS generator
                                            var gen = new CmsSignedDataGenerator();
                                            gen.AddCertificates(certStore);

                                            // ---- CAdES-BES signed attributes (signing-certificate-v2) ----
                                            byte[] certHash;
                                            // SHA-256 over the signer certificate's DER, as
                                            // ESSCertIDv2 requires; it ties the signature to this
                                            // exact certificate.
                                            using (var sha = SHA256.Create())
                                            {
                                                certHash = sha.ComputeHash(bouncyCert.GetEncoded());
                                            }
                                            // Issuer name plus serial number identify the
                                            // certificate a second way inside the ESSCertIDv2.
                                            var issuerSerial = new IssuerSerial(
                                                new GeneralNames(new GeneralName(bouncyCert.IssuerDN)),
                                                new DerInteger(bouncyCert.SerialNumber));
                                            var essCertIdv2Cades = new EssCertIDv2(
                                                new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256),
                                                certHash,
                                                issuerSerial);
                                            var signingCertV2Cades = new SigningCertificateV2(new[] { essCertIdv2Cades });
                                            // AttributeTable takes a Hashtable keyed by attribute
                                            // type OID; only signing-certificate-v2 is supplied
                                            // here.
                                            var attrValues = new Hashtable();
                                            var signingCertAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(
                                                PkcsObjectIdentifiers.IdAASigningCertificateV2,
                                                new DerSet(signingCertV2Cades));
                                            attrValues[signingCertAttr.AttrType] = signingCertAttr;

                                            var signingAttrTable = new Org.BouncyCastle.Asn1.Cms.AttributeTable(attrValues);
                                            // The default generator adds the standard CMS signed
                                            // attributes, such as content type and message digest,
                                            // to the table given here.
                                            var signedAttrs = new DefaultSignedAttributeTableGenerator(signingAttrTable);
                                            // No card operation happens yet; the card signs only
                                            // when the generator asks the calculator for its
                                            // result.
                                            var signatureFactory = new Pkcs11RsaSha256SignatureFactory(factories, session, privateKeyHandle);
                                            var signerInfoBuilder = new SignerInfoGeneratorBuilder()
                                                .WithSignedAttributeGenerator(signedAttrs);
                                            gen.AddSignerInfoGenerator(signerInfoBuilder.Build(signatureFactory, bouncyCert));

                                            var content = new CmsProcessableByteArray(data);
                                            // Generate builds the signed attributes, streams them
                                            // into Pkcs11StreamCalculator, and has the card sign
                                            // them; with attached false the content is left out of
                                            // the output.
                                            try
                                            {
                                                // Generate CMS Signed Data
                                                var cmsBytes = gen.Generate(content, attached);
                                                var signatureBytes = cmsBytes.GetEncoded();

                                                // The PIN is cached only after the card has actually
                                                // produced a signature.
                                                _cachedPin = usedPin;

                                                _logger.Success("SmartCard", string.Format("İmzalama başarılı ({0} byte -> {1} byte CAdES-BES CMS).",
                                                    data.Length, signatureBytes.Length));

                                                return new SignResult
                                                {
                                                    Success = true,
                                                    SignatureBase64 = Convert.ToBase64String(signatureBytes),
                                                    CertificateBase64 = Convert.ToBase64String(certDer),
                                                    SignerSubject = dotnetCert.Subject,
                                                    SignedAtUtc = DateTime.UtcNow
                                                };
                                            }
                                            catch (Pkcs11Exception pkcsEx) when (
                                                pkcsEx.RV == CKR.CKR_DEVICE_ERROR ||
                                                pkcsEx.RV == CKR.CKR_SESSION_HANDLE_INVALID ||
                                                pkcsEx.RV == CKR.CKR_USER_NOT_LOGGED_IN ||
                                                pkcsEx.RV == CKR.CKR_OPERATION_ACTIVE ||
                                                pkcsEx.RV == CKR.CKR_TOKEN_NOT_PRESENT)
                                            {
                                                // Second attempt for cards that need re-logon flows
                                                try { session.Logout(); } catch { /* ignore */ }
                                                // On the device or session errors listed above, the
                                                // code logs out, waits 350 ms, and repeats the
                                                // generation once on a fresh session with the same
                                                // certificate store and signer builder. A failure
                                                // here propagates to the slot handler.
                                                System.Threading.Thread.Sleep(350);
                                                var session2 = slot.OpenSession(SessionType.ReadOnly);
                                                try
                                                {
                                                    try { session2.Login(CKU.CKU_USER, usedPin); }
                                                    catch (Pkcs11Exception le2) when (le2.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { /* tolerated */ }
                                                    // The key handle is looked up again in the new
                                                    // session; if none is found, the handle from the
                                                    // first session is reused.
                                                    var pk2 = FindPrivateKey(factories, session2, certIdAttr) ?? privateKeyHandle;
                                                    var gen2 = new CmsSignedDataGenerator();
                                                    gen2.AddCertificates(certStore);
                                                    var signer2 = new Pkcs11RsaSha256SignatureFactory(factories, session2, pk2);
                                                    gen2.AddSignerInfoGenerator(signerInfoBuilder.Build(signer2, bouncyCert));
                                                    // A fresh content object wraps the same data for the
                                                    // second generation.
                                                    var cms2 = gen2.Generate(new CmsProcessableByteArray(data), attached).GetEncoded();
                                                    _cachedPin = usedPin;
                                                    _logger.Success("SmartCard", string.Format("İmzalama (2. denemede) başarılı ({0} byte -> {1} byte CAdES-BES CMS).", data.Length, cms2.Length));
                                                    return new SignResult
                                                    {
                                                        Success = true,
                                                        SignatureBase64 = Convert.ToBase64String(cms2),
                                                        CertificateBase64 = Convert.ToBase64String(certDer),
                                                        SignerSubject = dotnetCert.Subject,
                                                        SignedAtUtc = DateTime.UtcNow
                                                    };
                                                }
                                                finally
                                                {
                                                    // The retry session is disposed whether the retry
                                                    // succeeds or throws.
                                                    session2?.Dispose();
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Logout runs on every path after login, including
                                            // skips and returns. Its errors are ignored so they
                                            // cannot replace the result or the original exception.
                                            try { session.Logout(); } catch { /* ignore logout errors */ }
                                        }
                                    }
                                    finally
                                    {
                                        session?.Dispose();
                                    }
                                }
                                catch (Pkcs11Exception pinEx)
                                    when (pinEx.RV == CKR.CKR_PIN_INCORRECT || pinEx.RV == CKR.CKR_PIN_LOCKED)
                                {
                                    // PIN errors must reach the driver-level handlers so the
                                    // search stops with a PIN message instead of trying the next
                                    // slot.
                                    throw; // PIN hatalarini yukari tasiyoruz
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Any other slot failure is logged, and the next slot on this
                                    // driver is tried.
                                    _logger.Warn("SmartCard", string.Format("İmzalama slotu atlandı (Slot {0}): {1}", slot.SlotId, ex.Message));
                                }
                            }
                        }
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        _logger.Error("SmartCard", "Hatalı PIN kodu girildi.", null);
                        // A wrong PIN ends the whole search immediately; no further drivers are
                        // tried.
                        return new SignResult { Success = false, ErrorMessage = "Hatalı PIN kodu." };
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_LOCKED)
                    {
                        _logger.Error("SmartCard", "Akıllı kart PIN kodu kilitlenmiş.", null);
                        return new SignResult { Success = false, ErrorMessage = "Akıllı kart PIN kodu kilitlenmiş!" };
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure at driver level, such as a library that will not load,
                        // is logged and the next driver is tried, as detection does.
                        _logger.Error("SmartCard", "İmzalama hatası (" + Path.GetFileName(driverPath) + ")", ex);
                    }
                }

                // Reached only when no slot produced a signature; clearing the card cache forces
                // the next detection to rescan.
                _cachedCardInfo = null;
                return new SignResult { Success = false, ErrorMessage = "İmza sertifikası içeren akıllı kart bulunamadı." };
            }
        }

        /// <summary>
        /// Loads the package bytes, checks them with UdfUtils, signs content.xml detached through
        /// SignBytesInternal, then packs the CMS into the package and optionally writes it to disk.
        /// </summary>
        private UdfSignResult SignUdfInternal(UdfSignRequest request, CancellationToken ct)
        {
            if (request == null)
            {
                return new UdfSignResult { Success = false, ErrorMessage = "Geçersiz UDF isteği." };
            }

            try
            {
                byte[] udfBytes;
                // Base64 content takes priority over FilePath when both are set. Malformed Base64
                // throws FormatException, which the outer handler turns into a failed result.
                if (!string.IsNullOrWhiteSpace(request.FileBase64))
                {
                    udfBytes = Convert.FromBase64String(request.FileBase64);
                }
                else if (!string.IsNullOrWhiteSpace(request.FilePath) && File.Exists(request.FilePath))
                {
                    udfBytes = File.ReadAllBytes(request.FilePath);
                }
                else
                {
                    return new UdfSignResult { Success = false, ErrorMessage = "UDF dosyası veya içeriği bulunamadı." };
                }

                if (!UdfUtils.IsValid(udfBytes))
                {
                    return new UdfSignResult { Success = false, ErrorMessage = "Geçersiz UDF dosyası (content.xml eksik)." };
                }

                // Read before signing and only reported back; an already signed package is still
                // signed again.
                var wasSigned = UdfUtils.IsSigned(udfBytes);
                var contentXml = UdfUtils.GetContentXml(udfBytes);

                // Signed detached, so the CMS carries only the signature and the package keeps
                // content.xml itself. The request PIN is used, or the cached PIN when it is empty.
                var signResult = SignBytesInternal(contentXml, request.Pin, false, ct);
                if (!signResult.Success)
                {
                    return new UdfSignResult { Success = false, ErrorMessage = signResult.ErrorMessage, WasAlreadySigned = wasSigned };
                }

                var sigBytes = Convert.FromBase64String(signResult.SignatureBase64);
                var signedBytes = UdfUtils.CompressWithSignature(udfBytes, sigBytes);

                var outputPath = request.OutputPath;
                // Default name example: FilePath C:\docs\case.udf with no OutputPath gives
                // C:\docs\case_imzali.udf. With Base64 input and no OutputPath, nothing is written
                // and the caller gets only SignedUdfBase64.
                if (string.IsNullOrWhiteSpace(outputPath) && !string.IsNullOrWhiteSpace(request.FilePath))
                {
                    // GetDirectoryName returns null for a root path, in which case the current
                    // directory is used.
                    var folder = Path.GetDirectoryName(request.FilePath) ?? ".";
                    var fileName = Path.GetFileNameWithoutExtension(request.FilePath);
                    outputPath = Path.Combine(folder, fileName + "_imzali.udf");
                }

                if (!string.IsNullOrWhiteSpace(outputPath))
                {
                    // WriteAllBytes replaces any existing file at that path.
                    File.WriteAllBytes(outputPath, signedBytes);
                    _logger.Success("UDF", "UDF dosyası imzalandı: " + outputPath);
                }

                return new UdfSignResult
                {
                    Success = true,
                    OutputFilePath = outputPath ?? string.Empty,
                    SignedUdfBase64 = Convert.ToBase64String(signedBytes),
                    WasAlreadySigned = wasSigned
                };
            }
            catch (Exception ex)
            {
                // Every exception becomes a failed result, including cancellation raised from
                // SignBytesInternal and file I/O errors.
                _logger.Error("UDF", "UDF imzalama hatası", ex);
                return new UdfSignResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        // ------------------------------------------------------------------
        // PKCS#11 yardimci metodlari
        // ------------------------------------------------------------------
        private static IPkcs11Library LoadPkcs11WithFallback(
            Pkcs11InteropFactories factories,
            string driverPath)
        {
            // Once coklu is parcacigi modunda yukle; surucu bunu reddederse
            // tek is parcacigi modunda tekrar dene.
            try
            {
                // Tries multi-threaded mode first and reloads in single-threaded mode only for
                // these three return values. Other load errors reach the caller's per-driver
                // handler.
                return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.MultiThreaded);
            }
            catch (Pkcs11Exception ex) when (
                ex.RV == CKR.CKR_ARGUMENTS_BAD ||
                ex.RV == CKR.CKR_CANT_LOCK ||
                ex.RV == CKR.CKR_NEED_TO_CREATE_THREADS)
            {
                return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.SingleThreaded);
            }
        }

        /// <summary>
        /// Yields full paths lazily in this order: system directory, then SysWOW64, then the
        /// application folder, and within each directory in Pkcs11DriverCandidates order.
        /// </summary>
        private static IEnumerable<string> GetAvailableDrivers()
        {
            var dirs = new[]
            {
                Environment.SystemDirectory,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64"),
                AppDomain.CurrentDomain.BaseDirectory
            };
            // Duplicates are detected by file name alone, ignoring case. Example: if pkcs11.dll
            // exists in both the system directory and the application folder, only the system copy
            // is yielded.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dir in dirs)
            {
                // Directories that do not exist, such as SysWOW64 on a 32-bit system, are skipped.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }

                foreach (var name in Pkcs11DriverCandidates)
                {
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate) && seen.Add(name))
                    {
                        yield return candidate;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every certificate-class object visible in the session. A null from the library
        /// becomes an empty list so callers can test Count.
        /// </summary>
        private static List<IObjectHandle> FindCertificateObjects(Pkcs11InteropFactories factories, ISession session)
        {
            var filter = new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };
            return session.FindAllObjects(filter) ?? new List<IObjectHandle>();
        }

        /// <summary>
        /// Two-step search: first a private key whose CKA_ID equals the certificate's, then any
        /// private key at all. Returns null when the session exposes none.
        /// </summary>
        private static IObjectHandle FindPrivateKey(
            Pkcs11InteropFactories factories,
            ISession session,
            byte[] certId)
        {
            // 1) Önce private key + aynı CKA_ID ile deneyelim
            if (certId != null && certId.Length > 0)
            {
                var filter = new List<IObjectAttribute>
                {
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_ID, certId)
                };

                var privateKeys = session.FindAllObjects(filter);
                if (privateKeys != null && privateKeys.Count > 0)
                {
                    // When several keys share the ID, the first one listed is used.
                    return privateKeys[0];
                }
            }

            // 2) Herhangi bir private key varsa, ilkini alalım
            var generalFilter = new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
            };
            // Reached when the certificate has no CKA_ID or no key carries it; the first private
            // key listed is returned regardless of ID.
            var generalKeys = session.FindAllObjects(generalFilter);
            if (generalKeys != null && generalKeys.Count > 0)
            {
                return generalKeys[0];
            }

            return null;
        }

        /// <summary>
        /// CKA_VALUE of a certificate object holds its DER encoding, which is what X509Certificate2
        /// parses.
        /// </summary>
        private static byte[] ReadCertificateBytes(ISession session, IObjectHandle handle)
        {
            return ReadAttributeBytes(session, handle, CKA.CKA_VALUE);
        }

        /// <summary>
        /// Requests a single attribute and returns null when the library returns none.
        /// </summary>
        private static byte[] ReadAttributeBytes(ISession session, IObjectHandle handle, CKA attr)
        {
            var attrs = session.GetAttributeValue(handle, new List<CKA> { attr });
            if (attrs == null || attrs.Count == 0)
                return null;
            return attrs[0].GetValueAsByteArray();
        }

        /// <summary>
        /// Returns the text after the first CN= up to the next comma. Example: "CN=Test User,
        /// O=Org" gives "Test User"; a value that itself contains a comma is cut there. With no CN
        /// the whole subject is returned.
        /// </summary>
        private static string ExtractCn(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return string.Empty;

            var match = System.Text.RegularExpressions.Regex.Match(subject, "CN=([^,]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return subject;

            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Matches exactly 11 digits after SERIALNUMBER=. Example: "SERIALNUMBER=12345678901" gives
        /// those digits, while fewer digits give an empty string. The pattern is not anchored, so a
        /// longer digit run yields its first 11 digits.
        /// </summary>
        private static string ExtractCitizenId(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return string.Empty;

            var match = System.Text.RegularExpressions.Regex.Match(subject, "SERIALNUMBER=(\\d{11})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return string.Empty;

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Bouncy Castle için PKCS#11 kartındaki özel anahtar ile
        /// SHA256withRSA imzası yapar.
        /// </summary>
        private sealed class Pkcs11RsaSha256SignatureFactory : ISignatureFactory
        {
            private readonly Pkcs11InteropFactories _factories;
            private readonly ISession _session;
            private readonly IObjectHandle _privateKey;

            /// <summary>
            /// This is the signature algorithm identifier the CMS generator writes for the signer.
            /// It must describe what Pkcs11StreamCalculator produces: SHA-256 DigestInfo signed
            /// with PKCS#1 v1.5.
            /// </summary>
            public object AlgorithmDetails =>
                new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);

            public Pkcs11RsaSha256SignatureFactory(
                Pkcs11InteropFactories factories,
                ISession session,
                IObjectHandle privateKey)
            {
                _factories = factories;
                _session = session;
                _privateKey = privateKey;
            }

            /// <summary>
            /// Each call gets a fresh calculator with its own buffer, sharing the session and key
            /// handle given to the constructor.
            /// </summary>
            public IStreamCalculator CreateCalculator()
            {
                return new Pkcs11StreamCalculator(_factories, _session, _privateKey);
            }
        }

        private sealed class Pkcs11StreamCalculator : IStreamCalculator
        {
            private readonly Pkcs11InteropFactories _factories;
            private readonly ISession _session;
            private readonly IObjectHandle _privateKey;
            /// <summary>
            /// Collects everything the CMS generator writes, which is the DER of the signed
            /// attributes, until GetResult hashes it.
            /// </summary>
            private readonly System.IO.MemoryStream _buffer = new System.IO.MemoryStream();

            public System.IO.Stream Stream => _buffer;

            public Pkcs11StreamCalculator(
                Pkcs11InteropFactories factories,
                ISession session,
                IObjectHandle privateKey)
            {
                _factories = factories;
                _session = session;
                _privateKey = privateKey;
            }

            /// <summary>
            /// Hashes the buffer on the host, wraps the hash in a DigestInfo, and has the card
            /// apply raw CKM_RSA_PKCS, which only adds PKCS#1 v1.5 padding; together this equals
            /// SHA256withRSA. Example: the DigestInfo is 51 bytes, a 19-byte header plus the
            /// 32-byte hash.
            /// </summary>
            public object GetResult()
            {
                // 1) SHA-256 dijest
                byte[] hash;
                using (var sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(_buffer.ToArray());
                }

                // 2) DigestInfo DER oluştur
                var sha256Id = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
                var digestInfo = new DigestInfo(sha256Id, hash);
                var digestInfoDer = digestInfo.GetDerEncoded();

                // 3) PKCS#1 v1.5 RSA imzası (CKM_RSA_PKCS)
                using (var mech = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                {
                    // Needs the session to be logged in and the key handle to be valid on the
                    // card; failures surface as Pkcs11Exception to SignBytesInternal's retry
                    // handler.
                    var signature = _session.Sign(mech, _privateKey, digestInfoDer);

                    // SimpleBlockResult hands the raw signature bytes back to Bouncy Castle for
                    // the SignerInfo.
                    return new SimpleBlockResult(signature);
                }
            }
        }
    }
}

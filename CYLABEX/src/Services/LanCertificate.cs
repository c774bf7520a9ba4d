using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CYLABEX.Services;

/// <summary>
/// SERVER'ning LAN HTTPS sertifikati: bir marta yaratiladi va ma'lumot papkasida saqlanadi,
/// shunda CLIENT'lar pin qilgan izi qayta ishga tushganda ham o'zgarmaydi.
/// </summary>
public static class LanCertificate
{
    public static X509Certificate2 LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            try { return X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(path), null); }
            catch (CryptographicException ex) { AppLog.Warn("LAN sertifikati o'qilmadi, yangisi yaratiladi", ex); }
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=CYLABEX LAN", key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        var pfx = created.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, pfx);
        File.Move(tmp, path, overwrite: true);
        // Faylning o'zidan qayta yuklanadi — Windows'da TLS uchun kalit shunda ishlaydi.
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    /// <summary>SHA-256 izi (katta harfli hex) — CLIENT shu bo'yicha pin qiladi.</summary>
    public static string Thumbprint(X509Certificate2 certificate) =>
        Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
}

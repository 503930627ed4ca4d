using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests;

/// <summary>
/// Lays out a fresh virtual card in the folder DALNEVO_CARD names: two containers with both key
/// pairs and no certificates.
/// </summary>
public static class TestCard
{
    public const string Reader = "Test Reader 0";
    public const string Number = "4242424242";
    public static readonly byte[] Guid = Enumerable.Range(0xe0, 16).Select(i => (byte)i).ToArray();
    public static readonly byte[] Atr = { 0x3B, 0xDF, 0x18, 0x00, 0x81 };
    public static string Folder => Environment.GetEnvironmentVariable("DALNEVO_CARD");

    public static void Reset()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "reader"), Reader + "\n");
        File.WriteAllText(Path.Combine(Folder, "number"), Number + "\n");
        File.WriteAllText(Path.Combine(Folder, "guid"), Convert.ToHexString(Guid));
        File.WriteAllText(Path.Combine(Folder, "atr"), Convert.ToHexString(Atr));
        foreach (var container in new[] { "Objekt 2", "Objekt 1" })
        {
            Directory.CreateDirectory(Path.Combine(Folder, container));
            File.WriteAllText(Path.Combine(Folder, container, "1.key"), "key exchange pair");
            File.WriteAllText(Path.Combine(Folder, container, "2.key"), "signature pair");
        }
    }

    public static void Remove() => Directory.Delete(Folder, true);

    public static string File_(string container, string file) => Path.Combine(Folder, container, file);

    public static byte[] Proof(byte version, int length) =>
        new byte[] { 0x2a, version }.Concat(Enumerable.Range(0, length - 2).Select(i => (byte)(i + 1))).ToArray();

    public static X509Certificate2 Certificate(string subject)
    {
        using var rsa = RSA.Create(1024);
        return new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}

using System.ComponentModel;
using System.Text;
using DalneVo;
using DalneVo.Exceptions;
using DalneVo.SecureStoreCsp;
using Xunit;

namespace Security.Tests;

/// <summary>
/// SecureStoreCrypto through the factory, on the virtual card; the tests share the card.
/// </summary>
[Collection("virtual card")]
public class SecureStoreTests
{
    private const int NteNotFound = unchecked((int)0x80090011);
    private const int ScardUnknownReader = unchecked((int)0x80100009);

    public SecureStoreTests() => TestCard.Reset();

    private static ISCardCrypto Card() => ISCardCryptoFactory.GetInstance(ProviderType.PROV_RSA_FULL);

    [Fact]
    public void TheFactoryPicksSecureStoreWhenItsProviderIsThere()
    {
        Assert.IsType<SecureStoreCrypto>(Card());
        Assert.Throws<ArgumentNullException>(() => ISCardCryptoFactory.GetInstance(null));
        TestCard.Remove();
        Assert.Throws<NoProviderFoundException>(Card);
    }

    [Fact]
    public void TheCardNumberIsReadFromTheReaderChosenForIt()
    {
        var card = Card();
        Assert.Equal(TestCard.Number, card.GetCardNumber());
        Assert.Equal(TestCard.Reader, card.ReaderName);
    }

    [Fact]
    public void ProvidersAndContainersAreListed()
    {
        var card = Card();
        Assert.Equal(new Dictionary<string, int> { ["SecureStoreCSP"] = 1 }, card.GetAllProviders());
        Assert.Equal(new[] { "Objekt 1", "Objekt 2" }, card.GetKeyContainers());
        Directory.Delete(Path.Combine(TestCard.Folder, "Objekt 1"), true);
        Directory.Delete(Path.Combine(TestCard.Folder, "Objekt 2"), true);
        Assert.Null(card.GetKeyContainers());
    }

    [Fact]
    public void AStoredRequestReadsBackWithItsLength()
    {
        var card = Card();
        Assert.Null(card.ExportRequest("Objekt 1", KeySpec.AT_SIGNATURE));
        Assert.True(card.ImportRequest("MIIB-request", "Objekt 1", KeySpec.AT_SIGNATURE));
        Assert.Equal(BitConverter.GetBytes(12).Concat(Encoding.UTF8.GetBytes("MIIB-request")), card.ExportRequest("Objekt 1", KeySpec.AT_SIGNATURE));
        Assert.Null(card.ExportRequest("Objekt 1", KeySpec.AT_KEYEXCHANGE));
        File.Delete(TestCard.File_("Objekt 1", "1.key"));
        Assert.Null(card.ExportRequest("Objekt 1", KeySpec.AT_KEYEXCHANGE));

        // A bare container name is opened on the chosen reader, which holds no card here.
        card.ReaderName = "Other Reader";
        var e = Assert.Throws<Win32Exception>(() => card.ExportRequest("Objekt 1", KeySpec.AT_SIGNATURE));
        Assert.Equal(ScardUnknownReader, e.NativeErrorCode);
    }

    [Fact]
    public void ACertificateNeedsTheKeysRequestOrTheIssuerIcf()
    {
        var card = Card();
        var cert = TestCard.Certificate("CN=Signer").RawData;
        var e = Assert.Throws<Win32Exception>(() => card.ImportCert("Objekt 1", cert, KeySpec.AT_SIGNATURE));
        Assert.Equal(NteNotFound, e.NativeErrorCode);

        Assert.Equal(0, card.ImportCert("Objekt 1", cert, KeySpec.AT_SIGNATURE, Encoding.ASCII.GetBytes("issuer icf")));
        Assert.Equal("issuer icf", File.ReadAllText(Path.Combine(TestCard.Folder, "issuer.icf")));
        Assert.Equal(cert, File.ReadAllBytes(TestCard.File_("Objekt 1", "2.cer")));
    }

    [Fact]
    public void ACertificateForAKeyWithARequestIsTakenAtOnce()
    {
        var card = Card();
        card.ImportRequest("MIIB-request", "Objekt 2", KeySpec.AT_KEYEXCHANGE);
        var cert = TestCard.Certificate("CN=Exchange").RawData;
        Assert.Equal(0, card.ImportCert("Objekt 2", cert, KeySpec.AT_KEYEXCHANGE));
        Assert.False(File.Exists(Path.Combine(TestCard.Folder, "issuer.icf")));
    }

    [Fact]
    public void TheCertificatesOfAllContainersAreRead()
    {
        var card = Card();
        var icf = new byte[] { 1 };
        var first = TestCard.Certificate("CN=First");
        var second = TestCard.Certificate("CN=Second");
        card.ImportCert("Objekt 1", first.RawData, KeySpec.AT_KEYEXCHANGE, icf);
        card.ImportCert("Objekt 1", first.RawData, KeySpec.AT_SIGNATURE, icf);
        card.ImportCert("Objekt 2", second.RawData, KeySpec.AT_SIGNATURE, icf);
        Assert.Equal(new[] { "CN=First", "CN=Second" }, card.GetCertificatesWithoutPrivateKey().Select(c => c.Subject));
    }

    [Fact]
    public void TheKeyOriginProofIsReadRawOrEncodedPerCardVersion()
    {
        var card = Card();
        var st35 = TestCard.Proof(2, 45);
        File.WriteAllBytes(TestCard.File_("Objekt 1", "2.proof"), st35);
        Assert.Equal(st35, card.GetCardInfoQSCD(false, "Objekt 1", KeySpec.AT_SIGNATURE));
        Assert.Equal(new byte[] { 0x04, 45 }.Concat(st35), card.GetCardInfoQSCD(true, "Objekt 1", KeySpec.AT_SIGNATURE));

        // A container-wide proof serves every key; a long one takes the long DER length form.
        var st37 = TestCard.Proof(3, 200);
        File.WriteAllBytes(TestCard.File_("Objekt 2", "0.proof"), st37);
        Assert.Equal(new byte[] { 0x04, 0x81, 200 }.Concat(st37), card.GetCardInfoQSCD(true, "Objekt 2", KeySpec.AT_KEYEXCHANGE));

        var st30 = TestCard.Proof(1, 10);
        File.WriteAllBytes(TestCard.File_("Objekt 2", "0.proof"), st30);
        Assert.Equal(new byte[] { 0x04, 10 }.Concat(st30), card.GetCardInfoQSCD(true, "Objekt 2", KeySpec.AT_KEYEXCHANGE));
    }

    [Theory]
    [InlineData(2, 42)]
    [InlineData(3, 90)]
    public void AShortSt35OrSt37ProofIsABadFormat(byte version, int length)
    {
        File.WriteAllBytes(TestCard.File_("Objekt 1", "2.proof"), TestCard.Proof(version, length));
        Assert.Throws<KeyProofBadFormatException>(() => Card().GetCardInfoQSCD(true, "Objekt 1", KeySpec.AT_SIGNATURE));
    }
}

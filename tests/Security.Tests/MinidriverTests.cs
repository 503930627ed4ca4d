using System.Text;
using DalneVo;
using DalneVo.Minidriver;
using DalneVo.WinSmartCard;
using Xunit;

namespace Security.Tests;

/// <summary>
/// MinidriverCrypto and WinSCard on the virtual card; the tests share the card.
/// </summary>
[Collection("virtual card")]
public class MinidriverTests
{
    private const int ErrorNotFound = 1168;
    private const int ScardNoKeyContainer = unchecked((int)0x80100030);
    private const int ScardUnknownReader = unchecked((int)0x80100009);
    private const int ScardNoReadersAvailable = unchecked((int)0x8010002E);

    public MinidriverTests() => TestCard.Reset();

    [Fact]
    public void TheCardIsReadThroughTheReaderWinSCardChooses()
    {
        var card = new MinidriverCrypto();
        Assert.Equal("E0E1E2E3E4E5E6E7E8E9EAEBECEDEEEF", card.GetCardNumber());
        Assert.Equal(TestCard.Reader, card.ReaderName);
        Assert.Equal(new Dictionary<string, int> { ["Microsoft Smart Card Key Storage Provider"] = 0 }, card.GetAllProviders());
        Assert.Equal(new[] { "Objekt 1", "Objekt 2" }, card.GetKeyContainers());
    }

    [Fact]
    public void TheCertificatesOfOneAndOfAllContainersAreRead()
    {
        File.WriteAllBytes(TestCard.File_("Objekt 1", "1.cer"), TestCard.Certificate("CN=Exchange").RawData);
        File.WriteAllBytes(TestCard.File_("Objekt 1", "2.cer"), TestCard.Certificate("CN=Signer").RawData);
        File.WriteAllBytes(TestCard.File_("Objekt 2", "2.cer"), TestCard.Certificate("CN=Other").RawData);
        var card = new MinidriverCrypto();
        Assert.Equal(new[] { "CN=Exchange", "CN=Signer" }, card.GetKeyContainersCertificates("Objekt 1").Select(c => c.Subject));
        Assert.Equal(new[] { "CN=Exchange", "CN=Signer", "CN=Other" }, card.GetCertificatesWithoutPrivateKey().Select(c => c.Subject));
    }

    [Fact]
    public void AStoredRequestReadsBack()
    {
        var card = new MinidriverCrypto();
        Assert.True(card.ImportRequest("MIIB-request", "Objekt 2", KeySpec.NONE));
        Assert.Equal(Encoding.UTF8.GetBytes("MIIB-request"), card.ExportRequest("Objekt 2", KeySpec.NONE));
    }

    [Fact]
    public void ACertificateIsImportedAfterTheRootIcfWhenTheCardAnswersNotFound()
    {
        var card = new MinidriverCrypto();
        var cert = TestCard.Certificate("CN=Signer").RawData;
        Assert.Equal(ErrorNotFound, card.ImportCert("Objekt 1", cert, KeySpec.AT_SIGNATURE));
        Assert.Equal(0, card.ImportCert("Objekt 1", cert, KeySpec.AT_SIGNATURE, new byte[] { 7 }));
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(TestCard.Folder, "issuer.icf")));
        Assert.Equal(cert, File.ReadAllBytes(TestCard.File_("Objekt 1", "2.cer")));
    }

    [Fact]
    public void TheDriversOwnErrorCodeReachesTheCaller()
    {
        var e = Assert.ThrowsAny<System.ComponentModel.Win32Exception>(() =>
            new MinidriverCrypto().ImportCert("Objekt 9", new byte[] { 0x30, 0 }, KeySpec.AT_SIGNATURE));
        Assert.Equal(ScardNoKeyContainer, e.NativeErrorCode);
    }

    [Fact]
    public void TheDefaultSignatureKeyTypeIsSentAsOneByte()
    {
        Assert.True(new MinidriverCrypto().SetDefaultSignatureKeyType(DefaultSignatureKeyType.Ecc));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(TestCard.Folder, "default-signature-key-type")));
    }

    [Fact]
    public void TheKeyOriginProofIsReadRawOrEncoded()
    {
        var card = new MinidriverCrypto();
        var st35 = TestCard.Proof(2, 43);
        File.WriteAllBytes(TestCard.File_("Objekt 1", "0.proof"), st35);
        Assert.Equal(st35, card.GetCardInfoQSCD(false, "Objekt 1", KeySpec.NONE));

        // Longer than the first buffer: read again into the larger one.
        var st37 = TestCard.Proof(3, 1500);
        File.WriteAllBytes(TestCard.File_("Objekt 2", "0.proof"), st37);
        Assert.Equal(new byte[] { 0x04, 0x82, 0x05, 0xDC }.Concat(st37), card.GetCardInfoQSCD(true, "Objekt 2", KeySpec.NONE));
    }

    [Fact]
    public void AnEmptyProofIsRefused()
    {
        File.WriteAllBytes(TestCard.File_("Objekt 1", "0.proof"), new byte[0]);
        var e = Assert.ThrowsAny<System.ComponentModel.Win32Exception>(() => new MinidriverCrypto().GetCardInfoQSCD(false, "Objekt 1", KeySpec.NONE));
        Assert.Equal(new InvalidDataException().HResult, e.NativeErrorCode);
    }

    [Fact]
    public void WinSCardListsTheReaderTheCardAndItsName()
    {
        using var scard = WinSCard.Create();
        Assert.Equal(new[] { TestCard.Reader }, scard.ListReaders());
        Assert.True(scard.GetCardPresentState(TestCard.Reader, out var atr));
        Assert.Equal(TestCard.Atr, atr.Take(TestCard.Atr.Length));
        Assert.Equal(new[] { "DORTELOR SecureStore Virtual Card" }, scard.ListCards(atr));
        Assert.Null(scard.ListCards(new byte[] { 0x3B, 0x00 }));
        Assert.Equal(TestCard.Reader, scard.SelectCardReaderUsingDialog());
        var e = Assert.Throws<WinSCardException>(() => scard.GetCardPresentState("Other Reader", out _));
        Assert.Equal(ScardUnknownReader, e.ErrorCode);
        scard.ReleaseContext();
    }

    [Fact]
    public void WithoutACardThereIsNoReader()
    {
        TestCard.Remove();
        using var scard = WinSCard.Create();
        Assert.Equal(ScardNoReadersAvailable, Assert.Throws<WinSCardException>(() => scard.ListReaders()).ErrorCode);
        Assert.Null(scard.SelectCardReaderUsingDialog());
    }
}

using System.Security.Cryptography.X509Certificates;
using DalneVo;
using DalneVo.Minidriver;
using DalneVo.WinSmartCard;

namespace Security.Example;

/// <summary>
/// `card [--minidriver] <command> [args]`: the DalneVo jobs on the card in DALNEVO_CARD, through
/// ISCardCryptoFactory (or MinidriverCrypto with --minidriver).
/// </summary>
internal static class CardCommands
{
    public const string Usage = """
          card [--minidriver] <command> [args]                        smart-card jobs on the card in DALNEVO_CARD:
              select | number | providers | containers | certs
              request-import <container> <spec> <text> | request-export <container> <spec>
              cert-import <container> <spec> <cert.der> [issuer.icf]
              proof <container> <spec> [raw|encoded]
              container-certs <container> | readers
              default-key-type <Rsa|Ecc>                              (with --minidriver)
        """;

    public static int Run(string[] args)
    {
        // Program passes at least one argument, so args[0] exists. "readers" counts only as the
        // first word; after --minidriver it reaches the default case.
        if (args[0] == "readers")
            return Readers();
        var minidriver = args[0] == "--minidriver";
        // "card --minidriver" alone leaves args empty, and Arg(0) then throws into the catch
        // below.
        if (minidriver)
            args = args[1..];
        ISCardCrypto card;
        try
        {
            // Any failure to create the card object ends with 1 before a command runs.
            card = minidriver ? new MinidriverCrypto() : ISCardCryptoFactory.GetInstance(ProviderType.PROV_RSA_FULL);
        }
        catch (Exception e)
        {
            Console.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
        // A missing argument throws here with a readable message, which the catch prints, ending
        // with 1.
        string Arg(int i) => i < args.Length ? args[i] : throw new ArgumentException("missing argument, see usage");
        // Enum.Parse ignores case and also accepts a numeric string.
        KeySpec Spec(int i) => Enum.Parse<KeySpec>(Arg(i), ignoreCase: true);
        try
        {
            switch (Arg(0))
            {
                case "select":
                    Console.WriteLine($"{card.GetType().Name} over {card.ProviderName}");
                    break;
                case "number":
                    Console.WriteLine($"card {card.GetCardNumber()} in reader {card.ReaderName}");
                    break;
                case "providers":
                    foreach (var (name, type) in card.GetAllProviders() ?? new Dictionary<string, int>())
                        Console.WriteLine($"{name} ({type})");
                    break;
                case "containers":
                    foreach (var name in card.GetKeyContainers() ?? new List<string>())
                        Console.WriteLine(name);
                    break;
                case "certs":
                    Print(card.GetCertificatesWithoutPrivateKey());
                    break;
                case "request-import":
                    // The command order is container, spec, text, but ImportRequest takes text
                    // first.
                    Console.WriteLine($"stored: {card.ImportRequest(Arg(3), Arg(1), Spec(2))}");
                    break;
                case "request-export":
                    var request = card.ExportRequest(Arg(1), Spec(2));
                    Console.WriteLine(request == null ? "(no request)" : Convert.ToHexString(request));
                    break;
                case "cert-import":
                    // The issuer file is optional, so position 4 is tested directly instead of
                    // through Arg, which would throw.
                    var icf = args.Length > 4 ? File.ReadAllBytes(args[4]) : null;
                    Console.WriteLine($"result: {card.ImportCert(Arg(1), File.ReadAllBytes(Arg(3)), Spec(2), icf)}");
                    break;
                case "proof":
                    // Anything but "encoded", including nothing, asks for the raw form.
                    Console.WriteLine(Convert.ToHexString(card.GetCardInfoQSCD(args.Length > 3 && args[3] == "encoded", Arg(1), Spec(2))));
                    break;
                case "container-certs":
                    Print(card.GetKeyContainersCertificates(Arg(1)));
                    break;
                // Without --minidriver the guard fails and the command falls through to usage,
                // ending with 2.
                case "default-key-type" when card is MinidriverCrypto md:
                    Console.WriteLine($"set: {md.SetDefaultSignatureKeyType(Enum.Parse<DefaultSignatureKeyType>(Arg(1), ignoreCase: true))}");
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            // Exit codes are 0 when done, 1 on any exception, and 2 for usage.
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
    }

    private static void Print(IEnumerable<X509Certificate2> certificates)
    {
        // A null collection prints nothing.
        foreach (var cert in certificates ?? Array.Empty<X509Certificate2>())
            Console.WriteLine($"{cert.Subject} ({cert.Thumbprint})");
    }

    /// <summary>
    /// The WinSCard jobs: readers, the card present in each with its ATR and card names, and the
    /// reader the select-card dialog chooses.
    /// </summary>
    private static int Readers()
    {
        try
        {
            using var scard = WinSCard.Create();
            foreach (var reader in scard.ListReaders() ?? Array.Empty<string>())
            {
                var present = scard.GetCardPresentState(reader, out var atr);
                Console.WriteLine($"{reader}: card present {present}, ATR {Convert.ToHexString(atr)}");
                foreach (var name in scard.ListCards(atr) ?? Array.Empty<string>())
                    Console.WriteLine($"  card: {name}");
            }
            // Null means the dialog was cancelled.
            Console.WriteLine($"dialog chose: {scard.SelectCardReaderUsingDialog() ?? "(cancelled)"}");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
    }
}

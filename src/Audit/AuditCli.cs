/*
 * Adds a command-line mode with two commands: one creates an RSA-4096 key pair as PEM files, the
 * other opens an audit file with a private key through AuditReader.ReadWithVendorKey and dumps its
 * records as tab-separated text. Run first gets a console, then picks the command from args[0].
 * Exit codes are 0 for success, 2 for usage errors or missing input files, and 1 for any other
 * failure or a broken chain.
 */
using System.Security.Cryptography;
using System.Text;

namespace alvatix.Audit;

/// <summary>
/// Audit dosyalarını satıcıya özel anahtarla açan çalıştırılabilir mod.
/// Analiz amaçlıdır; müşteri operatörüne yönelik değildir.
/// </summary>
internal static class AuditCli
{
    public const string GenerateKeyArg = "--denetim-anahtari-uret";
    public const string DecryptArg = "--denetim-coz";

    /// <summary>
    /// The match ignores case, so callers can use it on args[0] to decide whether to enter this
    /// mode before calling Run.
    /// </summary>
    public static bool IsCliArg(string arg)
        => arg.Equals(GenerateKeyArg, StringComparison.OrdinalIgnoreCase) ||
           arg.Equals(DecryptArg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Run expects at least one argument. Any first argument other than the key-generation flag is
    /// treated as the decrypt command, and any exception becomes exit code 1 with its message.
    /// </summary>
    public static int Run(string[] args)
    {
        AttachConsole();

        try
        {
            // With no second argument, the key pair goes into the current working directory.
            if (args[0].Equals(GenerateKeyArg, StringComparison.OrdinalIgnoreCase))
                return GenerateKeyPair(args.Length > 1 ? args[1] : Environment.CurrentDirectory);

            // --denetim-coz <özel-anahtar.pem> <dosya.ibd> [çıktı.txt]
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Kullanım: alvatix.exe --denetim-coz <özel-anahtar.pem> <dosya.ibd> [çıktı.txt]");
                // Too few arguments for decryption gives exit code 2, the same as a missing file
                // in Decrypt.
                return 2;
            }
            // The optional fourth argument is the output file; when it is null the dump goes to
            // the console instead.
            return Decrypt(args[1], args[2], args.Length > 3 ? args[3] : null);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Hata: " + ex.Message);
            return 1;
        }
    }

    /// <summary>RSA-4096 çifti üretir; açık anahtarın yapıştırılacağı yeri de söyler.</summary>
    private static int GenerateKeyPair(string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        using var rsa = RSA.Create(4096);
        var publicPem = rsa.ExportSubjectPublicKeyInfoPem();
        var privatePem = rsa.ExportPkcs8PrivateKeyPem();

        var pubPath = Path.Combine(targetDir, "denetim-acik.pem");
        var privPath = Path.Combine(targetDir, "denetim-ozel.pem");
        // Only the private key file is checked, and before any write, so an existing private key
        // is never replaced; the pair created above is simply discarded.
        if (File.Exists(privPath))
        {
            Console.Error.WriteLine("Anahtar dosyası zaten var, üzerine yazılmadı: " + privPath);
            return 1;
        }
        File.WriteAllText(pubPath, publicPem);
        File.WriteAllText(privPath, privatePem);

        Console.WriteLine("Anahtar çifti üretildi:");
        Console.WriteLine("  Açık  : " + pubPath);
        Console.WriteLine("  Özel  : " + privPath);
        Console.WriteLine();
        Console.WriteLine("Sıradaki adım: açık anahtarın içeriğini");
        Console.WriteLine("  Audit/AuditProtection.cs → VendorPublicKeyPem");
        Console.WriteLine("sabitine yapıştırıp yeniden derleyin.");
        Console.WriteLine();
        Console.WriteLine("UYARI: Özel anahtarı müşteri makinesine KOPYALAMAYIN ve yedeğini");
        Console.WriteLine("kaybetmeyin — kaybolursa o anahtarla yazılmış kayıtlar bir daha açılmaz.");
        return 0;
    }

    private static int Decrypt(string privateKeyPath, string auditFile, string? outputPath)
    {
        if (!File.Exists(privateKeyPath))
        {
            Console.Error.WriteLine("Özel anahtar bulunamadı: " + privateKeyPath);
            return 2;
        }
        if (!File.Exists(auditFile))
        {
            Console.Error.WriteLine("Kayıt dosyası bulunamadı: " + auditFile);
            return 2;
        }

        // The reader gets the key's PEM text, not its path.
        var contents = AuditReader.ReadWithVendorKey(
            auditFile, File.ReadAllText(privateKeyPath));

        // Decryption fails outright only when nothing was read. If some records were read before a
        // problem, they are still dumped.
        if (contents.Problem is not null && contents.Records.Count == 0)
        {
            Console.Error.WriteLine(contents.Problem);
            return 1;
        }

        var sb = new StringBuilder();
        // For example, "a.ibd" with 3 records gives "# a.ibd — 3 kayıt".
        sb.AppendLine($"# {Path.GetFileName(auditFile)} — {contents.Records.Count} kayıt");
        sb.AppendLine(contents.Problem is null
            ? "# Bütünlük: TAM — zincir kesintisiz."
            : "# Bütünlük: BOZUK — " + contents.Problem);
        sb.AppendLine();

        foreach (var rec in contents.Records)
        {
            // Each field passes through S so that one record stays on one line with exactly five
            // tab-separated columns.
            sb.Append(rec.TimeLocal.ToString("yyyy-MM-dd HH:mm:ss")).Append('\t')
              .Append(rec.Kind).Append('\t')
              .Append(S(rec.Actor)).Append('\t')
              .Append(S(rec.Action)).Append('\t')
              .Append(S(rec.Detail)).AppendLine();
        }

        if (outputPath is null)
            Console.Write(sb.ToString());
        else
        {
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
            Console.WriteLine($"{contents.Records.Count} kayıt yazıldı: {outputPath}");
        }

        // A partially read file still returns 1, even after its records were written.
        return contents.Problem is null ? 0 : 1;
    }

    /// <summary>GUI alt sistemi olduğu için konsol yoktur; üst sürecin konsoluna bağlanır, o yoksa yeni konsol açar.</summary>
    private static void AttachConsole()
    {
        try
        {
            // If the parent process has no console, a new one is allocated; any failure is
            // ignored, so output may go nowhere.
            if (!NativeConsole.AttachConsole(NativeConsole.AttachParentProcess))
                NativeConsole.AllocConsole();
        }
        catch { }
    }

    private static class NativeConsole
    {
        /// <summary>
        /// -1 is the Win32 value for attaching to the parent process's console.
        /// </summary>
        public const int AttachParentProcess = -1;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int processId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();
    }

    /// <summary>Sekme-ayraçlı dökümü bozmasın diye alanı düzleştirir.</summary>
    internal static string S(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}

namespace DorveNix;

using System.Diagnostics;

/// <summary>Onde as coisas ficam. Tudo relativo à pasta do programa, exceto o ffmpeg, que também é procurado no PATH.</summary>
public sealed class Pastas
{
    public string Raiz { get; }
    public string Dados { get; }
    public string Gravacoes { get; }
    public string AoVivo { get; }
    public string FFmpeg { get; }

    public Pastas(string? raiz = null)
    {
        Raiz = raiz ?? AppContext.BaseDirectory;
        Dados = Path.Combine(Raiz, "dados");
        Gravacoes = Path.Combine(Raiz, "gravacoes");
        AoVivo = Path.Combine(Raiz, "aovivo");
        Directory.CreateDirectory(Dados);
        Directory.CreateDirectory(Gravacoes);
        Directory.CreateDirectory(AoVivo);

        FFmpeg = AcharFFmpeg();
    }

    public string Banco => Path.Combine(Dados, "britelio.db");
    public string Camera(long id) => Path.Combine(Gravacoes, id.ToString());
    public string Dia(long id, DateTime d) => Path.Combine(Camera(id), d.ToString("yyyy-MM-dd"));

    /// <param name="completo">Caminho completo de um arquivo de gravação.</param>
    public string Relativo(string completo) => Path.GetRelativePath(Raiz, completo).Replace('\\', '/');

    /// <param name="relativo">Caminho relativo (como gravado no banco) de um arquivo de gravação.</param>
    public string Completo(string relativo) => Path.Combine(Raiz, relativo.Replace('/', Path.DirectorySeparatorChar));

    private string AcharFFmpeg()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

        // A copy beside the program wins over the ffmpeg subfolder, which wins over PATH.
        var aqui = Path.Combine(Raiz, exe);
        if (File.Exists(aqui)) return aqui;

        var nasub = Path.Combine(Raiz, "ffmpeg", exe);
        if (File.Exists(nasub)) return nasub;

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            // A PATH entry that Path.Combine rejects is skipped instead of ending the search.
            try
            {
                var tenta = Path.Combine(dir, exe);
                if (File.Exists(tenta)) return tenta;
            }
            catch { }
        }
        // When no copy is found, the bare name is left for the process launcher to resolve, so a
        // missing ffmpeg only fails when it is run.
        return exe;   // esperando que o sistema ache depois
    }

    /// <summary>O nome da opção de tempo de espera no ffmpeg mudou: <c>-stimeout</c> (até a versão 4) virou <c>-timeout</c> (a partir da 5).</summary>
    public string OpcaoTimeout
    {
        get
        {
            var versao = VersaoFFmpeg() ?? "";
            var m = System.Text.RegularExpressions.Regex.Match(versao, @"version\s+n?(\d+)");
            // Only the major number is compared, and an optional "n" before it is accepted. If no
            // version line can be read or matched, the older -stimeout is used.
            if (m.Success && int.Parse(m.Groups[1].Value) >= 5) return "-timeout";
            return "-stimeout";
        }
    }

    /// <summary>
    /// This starts ffmpeg on every call, and OpcaoTimeout calls it on every read. It returns null
    /// if the process cannot start.
    /// </summary>
    public string? VersaoFFmpeg()
    {
        try
        {
            var psi = new ProcessStartInfo(FFmpeg, "-version") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var primeira = p.StandardOutput.ReadLine();
            p.WaitForExit(5000);
            return primeira;
        }
        catch { return null; }
    }
}

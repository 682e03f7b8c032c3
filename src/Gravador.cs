namespace DorveNix;

using System.Diagnostics;
using System.Globalization;

/// <summary>
/// Liga o ffmpeg a cada câmera marcada para gravar e cuida de fazer ele voltar sozinho.
/// Grava em trechos (<c>-f segment</c>) com <c>-c copy</c>: o vídeo é copiado do jeito que
/// a câmera manda, então a CPU fica quase parada — só dá para fazer isso com H.264/H.265.
/// Se o ffmpeg sai, espera um tempinho e liga de novo.
/// </summary>
public sealed class Gravador : BackgroundService
{
    private readonly Banco _banco;
    private readonly Pastas _pastas;
    private readonly ILogger<Gravador> _log;

    /// <summary>
    /// Falls back to 300 when the setting isn't a number or is below 5 ("3" gives 300, "5" gives
    /// 5). It is read each time ffmpeg starts, so a change applies from the next restart.
    /// </summary>
    private int TrechoSegundos => int.TryParse(_banco.Config("trecho_segundos", "300"), out var n) && n >= 5 ? n : 300;

    public Gravador(Banco banco, Pastas pastas, ILogger<Gravador> log)
    {
        _banco = banco;
        _pastas = pastas;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken parar)
    {
        // One supervising task per camera id. Entries are never removed; a finished task is just
        // replaced.
        var vivos = new Dictionary<long, Task>();

        while (!parar.IsCancellationRequested)
        {
            // garante as pastas de hoje e de amanhã (caso a gravação pule a meia-noite)
            foreach (var dia in new[] { DateTime.Now, DateTime.Now.AddDays(1) })
                foreach (var c in _banco.Cameras()) Directory.CreateDirectory(_pastas.Dia(c.Id, dia));

            foreach (var cam in _banco.Cameras().Where(c => c.Gravando))
            {
                // A new task starts only when none exists or the old one has finished, so a camera
                // never gets two ffmpeg processes.
                if (!vivos.TryGetValue(cam.Id, out var t) || t.IsCompleted)
                    vivos[cam.Id] = Task.Run(() => Acompanhar(cam.Id, parar), parar);
            }

            // ContinueWith swallows the cancellation exception, so shutdown leaves through the
            // while check instead of throwing.
            await Task.Delay(TimeSpan.FromSeconds(10), parar).ContinueWith(_ => { });
        }
    }

    private async Task Acompanhar(long cameraId, CancellationToken parar)
    {
        // Backoff between restarts. Short runs wait 4, 8, 16, 32, then 60 s from then on; a run
        // longer than 2 minutes resets it to 2.
        var espera = 2;
        while (!parar.IsCancellationRequested)
        {
            // The camera is re-read on every round, so edits to it and turning Gravando off take
            // effect at the next restart.
            var cam = _banco.CameraPor(cameraId);
            if (cam is null || !cam.Gravando) return;

            var tempo = await Gravar(cam, parar);

            // caiu: se ficou rodando pouco tempo, está reconectando — espera mais antes de tentar
            espera = tempo > TimeSpan.FromMinutes(2) ? 2 : Math.Min(espera * 2, 60);
            _log.LogWarning("câmera {Nome} parou depois de {Tempo}; tentando de novo em {Espera}s", cam.Nome, tempo, espera);
            await Task.Delay(TimeSpan.FromSeconds(espera), parar).ContinueWith(_ => { });
        }
    }

    /// <summary>Roda o ffmpeg até ele sair, anotando no banco os trechos que forem fechando.</summary>
    private async Task<TimeSpan> Gravar(Camera cam, CancellationToken parar)
    {
        var comeco = DateTime.Now;
        var lista = Path.Combine(_pastas.Camera(cam.Id), "trechos.csv");
        // Indexar counts lines from zero, so a list left by the previous run would get its
        // segments noted a second time. Failures are ignored.
        try { File.Delete(lista); } catch { }

        // Anotar parses the file name back with yyyy-MM-dd_HH-mm-ss and rebuilds relative paths
        // with _pastas.Dia, so this layout has to match both. The day folders are created ahead of
        // time by ExecuteAsync.
        var padrao = Path.Combine(_pastas.Camera(cam.Id), "%Y-%m-%d", "%Y-%m-%d_%H-%M-%S.mp4");

        // The connect timeout is given in microseconds: 10000000 is 10 s.
        var args = new[]
        {
            "-hide_banner", "-loglevel", "error", "-nostdin",
            "-rtsp_transport", "tcp",
            _pastas.OpcaoTimeout, "10000000",     // tempo de espera ao conectar (versões novas usam outro nome)
            "-i", cam.Url(),
            "-c", "copy",
            "-f", "segment",
            "-segment_time", TrechoSegundos.ToString(),
            "-segment_format", "mp4",
            "-segment_atclocktime", "1",          // cortes alinhados ao relógio
            "-reset_timestamps", "1",             // cada trecho começa em zero
            "-strftime", "1",                     // permite data/hora no nome
            "-segment_list", lista,
            "-segment_list_type", "csv",
            "-segment_list_flags", "+live",       // escreve a lista enquanto grava
            padrao
        };

        var psi = new ProcessStartInfo(_pastas.FFmpeg)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as its own argument, so the camera URL needs no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        var erros = new List<string>();
        // The handler runs on another thread, hence the lock. Only the last three lines are
        // logged.
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { lock (erros) erros.Add(e.Data!); } };
        p.Start();
        // Reading stderr as it comes keeps ffmpeg from stalling on a full pipe.
        p.BeginErrorReadLine();

        // lendo a lista do ffmpeg: como ele escreve conforme grava, dá para anotar cada trecho assim que fecha
        var lendo = Task.Run(() => Indexar(cam.Id, lista, p, parar), parar);

        // Cancelling kills the whole tree. The wait uses None so it always waits for the real exit
        // and never throws.
        using (parar.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } }))
            await p.WaitForExitAsync(CancellationToken.None);
        // Awaited after the exit so the last segments are noted before the run's duration goes
        // back to Acompanhar.
        await lendo;

        lock (erros)
            if (erros.Count > 0) _log.LogError("FFmpeg da câmera {Nome}: {Erro}", cam.Nome, string.Join(" | ", erros.TakeLast(3)));

        return DateTime.Now - comeco;
    }

    /// <summary>Lê o CSV que o ffmpeg vai preenchendo; cada linha nova é um trecho terminado.</summary>
    private void Indexar(long cameraId, string lista, Process p, CancellationToken parar)
    {
        // Number of list lines already noted. The file is re-read from the start each time and
        // only lines past this count are new.
        var lidas = 0;
        while (!parar.IsCancellationRequested)
        {
            // desligada ou apagada: contra uma câmera ao vivo o ffmpeg nunca sai sozinho
            var cam = _banco.CameraPor(cameraId);
            // A killed ffmpeg makes HasExited true, so a camera that was switched off still gets
            // the final pass below. A deleted camera returns at once.
            if (cam is not { Gravando: true }) try { p.Kill(entireProcessTree: true); p.WaitForExit(); } catch { }
            if (cam is null) return;   // apagada: não há mais onde anotar
            try
            {
                if (File.Exists(lista))
                {
                    // ReadWrite sharing is needed because ffmpeg keeps the file open for writing.
                    using var fs = new FileStream(lista, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    var conteudo = sr.ReadToEnd();
                    var linhas = conteudo.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    for (var i = lidas; i < linhas.Length; i++) Anotar(cameraId, linhas[i]);
                    lidas = linhas.Length;
                }
            }
            catch (IOException) { /* o arquivo está ocupado — tenta de novo */ }

            if (p.HasExited)
            {
                // última passada depois que o ffmpeg fechou o arquivo
                Thread.Sleep(300);
                try
                {
                    // Catching everything also covers a list that never appeared because ffmpeg
                    // failed before the first segment.
                    var linhas = File.ReadAllLines(lista);
                    for (var i = lidas; i < linhas.Length; i++) Anotar(cameraId, linhas[i]);
                }
                catch { }
                return;
            }
            // Polling every 2 s means a closed segment is noted, and a switched-off camera is
            // stopped, within about 2 s.
            Thread.Sleep(2000);
        }
    }

    /// <summary>Cada linha: nome_do_arquivo,inicio,fim (em segundos).</summary>
    private void Anotar(long cameraId, string linha)
    {
        // Example: "x.mp4,12.5,312.5" gives a 300 s segment. The start time comes from the file
        // name, not from the second column.
        var col = linha.Trim().Split(',');
        if (col.Length < 3) return;
        var nome = col[0];
        if (!double.TryParse(col[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ini) ||
            !double.TryParse(col[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fim)) return;

        var semExtensao = Path.GetFileNameWithoutExtension(nome);
        // Names that don't match the pattern are skipped and never noted. The time is read as
        // local time.
        if (!DateTime.TryParseExact(semExtensao, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio))
            return;

        // Relative names are resolved in the day folder of the segment's own start time.
        var caminho = Path.IsPathRooted(nome) ? nome : Path.Combine(_pastas.Dia(cameraId, inicio), Path.GetFileName(nome));
        // A file that is already gone is noted with size 0.
        var tamanho = new FileInfo(caminho) is { Exists: true } f ? f.Length : 0L;

        _banco.Anotar(cameraId, _pastas.Relativo(caminho), inicio, inicio.AddSeconds(fim - ini), tamanho);
    }
}

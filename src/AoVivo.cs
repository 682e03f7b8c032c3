using System.Collections.Concurrent;
using System.Diagnostics;

namespace DorveNix;

/// <summary>
/// Ao vivo por HLS: o ffmpeg copia o fluxo da câmera para segmentos .ts numa
/// pasta temporária, sem reencodar nada, e o navegador toca com hls.js. Sobe
/// sob pedido e morre sozinho um tempo depois de ninguém assistir.
/// </summary>
public sealed class AoVivo : IDisposable
{
    /// <summary>
    /// Idle limit for a session. The sweep runs every 10 s, so an unwatched stream stops between 20
    /// and 30 s after its last request.
    /// </summary>
    private static readonly TimeSpan Ocio = TimeSpan.FromSeconds(20);

    private readonly ConcurrentDictionary<long, Sessao> _sessoes = new();
    private readonly Pastas _pastas;
    private readonly Banco _banco;
    private readonly ILogger<AoVivo> _log;
    private readonly Timer _varredura;

    public AoVivo(Pastas pastas, Banco banco, ILogger<AoVivo> log)
    {
        _pastas = pastas;
        _banco = banco;
        _log = log;

        // Varre as sessões e encerra as que ninguém pede há um tempo.
        _varredura = new Timer(_ => Varrer(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    public string Pasta(long cameraId) => Path.Combine(_pastas.AoVivo, cameraId.ToString());

    /// <summary>
    /// Pede a transmissão ao vivo de uma câmera, subindo o ffmpeg se ainda
    /// não estiver no ar. Volta quando o stream.m3u8 já tem conteúdo, que é
    /// o mínimo para o hls.js tocar.
    /// </summary>
    public async Task<bool> Pedir(long cameraId, CancellationToken ct)
    {
        // Every request refreshes UltimoPedido, even when ffmpeg is already running. This is what
        // keeps the sweep from killing a stream someone is still watching.
        var sessao = _sessoes.GetOrAdd(cameraId, _ => new Sessao());
        sessao.UltimoPedido = DateTime.UtcNow;

        if (sessao.Processo is { HasExited: false })
            return true;

        // The check is repeated under the lock because two requests can both pass the first check.
        // Without it, two ffmpeg processes would write to the same folder.
        lock (sessao)
        {
            if (sessao.Processo is { HasExited: false })
                return true;

            var cam = _banco.CameraPor(cameraId);
            if (cam == null) return false;

            var pasta = Pasta(cameraId);
            // Files from an earlier run are cleared first. A stale, non-empty stream.m3u8 would
            // otherwise make the wait below return true before the new ffmpeg has produced
            // anything.
            Directory.CreateDirectory(pasta);     // o gravador pode ter limpado
            foreach (var antigo in Directory.GetFiles(pasta))
            {
                try { File.Delete(antigo); } catch { /* em uso, troca no próximo */ }
            }

            var args = new[]
            {
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-rtsp_transport", "tcp",
                _pastas.OpcaoTimeout, "10000000",
                "-i", cam.Url(),
                "-c", "copy",
                "-f", "hls",
                "-hls_time", "2",
                "-hls_list_size", "4",
                "-hls_flags", "delete_segments+omit_endlist+temp_file",
                "-hls_segment_type", "mpegts",
                "-hls_segment_filename", Path.Combine(pasta, "%d.ts"),
                Path.Combine(pasta, "stream.m3u8")
            };

            var info = new ProcessStartInfo(_pastas.FFmpeg)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            foreach (var a in args)
                info.ArgumentList.Add(a);

            var p = new Process
            {
                StartInfo = info
            };
            p.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    _log.LogWarning("ao vivo {Id}: {Erro}", cameraId, e.Data);
            };
            p.Start();
            p.BeginErrorReadLine();
            sessao.Processo = p;
        }

        var lista = Path.Combine(Pasta(cameraId), "stream.m3u8");
        // Waits at most 60 × 250 ms = 15 s for the playlist to get content. Cancelling during the
        // delay throws instead of returning.
        for (int i = 0; i < 60 && !ct.IsCancellationRequested; i++)
        {
            if (File.Exists(lista) && new FileInfo(lista).Length > 0)
                return true;
            // ffmpeg already quit (bad URL, refused login, unreachable camera), so no playlist
            // will ever appear.
            if (sessao.Processo?.HasExited == true)
                return false;
            await Task.Delay(250, ct);
        }
        // On timeout this is true if the file merely exists, even while it is still empty.
        return File.Exists(lista);
    }

    // --- varredura --------------------------------------------------------

    private void Varrer()
    {
        foreach (var (id, sessao) in _sessoes)
        {
            // Skips sessions that never started a process or whose process already exited.
            if (sessao.Processo is not { HasExited: false })
                continue;
            if (DateTime.UtcNow - sessao.UltimoPedido < Ocio)
                continue;

            // Kill can throw if the process exits between the check and here. The session stays in
            // the map, so the next Pedir starts a fresh ffmpeg in it.
            try { sessao.Processo.Kill(entireProcessTree: true); }
            catch { /* já morreu */ }
            _log.LogInformation("ao vivo da câmera {Id} encerrado por ócio", id);
        }
    }

    public void Dispose()
    {
        _varredura.Dispose();
        foreach (var (_, sessao) in _sessoes)
        {
            try { sessao.Processo?.Kill(entireProcessTree: true); }
            catch { /* ignora */ }
        }
    }

    private sealed class Sessao
    {
        public Process? Processo;
        public DateTime UltimoPedido = DateTime.UtcNow;
    }
}

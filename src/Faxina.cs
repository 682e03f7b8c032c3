/*
 * Keeps recordings within a disk budget by deleting the oldest segments first. A background loop
 * runs every five minutes: Uma deletes oldest trechos in batches of 20 while the configured size
 * limit is exceeded or free space is below LivreMinimoGb, then RecolherPastas removes empty day
 * folders. Both read the database through Banco and resolve file paths through Pastas. An
 * exception in either is logged and the loop tries again next cycle.
 */
using Microsoft.Extensions.Hosting;

namespace DorveNix;

/// <summary>
/// O disco não é infinito. Quando o acervo passa do limite configurado, ou o
/// espaço livre cai abaixo do mínimo, apaga pelos trechos mais antigos até
/// voltar a caber.
/// </summary>
public sealed class Faxina : BackgroundService
{
    private readonly Banco _banco;
    private readonly Pastas _pastas;
    private readonly ILogger<Faxina> _log;

    /// <summary>Abaixo disto de espaço livre, a faxina apaga mesmo sem
    /// limite configurado.</summary>
    public const double LivreMinimoGb = 10;

    public Faxina(Banco banco, Pastas pastas, ILogger<Faxina> log)
    {
        _banco = banco;
        _pastas = pastas;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken parar)
    {
        while (!parar.IsCancellationRequested)
        {
            try { Uma(); RecolherPastas(); }
            catch (Exception e) { _log.LogError(e, "faxina falhou"); }
            // ContinueWith absorbs the cancellation of the delay on shutdown, so the loop ends
            // through its while condition instead of throwing.
            await Task.Delay(TimeSpan.FromMinutes(5), parar).ContinueWith(_ => { });
        }
    }

    public void Uma()
    {
        // An unreadable value or 0 turns off the size limit; only low free space triggers deletion
        // then.
        double limite = double.TryParse(
            _banco.Config("disco_limite_gb", "0"), out var n) ? n : 0;

        // Apagando em lote: cada volta recaptura o estado do disco.
        for (int volta = 0; volta < 200; volta++)
        {
            // Size comes from the bytes recorded in the database, not from scanning the disk.
            double totalGb = _banco.BytesTotais() / (1024.0 * 1024 * 1024);
            double livreGb = EspacoLivreGb();

            bool porLimite = limite > 0 && totalGb > limite;
            // -1 from EspacoLivreGb means unknown and turns this trigger off.
            bool porFalta = livreGb >= 0 && livreGb < LivreMinimoGb;
            if (!porLimite && !porFalta)
                return;

            // At most 200 rounds of 20, so 4000 trechos per call; anything left waits for the next
            // cycle.
            var velhos = _banco.MaisAntigos(20).ToList();
            if (velhos.Count == 0)
            {
                if (porFalta)
                    _log.LogError("o disco tem só {Livre:F1} GB livres e não há mais " +
                                  "gravação para apagar — a gravação vai parar", livreGb);
                return;
            }

            foreach (var t in velhos)
            {
                try
                {
                    var arq = _pastas.Completo(t.Arquivo);
                    if (File.Exists(arq)) File.Delete(arq);
                }
                catch (Exception e)
                {
                    _log.LogWarning("não consegui apagar {Arquivo}: {Erro}", t.Arquivo, e.Message);
                }
                // The row is removed even when the file delete failed, so the same trecho is not
                // picked again in every round.
                _banco.EsquecerTrecho(t.Id);
            }

            // Logged only in the first round, with the state before any deletion.
            if (volta == 0)
                _log.LogInformation("faxina: {Usado:F1} GB usados, {Livre:F1} GB livres no disco",
                                    totalGb, livreGb);
        }
    }

    /// <summary>Apaga as pastas de dia que ficaram vazias.</summary>
    public void RecolherPastas()
    {
        foreach (var camDir in Directory.GetDirectories(_pastas.Gravacoes))
            foreach (var diaDir in Directory.GetDirectories(camDir))
            {
                try
                {
                    // Only empty day folders are removed; a folder still holding files stays.
                    if (Directory.GetFileSystemEntries(diaDir).Length == 0)
                        Directory.Delete(diaDir);
                }
                catch { /* em uso, deixa */ }
            }
    }

    private double EspacoLivreGb()
    {
        try
        {
            // Free space is measured on the drive that holds the recordings folder.
            var raiz = Path.GetPathRoot(Path.GetFullPath(_pastas.Gravacoes));
            if (string.IsNullOrEmpty(raiz)) return -1;
            return new DriveInfo(raiz).AvailableFreeSpace / (1024.0 * 1024 * 1024);
        }
        catch
        {
            return -1;
        }
    }
}

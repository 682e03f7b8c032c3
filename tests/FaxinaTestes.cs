/*
 * Checks that the Faxina hosted service, on its startup pass, deletes the oldest segments until
 * usage fits the disk limit and removes the emptied day folder. The test writes 45 one-byte files
 * whose database size is 1 GiB each, sets a 10 GB limit, restarts the service and polls until the
 * old day's folder is gone.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DorveNix.Testes;

[Collection("hospedeiro")]
public sealed class FaxinaTestes(Hospedeiro h)
{
    [Fact]
    public async Task Ao_comecar_apaga_os_mais_antigos_ate_caber_e_recolhe_a_pasta_vazia()
    {
        // 40 trechos de 1 GB (de conta) num dia, 5 no seguinte: com 10 GB de limite, duas levas de 20
        var id = await h.NovaCamera();
        var (velho, novo) = (new DateTime(2001, 1, 1), new DateTime(2001, 1, 2));
        for (var i = 0; i < 45; i++)
        {
            // Indices 0–39 fall on the older day at minutes 0–39, and 40–44 fall on the newer day
            // at minutes 40–44, so the oldest survivor starts at minute 40.
            var quando = (i < 40 ? velho : novo).AddMinutes(i);
            var arquivo = Path.Combine(h.Pastas.Dia(id, quando), $"{quando:yyyy-MM-dd_HH-mm-ss}.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            File.WriteAllText(arquivo, "x");
            h.Banco.Anotar(id, h.Pastas.Relativo(arquivo), quando, quando.AddMinutes(1), 1L << 30);
        }
        h.Banco.Guardar("disco_limite_gb", "10");

        // a primeira passada é a do começo: para e começa a faxina do programa
        var faxina = h.Fabrica.Services.GetServices<IHostedService>().OfType<Faxina>().Single();
        // Stopping and starting again reruns the startup pass with the 10 GB limit just stored.
        await faxina.StopAsync(default);
        await faxina.StartAsync(default);
        // Polls up to 100 × 100 ms, about 10 seconds.
        for (var i = 0; i < 100 && Directory.Exists(h.Pastas.Dia(id, velho)); i++) await Task.Delay(100);
        // Resets the limit before asserting, so a failure can't leave the 10 GB limit for other
        // tests sharing the app.
        h.Banco.Guardar("disco_limite_gb", "0");

        Assert.False(Directory.Exists(h.Pastas.Dia(id, velho)));
        Assert.Equal(5, Directory.GetFiles(h.Pastas.Dia(id, novo)).Length);
        Assert.Equal((novo.AddMinutes(40), 5L), (h.Banco.Periodo(id).De, h.Banco.Periodo(id).Quantos));
    }
}

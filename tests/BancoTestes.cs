/*
 * Event and deletion tests that write rows straight into the database, then check them through the
 * API. Event queries should filter by camera and time range and list newest first. Deleting a
 * camera should remove its segments and events and lower the reported disk usage.
 */
namespace DorveNix.Testes;

[Collection("hospedeiro")]
public sealed class BancoTestes(Hospedeiro h)
{
    [Fact]
    public async Task Eventos_da_camera_no_intervalo_mais_novo_primeiro()
    {
        var id = await h.NovaCamera();
        var outra = await h.NovaCamera();
        // Two events fall inside the queried day and one falls the night before; the other
        // camera's event is inside the range but must not appear.
        h.Banco.Marcar(id, new DateTime(2026, 5, 1, 9, 0, 0), null);
        h.Banco.Marcar(id, new DateTime(2026, 5, 1, 15, 0, 0), new DateTime(2026, 5, 1, 15, 1, 0));
        h.Banco.Marcar(id, new DateTime(2026, 4, 30, 23, 0, 0), null);
        h.Banco.Marcar(outra, new DateTime(2026, 5, 1, 10, 0, 0), null);

        var eventos = (await h.Json($"/api/cameras/{id}/eventos?de=2026-05-01T00:00:00&ate=2026-05-02T00:00:00")).EnumerateArray().ToList();
        // Newest first, with quando serialized without an offset.
        Assert.Equal(["2026-05-01T15:00:00", "2026-05-01T09:00:00"], eventos.Select(e => e.GetProperty("quando").GetString()));
        Assert.All(eventos, e => Assert.Equal(id, e.GetProperty("cameraId").GetInt64()));
    }

    [Fact]
    public async Task Apagar_camera_leva_trechos_e_eventos()
    {
        var id = await h.NovaCamera();
        // 2L << 30 records 2 GiB, so usage must drop by at least 2 after the delete.
        h.Banco.Anotar(id, "grande.mp4", DateTime.Now, DateTime.Now, 2L << 30);
        h.Banco.Marcar(id, DateTime.Now, null);
        var antes = (await h.Json("/api/estado")).GetProperty("usadoGb").GetDouble();

        (await h.Cliente.DeleteAsync($"/api/cameras/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(0, h.Banco.Periodo(id).Quantos);
        Assert.Empty(h.Banco.Eventos(id, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1)));
        Assert.True((await h.Json("/api/estado")).GetProperty("usadoGb").GetDouble() <= antes - 2);
    }
}

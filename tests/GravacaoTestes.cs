/*
 * End-to-end recording and live tests against the fixture's test camera. EsperarTrecho polls
 * today's segments until the first one appears. The tests then fetch it as MP4, check that turning
 * recording off stops new segments, and check that the live HLS playlist and its segments are
 * served with path checks.
 */
using System.Net;
using System.Net.Http.Json;

namespace DorveNix.Testes;

/// <summary>Gravação e ao vivo de verdade: o ffmpeg do Debian contra a câmera de teste.</summary>
[Collection("hospedeiro")]
public sealed class GravacaoTestes(Hospedeiro h)
{
    private async Task<List<long>> Trechos(long id)
    {
        var hoje = DateTime.Today;
        // Asks for the whole of today, so any segment recorded since the test began is listed.
        var lista = await h.Json($"/api/cameras/{id}/trechos?de={hoje:s}&ate={hoje.AddDays(1):s}");
        return lista.EnumerateArray().Select(t => t.GetProperty("id").GetInt64()).ToList();
    }

    private async Task<List<long>> EsperarTrecho(long id)
    {
        // Polls once a second, up to 60 times.
        for (var i = 0; i < 60; i++)
        {
            var trechos = await Trechos(id);
            if (trechos.Count > 0) return trechos;
            await Task.Delay(1000);
        }
        throw new TimeoutException("nenhum trecho em 60 s");
    }

    [Fact]
    public async Task Grava_trechos_que_tocam_em_video()
    {
        // Five-second segments make the first one appear quickly.
        await h.Cliente.PostAsJsonAsync("/api/config", new { chave = "trecho_segundos", valor = "5" });
        var id = await h.NovaCamera(gravando: true);
        var trecho = (await EsperarTrecho(id))[0];

        var mp4 = await h.Cliente.GetByteArrayAsync($"/video/{id}/{trecho}");
        // Bytes 4–7 of an MP4 file hold the ftyp box type.
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
        var c = (await h.Json("/api/cameras")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == id);
        Assert.True(c.GetProperty("trechos").GetInt64() >= 1);
        Assert.True(Directory.Exists(h.Pastas.Dia(id, DateTime.Today)));
        // Deleting the camera stops its recording for the tests that follow.
        await h.Cliente.DeleteAsync($"/api/cameras/{id}");
    }

    [Fact]
    public async Task Desligada_para_de_gravar()
    {
        await h.Cliente.PostAsJsonAsync("/api/config", new { chave = "trecho_segundos", valor = "5" });
        var id = await h.NovaCamera(gravando: true);
        await EsperarTrecho(id);

        (await h.Cliente.PostAsJsonAsync($"/api/cameras/{id}", new { nome = "Teste", gravando = false })).EnsureSuccessStatusCode();
        // The pause lets a segment already in progress finish and be recorded before the baseline
        // is taken.
        await Task.Delay(5000);
        var antes = await Trechos(id);
        // Eight seconds is longer than one five-second segment, so any further recording would
        // show up in the list.
        await Task.Delay(8000);
        Assert.Equal(antes, await Trechos(id));
    }

    [Fact]
    public async Task Ao_vivo_em_hls()
    {
        var id = await h.NovaCamera();
        var lista = await h.Cliente.GetStringAsync($"/aovivo/{id}/stream.m3u8");
        Assert.StartsWith("#EXTM3U", lista);
        // The segment name is taken as it appears in the playlist, relative to the camera's live
        // path.
        var ts = lista.Split('\n').First(l => l.EndsWith(".ts"));
        Assert.Equal("video/mp2t", (await h.Cliente.GetAsync($"/aovivo/{id}/{ts}")).Content.Headers.ContentType!.MediaType);

        // A name starting with ".." is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Cliente.GetAsync($"/aovivo/{id}/..stream.m3u8")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Cliente.GetAsync("/aovivo/99999/stream.m3u8")).StatusCode);
    }
}

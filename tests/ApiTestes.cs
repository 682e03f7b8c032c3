/*
 * Integration tests that drive the shared Hospedeiro app over HTTP. They cover the password gate,
 * cookie access, settings and status, camera create/edit/delete, segment queries by time range,
 * video serving with byte ranges, and the single-instance guard. Tests set up or check state
 * directly through h.Banco and h.Pastas, then compare it with what the endpoints return. Every
 * class in the collection shares one app and database, so lookups filter by the camera id each
 * test created.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorveNix.Testes;

[Collection("hospedeiro")]
public sealed class ApiTestes(Hospedeiro h)
{
    [Fact]
    public async Task Porta_cria_a_primeira_senha_e_depois_confere()
    {
        h.Banco.Guardar("senha", "");   // de volta ao primeiro uso
        // With the stored password emptied, the gate is expected to report that a password is
        // being created.
        Assert.True((await h.Anonimo.GetFromJsonAsync<JsonElement>("/api/porta")).GetProperty("criando").GetBoolean());
        // A five-character value is refused with 400 while creating, so creation enforces some
        // minimum length.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Anonimo.PostAsJsonAsync("/api/porta", new { valor = "curta" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await h.Anonimo.PostAsJsonAsync("/api/porta", new { valor = Hospedeiro.Senha })).StatusCode);

        // The accepted value became the password, so the gate now checks instead of creating.
        Assert.False((await h.Anonimo.GetFromJsonAsync<JsonElement>("/api/porta")).GetProperty("criando").GetBoolean());
        var errada = await h.Anonimo.PostAsJsonAsync("/api/porta", new { valor = "outra-senha" });
        // Only the error text is checked here, not the status code.
        Assert.Equal("senha incorreta", (await errada.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("erro").GetString());
        var certa = await h.Anonimo.PostAsJsonAsync("/api/porta", new { valor = Hospedeiro.Senha });
        // Only the token's shape is checked (it contains a dot); the fixture's Cliente already
        // carries a valid one.
        Assert.Contains(".", (await certa.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
    }

    [Fact]
    public async Task Sem_o_cookie_so_passa_o_que_e_publico()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Anonimo.GetAsync("/api/cameras")).StatusCode);
        var falso = new HttpRequestMessage(HttpMethod.Get, "/api/cameras");
        // The cookie has the right name but a made-up value, so the server must validate the
        // value, not just its presence.
        falso.Headers.Add("Cookie", "britelio=9999999999.AAAA");
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Anonimo.SendAsync(falso)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await h.Cliente.GetAsync("/api/cameras")).StatusCode);
    }

    [Fact]
    public async Task Estado_e_config()
    {
        // An empty password through the config endpoint is refused, so the password can't be
        // cleared this way.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Cliente.PostAsJsonAsync("/api/config", new { chave = "senha", valor = "" })).StatusCode);
        // Each pair must succeed; the last one is then read back from the database to prove config
        // writes persist.
        foreach (var (chave, valor) in new[] { ("disco_limite_gb", "0"), ("plano", "nuvem"), ("trecho_segundos", "5") })
            (await h.Cliente.PostAsJsonAsync("/api/config", new { chave, valor })).EnsureSuccessStatusCode();
        Assert.Equal("5", h.Banco.Config("trecho_segundos", ""));

        var e = await h.Json("/api/estado");
        // This needs ffmpeg installed on the test machine, since status reports its version line.
        Assert.StartsWith("ffmpeg version", e.GetProperty("ffmpeg").GetString());
        Assert.Equal("nuvem", e.GetProperty("plano").GetString());
        // The limit comes back as the stored string, not a number.
        Assert.Equal("0", e.GetProperty("limiteGb").GetString());
        Assert.True(e.GetProperty("livreGb").GetDouble() > 0);
        Assert.Equal(h.Pastas.Gravacoes, e.GetProperty("pasta").GetString());
        // The camera count must match the list length, which includes cameras left by other tests.
        Assert.Equal((await h.Json("/api/cameras")).GetArrayLength(), e.GetProperty("cameras").GetInt32());
    }

    [Fact]
    public async Task Cameras_adicionar_editar_apagar()
    {
        // A stream address with an http scheme is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Cliente.PostAsJsonAsync("/api/cameras", new { rtsp = "http://127.0.0.1/cam" })).StatusCode);
        var id = await h.NovaCamera();
        var c = (await h.Json("/api/cameras")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == id);
        // The ip field is expected to be the host part of Hospedeiro.Rtsp, derived from the
        // address.
        Assert.Equal("127.0.0.1", c.GetProperty("ip").GetString());
        Assert.Equal(0, c.GetProperty("trechos").GetInt64());

        Assert.Equal(HttpStatusCode.NotFound, (await h.Cliente.PostAsJsonAsync("/api/cameras/99999", new { nome = "x" })).StatusCode);
        (await h.Cliente.PostAsJsonAsync($"/api/cameras/{id}", new { nome = "Portão", gravando = false })).EnsureSuccessStatusCode();
        Assert.Equal("Portão", h.Banco.CameraPor(id)!.Nome);

        // The folder is created so that deleting with apagarVideo=true has something to remove,
        // which is checked below.
        Directory.CreateDirectory(h.Pastas.Camera(id));
        Assert.Equal(HttpStatusCode.NotFound, (await h.Cliente.DeleteAsync("/api/cameras/99999")).StatusCode);
        (await h.Cliente.DeleteAsync($"/api/cameras/{id}?apagarVideo=true")).EnsureSuccessStatusCode();
        Assert.Null(h.Banco.CameraPor(id));
        Assert.False(Directory.Exists(h.Pastas.Camera(id)));
    }

    [Fact]
    public async Task Trechos_no_intervalo()
    {
        var id = await h.NovaCamera();
        // One segment falls late on the previous evening, outside the queried day; the other falls
        // inside it.
        h.Banco.Anotar(id, "ontem.mp4", new DateTime(2026, 3, 1, 23, 0, 0), new DateTime(2026, 3, 1, 23, 5, 0), 10);
        h.Banco.Anotar(id, "hoje.mp4", new DateTime(2026, 3, 2, 10, 0, 0), new DateTime(2026, 3, 2, 10, 5, 0), 10);

        // A range whose start equals its end is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Cliente.GetAsync($"/api/cameras/{id}/trechos?de=2026-03-02T00:00:00&ate=2026-03-02T00:00:00")).StatusCode);
        // A span of 48 hours plus one second is refused while a 24-hour span is accepted, so some
        // maximum span lies between them.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Cliente.GetAsync($"/api/cameras/{id}/trechos?de=2026-03-01T00:00:00&ate=2026-03-03T00:00:01")).StatusCode);
        var t = (await h.Json($"/api/cameras/{id}/trechos?de=2026-03-02T00:00:00&ate=2026-03-03T00:00:00")).EnumerateArray().Single();
        // Seconds come from start to end (10:00 to 10:05 = 300), not from the size value of 10.
        Assert.Equal(300, t.GetProperty("segundos").GetDouble());
    }

    [Fact]
    public async Task Video_inteiro_e_por_pedaco()
    {
        var id = await h.NovaCamera();
        // The second camera checks that a segment id only resolves under its own camera.
        var outra = await h.NovaCamera();
        var arquivo = Path.Combine(h.Pastas.Dia(id, DateTime.Today), "video.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        // Byte i holds i mod 256, so the byte at offset 100 is 100 and reveals where a range
        // response starts.
        File.WriteAllBytes(arquivo, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        h.Banco.Anotar(id, h.Pastas.Relativo(arquivo), DateTime.Now, DateTime.Now, 1000);
        // This row points at a file that doesn't exist.
        h.Banco.Anotar(id, "sumiu.mp4", DateTime.Now, DateTime.Now, 1000);
        var trechos = h.Banco.Trechos(id, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).ToList();
        var (existe, sumiu) = (trechos.Single(t => t.Arquivo.EndsWith("video.mp4")).Id, trechos.Single(t => t.Arquivo == "sumiu.mp4").Id);

        Assert.Equal(1000, (await h.Cliente.GetByteArrayAsync($"/video/{id}/{existe}")).Length);
        var pedaco = new HttpRequestMessage(HttpMethod.Get, $"/video/{id}/{existe}");
        // The range 100–199 is inclusive, so the server should return bytes from offset 100 with
        // status 206.
        pedaco.Headers.Range = new(100, 199);
        var r = await h.Cliente.SendAsync(pedaco);
        Assert.Equal(HttpStatusCode.PartialContent, r.StatusCode);
        Assert.Equal(100, (await r.Content.ReadAsByteArrayAsync())[0]);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Cliente.GetAsync($"/video/{outra}/{existe}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Cliente.GetAsync($"/video/{id}/{sumiu}")).StatusCode);
    }

    [Fact]
    public void Segundo_na_mesma_pasta_sai_com_1()
    {
        // Starts a second copy of the app from the test output folder while the fixture's copy is
        // running there, and expects it to exit with code 1 and a message on stderr.
        var p = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Britelio.dll") }, RedirectStandardError = true })!;
        // Stderr is read to the end before WaitForExit so a full pipe buffer can't block the
        // child.
        var erro = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("já está rodando", erro);
    }
}

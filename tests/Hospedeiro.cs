/*
 * One fixture shared by every test class in the "hospedeiro" collection. It clears the dados,
 * gravacoes and aovivo folders, starts the Python test camera and boots the app in process. It
 * then logs in on the fresh database, which creates the password, and keeps an anonymous client
 * plus one carrying the session cookie. Banco and Pastas are resolved from the app's service
 * container on each access.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DorveNix.Testes;

/// <summary>
/// O rodando.lock deixa um Program só por pasta: todos os testes dividem este,
/// que começa de um dados/ vazio, e a câmera de teste (stubs/camera.py).
/// </summary>
public sealed class Hospedeiro : IDisposable
{
    public const string Senha = "senha-de-teste";
    public const string Rtsp = "rtsp://127.0.0.1:18554/cam";

    public readonly WebApplicationFactory<Program> Fabrica;
    public readonly HttpClient Anonimo;
    public readonly HttpClient Cliente;
    private readonly Process _camera;

    public Banco Banco => Fabrica.Services.GetRequiredService<Banco>();
    public Pastas Pastas => Fabrica.Services.GetRequiredService<Pastas>();

    public Hospedeiro()
    {
        // The folders are deleted before the app starts so it begins with no data.
        foreach (var pasta in new[] { "dados", "gravacoes", "aovivo" })
            if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, pasta)))
                Directory.Delete(Path.Combine(AppContext.BaseDirectory, pasta), true);

        var raiz = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(raiz.FullName, "stubs", "camera.py"))) raiz = raiz.Parent!;
        // The port argument must match the port in Rtsp.
        _camera = Process.Start(new ProcessStartInfo("/usr/bin/python3") { ArgumentList = { Path.Combine(raiz.FullName, "stubs", "camera.py"), "18554" }, RedirectStandardOutput = true })!;
        _camera.StandardOutput.ReadLine();   // pronta quando diz o endereço

        // Creating the first client starts the app.
        Fabrica = new WebApplicationFactory<Program>();
        Anonimo = Fabrica.CreateClient();
        // The constructor can't await, so it blocks on Result; on the empty database this first
        // POST sets the password.
        var resposta = Anonimo.PostAsJsonAsync("/api/porta", new { valor = Senha }).Result;
        var token = resposta.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("token").GetString();
        Cliente = Fabrica.CreateClient();
        // Every request from Cliente sends the token as the britelio cookie.
        Cliente.DefaultRequestHeaders.Add("Cookie", "britelio=" + token);
    }

    public async Task<JsonElement> Json(string caminho) => await Cliente.GetFromJsonAsync<JsonElement>(caminho);

    public async Task<long> NovaCamera(bool gravando = false)
    {
        var r = await Cliente.PostAsJsonAsync("/api/cameras", new { nome = "Teste", rtsp = Rtsp, gravando });
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    public void Dispose()
    {
        // The app is stopped before the camera, so recording processes lose their source only
        // after shutdown.
        Fabrica.Dispose();
        _camera.Kill();
    }
}

/// <summary>
/// Test classes join the fixture by this collection name.
/// </summary>
[CollectionDefinition("hospedeiro")]
public sealed class ColecaoHospedeiro : ICollectionFixture<Hospedeiro> { }

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Console;
using DorveNix;

// Dois mundos na mesma porta: a API (os botões, o que pensa) e o que toca
// na tela HTML — os botões chamam a API por baixo, e ninguém fica esperto.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
    WebRootPath = Path.Combine(AppContext.BaseDirectory, "www"),
});
var pastas = new Pastas();
// The FileShare.None handle is the single-instance guard: a second process opening the same lock
// file in this data folder gets an IOException. The handle is held until app.Run returns.
FileStream? trava = null;
try { trava = new FileStream(Path.Combine(pastas.Dados, "rodando.lock"),
    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
catch (IOException)
{
    // Já tem um aberto nesta pasta — dois iam brigar na mesma porta e no
    // mesmo disco. Melhor dizer isto do que sair sem explicação.
    var aberta = Environment.GetEnvironmentVariable("BRITELIO_PORTA") ?? "8090";
    Console.Error.WriteLine(
        $"O Britelio NVR já está rodando nesta pasta.\nAbra http://localhost:{aberta} — ele está lá.");
    return 1;
}
var banco = new Banco(pastas.Banco);
builder.Services.AddSingleton(pastas);
builder.Services.AddSingleton(banco);
builder.Services.AddSingleton<AoVivo>();
builder.Services.AddHostedService<Gravador>();
builder.Services.AddHostedService<Faxina>();

var porta = int.TryParse(Environment.GetEnvironmentVariable("BRITELIO_PORTA"), out var p) ? p : 8090;
builder.WebHost.UseUrls($"http://0.0.0.0:{porta}");
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });

var app = builder.Build();

// Entrada por token: um segredo guardado no banco vale para reiniciar e
// religar o computador. Entrar uma vez vale por 30 dias.
var segredo = banco.Config("segredo", "");
if (segredo == "")
{
    segredo = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    banco.Guardar("segredo", segredo);
}
bool TokenOk(string? t)
{
    if (string.IsNullOrWhiteSpace(t)) return false;
    var partes = t.Split('.');
    if (partes.Length != 2 || !long.TryParse(partes[0], out var valeAte)) return false;
    if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > valeAte) return false;
    // The key is the stored secret, so tokens survive restarts. Replacing the "segredo" value in
    // the database invalidates every token issued so far.
    using var h = new HMACSHA256(Convert.FromBase64String(segredo));
    var esperado = h.ComputeHash(Encoding.UTF8.GetBytes(partes[0]));
    // A signature that isn't valid base64 throws, and the catch turns that into a rejection.
    // FixedTimeEquals also returns false when the lengths differ.
    try { return CryptographicOperations.FixedTimeEquals(esperado, Convert.FromBase64String(partes[1])); }
    catch { return false; }
}
string NovoToken()
{
    // A token reads "<expiry in Unix seconds>.<signature>". The signature is a 32-byte
    // HMAC-SHA256, which is 44 base64 characters, and it signs only the expiry text.
    var valeAte = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
    using var h = new HMACSHA256(Convert.FromBase64String(segredo));
    var assinatura = h.ComputeHash(Encoding.UTF8.GetBytes(valeAte.ToString()));
    return $"{valeAte}.{Convert.ToBase64String(assinatura)}";
}

// This is registered before the static files and endpoints, so it gates all of them except the
// public paths listed below.
app.Use(async (ctx, proximo) =>
{
    var caminho = ctx.Request.Path.Value ?? "";
    var publico = caminho == "/" || caminho == "/index.html" ||
                  caminho == "/app.css" || caminho == "/app.js" ||
                  caminho == "/hls.js" || caminho == "/favicon.ico" ||
                  caminho.StartsWith("/api/porta"); // ver se já tem senha, ou criar a primeira
    if (!publico && !TokenOk(ctx.Request.Cookies["britelio"]))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { erro = "entre primeiro" });
        return;
    }
    await proximo();
});

// A API. Plugin (Home Assistant, painel da placa, sistema de outra pessoa)
// não é um segundo produto: é quem bate nestes caminhos em vez de usar a tela.
app.MapGet("/api/porta", () => Results.Ok(new { criando = banco.Config("senha", "") == "" }));
app.MapPost("/api/porta", (Senha s) =>
{
    var guardada = banco.Config("senha", "");
    // An empty stored password means first run: this request sets the password. After that,
    // requests only check it. The six-character minimum applies only here.
    if (guardada == "")
    {
        if ((s.Valor ?? "").Length < 6) return Results.BadRequest(new { erro = "escolha uma senha de ao menos 6 caracteres" });
        banco.Guardar("senha", Hash(s.Valor));
    }
    else if (!ConfereSenha(s.Valor ?? "", guardada))
        return Results.BadRequest(new { erro = "senha incorreta" });
    return Results.Ok(new { token = NovoToken() });
});

app.MapGet("/api/estado", () =>
{
    var cameras = banco.Cameras().ToList();
    double livreGb = -1;
    try
    {
        var raiz = Path.GetPathRoot(Path.GetFullPath(pastas.Gravacoes));
        // 1_073_741_824 is 2^30 bytes per GB. livreGb stays -1 when the drive can't be read, and
        // the page receives that as-is.
        if (!string.IsNullOrEmpty(raiz)) livreGb = new DriveInfo(raiz).AvailableFreeSpace / 1_073_741_824.0;
    }
    catch { /* disco desconhecido: o Britelio não trava por isso */ }
    return Results.Ok(new
    {
        ffmpeg = pastas.VersaoFFmpeg(),
        cameras = cameras.Count,
        gravando = cameras.Count(c => c.Gravando),
        usadoGb = Math.Round(banco.BytesTotais() / 1_073_741_824.0, 2),
        livreGb = Math.Round(livreGb, 1),
        limiteGb = banco.Config("disco_limite_gb", "0"),
        plano = banco.Config("plano", "local"),
        pasta = pastas.Gravacoes,
    });
});

app.MapPost("/api/config", (ConfigNova c) =>
{
    // Only these three keys are writable from the API, so other settings, such as the secret and
    // the password, can't be overwritten through here.
    if (c.Chave is not ("disco_limite_gb" or "plano" or "trecho_segundos")) return Results.BadRequest(new { erro = "não sei guardar isso" });
    banco.Guardar(c.Chave, c.Valor ?? "");
    return Results.Ok(new { ok = true });
});

app.MapGet("/api/cameras", () => Results.Ok(banco.Cameras().Select(c =>
{
    var (comeca, termina, bytes, trechos) = banco.Periodo(c.Id);
    return new
    {
        id = c.Id, nome = c.Nome, ip = c.Ip, fabricante = c.Fabricante, modelo = c.Modelo, gravando = c.Gravando,
        comeca, termina, trechos, usadoGb = Math.Round(bytes / 1_073_741_824.0, 2),
    };
})));
app.MapPost("/api/cameras", (Camera nova) =>
{
    if (string.IsNullOrWhiteSpace(nova.Rtsp) || !nova.Rtsp.StartsWith("rtsp://"))
        return Results.BadRequest(new { erro = "o endereço precisa começar com rtsp://" });
    // The default name is chosen before the IP is derived, so a body without a name or IP gets the
    // plain "Câmera".
    if (string.IsNullOrWhiteSpace(nova.Nome))
        nova.Nome = string.IsNullOrEmpty(nova.Ip) ? "Câmera" : "Câmera " + nova.Ip;
    if (string.IsNullOrWhiteSpace(nova.Ip))
        nova.Ip = Regex.Match(nova.Rtsp, @"rtsp://(?:[^@/]*@)?([^:/]+)").Groups[1].Value;
    return Results.Ok(new { id = banco.GravarCamera(nova) });
});
app.MapPost("/api/cameras/{id:long}", (long id, Camera d) =>
{
    var c = banco.CameraPor(id);
    if (c == null) return Results.NotFound(new { erro = "câmera não encontrada" });
    // Name and recording flag are always replaced, even when the body leaves them out. RTSP
    // changes only when one is sent, and the IP is never changed here.
    c.Nome = d.Nome;
    c.Gravando = d.Gravando;
    if (!string.IsNullOrWhiteSpace(d.Rtsp)) c.Rtsp = d.Rtsp;
    banco.GravarCamera(c);
    return Results.Ok(new { ok = true });
});
app.MapDelete("/api/cameras/{id:long}", (long id, bool apagarVideo = false) =>
{
    if (banco.CameraPor(id) == null) return Results.NotFound(new { erro = "câmera não encontrada" });
    banco.ApagarCamera(id);
    // The folder is deleted after the database row and on a best-effort basis. A failure still
    // reports ok.
    if (apagarVideo) try { Directory.Delete(pastas.Camera(id), true); } catch { }
    return Results.Ok(new { ok = true, apagarVideo });
});
app.MapGet("/api/cameras/{id:long}/trechos", (long id, DateTime de, DateTime ate) =>
{
    if (ate <= de) return Results.BadRequest(new { erro = "intervalo vazio" });
    if (ate - de > TimeSpan.FromDays(2)) return Results.BadRequest(new { erro = "peça no máximo dois dias por vez" });
    return Results.Ok(banco.Trechos(id, de, ate).Select(t => new { id = t.Id, comeca = t.Comeca, termina = t.Termina, segundos = Math.Round((t.Termina - t.Comeca).TotalSeconds, 1), gb = Math.Round(t.Bytes / 1_073_741_824.0, 4) }));
});
app.MapGet("/api/cameras/{id:long}/eventos", (long id, DateTime de, DateTime ate) =>
    Results.Ok(banco.Eventos(id, de, ate)));

// O vídeo. Arquivo inteiro, com pulo (Range) — é ele que faz o botão de baixar
// e o player conseguirem puxar um trecho sem baixar a tarde de graça.
app.MapGet("/video/{cameraId:long}/{trechoId:long}", (long cameraId, long trechoId) =>
{
    var t = banco.TrechoPor(cameraId, trechoId);
    if (t == null) return Results.NotFound();
    var arq = pastas.Completo(t.Arquivo);
    if (!File.Exists(arq)) return Results.NotFound();
    return Results.File(arq, "video/mp4", enableRangeProcessing: true);
});

// O ao vivo. Mantém uma câmera aberta enquanto alguém está na programação —
// os arquivos aparecem numa pasta, o player lê, e ninguém precisa falar com o FFmpeg.
app.MapGet("/aovivo/{id:long}/{arquivo}", async (long id, string arquivo, AoVivo vivo, HttpContext ctx) =>
{
    // Rejecting ".." and separators keeps the path inside this camera's live folder.
    if (arquivo.Contains("..") || arquivo.Contains('/') || arquivo.Contains('\\')) return Results.BadRequest();
    // Only the playlist request opens the camera. Segment requests just serve files already
    // written.
    if (arquivo.EndsWith(".m3u8")) // quem pede o índice é o player: é daqui que a câmera é aberta
        if (!await vivo.Pedir(id, ctx.RequestAborted)) return Results.NotFound(new { erro = "não consegui abrir esta câmera" });

    var arq = Path.Combine(vivo.Pasta(id), arquivo);
    if (!File.Exists(arq)) return Results.NotFound();
    var tipo = arquivo.EndsWith(".m3u8") ? "application/vnd.apple.mpegurl" : "video/mp2t";
    // The live playlist and segments are rewritten in place, so caching them would replay old
    // video.
    ctx.Response.Headers.CacheControl = "no-store";
    return Results.File(arq, tipo);
});

// index.html aqui mesmo: quem lembra "/" sabe onde está.
app.UseDefaultFiles();
app.UseStaticFiles();

app.Logger.LogInformation("Britelio NVR em http://localhost:{Porta}", porta);
app.Logger.LogInformation("FFmpeg: {V}", pastas.VersaoFFmpeg() ?? "NÃO ENCONTRADO");
app.Run();
trava!.Dispose();
return 0;

// A senha nunca fica guardada, só uma conta dela (sal + 210 mil voltas do
// SHA-256). Olhar o banco não diz a senha — e a conta é a mesma em Linux e Windows.
static string Hash(string senha)
{
    var sal = RandomNumberGenerator.GetBytes(16);
    // A 16-byte salt and 32-byte output are stored as "salt.hash", base64 24 + 1 + 44 characters.
    var conta = Rfc2898DeriveBytes.Pbkdf2(senha, sal, 210_000, HashAlgorithmName.SHA256, 32);
    return Convert.ToBase64String(sal) + "." + Convert.ToBase64String(conta);
}
static bool ConfereSenha(string senha, string guardado)
{
    // This reads the "salt.hash" layout that Hash writes. The iteration count must match Hash, or
    // no password will verify.
    var partes = guardado.Split('.');
    if (partes.Length != 2) return false;
    var sal = Convert.FromBase64String(partes[0]);
    var certa = Convert.FromBase64String(partes[1]);
    var conta = Rfc2898DeriveBytes.Pbkdf2(senha, sal, 210_000, HashAlgorithmName.SHA256, 32);
    return CryptographicOperations.FixedTimeEquals(conta, certa);
}

// Formato de fio que o navegador e os plugins usam.
record Senha(string Valor);
record ConfigNova(string Chave, string Valor);

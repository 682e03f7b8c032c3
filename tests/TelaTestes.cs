/*
 * Checks that the page and its static files load without a cookie, and that the page links app.js.
 */
using System.Net;

namespace DorveNix.Testes;

[Collection("hospedeiro")]
public sealed class TelaTestes(Hospedeiro h)
{
    [Fact]
    public async Task A_tela_abre_sem_entrar()
    {
        foreach (var caminho in new[] { "/", "/app.js", "/app.css", "/hls.js" })
            Assert.Equal(HttpStatusCode.OK, (await h.Anonimo.GetAsync(caminho)).StatusCode);
        Assert.Contains("/app.js", await h.Anonimo.GetStringAsync("/"));
    }
}

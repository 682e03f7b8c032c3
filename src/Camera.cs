namespace DorveNix;

public sealed class Camera
{
    public long Id { get; set; }
    public string Nome { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Porta { get; set; } = 80;
    public string Usuario { get; set; } = "";
    public string Senha { get; set; } = "";

    /// <summary>
    /// A mainstream, que o ffmpeg copia sem redecodificar.
    /// </summary>
    public string Rtsp { get; set; } = "";

    public string Fabricante { get; set; } = "";
    public string Modelo { get; set; } = "";
    public bool Gravando { get; set; } = true;

    /// <summary>
    /// A URL com usuário e senha no endereço do RTSP — como o ffmpeg espera.
    /// Os caracteres de URL têm de sair escapados: uma senha com @ ou :
    /// corrompe o parse.
    /// </summary>
    public string Url()
    {
        // With a blank user the address is used as is, and Senha is ignored.
        if (string.IsNullOrWhiteSpace(Usuario)) return Rtsp;
        var u = Uri.EscapeDataString(Usuario);
        var s = Uri.EscapeDataString(Senha);
        return Rtsp.Replace("rtsp://", $"rtsp://{u}:{s}@");
    }
}

public sealed class Trecho
{
    public long Id { get; set; }
    public long CameraId { get; set; }
    public string Arquivo { get; set; } = "";
    public string Inicio { get; set; } = "";
    public string Fim { get; set; } = "";
    public long Bytes { get; set; }

    /// <summary>
    /// Parses the stored text on each access and throws if it is malformed.
    /// </summary>
    public DateTime Comeca => DateTime.Parse(Inicio);
    public DateTime Termina => DateTime.Parse(Fim);
}

public sealed class Evento
{
    public long Id { get; set; }
    public long CameraId { get; set; }
    public string Quando { get; set; } = "";
    public string? Ate { get; set; }
    public string Tipo { get; set; } = "movimento";
    public string? EnviadoEm { get; set; }
}

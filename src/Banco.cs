using Dapper;
using Microsoft.Data.Sqlite;

namespace DorveNix;

/// <summary>
/// O banco guarda o que dá trabalho refazer: as câmeras, cada trecho de
/// vídeo que o gravador terminou e os eventos marcados pelo detector.
/// O vídeo em si fica no disco — guardá-lo no SQLite colocaria todo frame
/// do sistema dentro do arquivo do WAL.
/// </summary>
public sealed class Banco
{
    /// <summary>
    /// Built once here. Each call to Abrir opens a fresh connection from it, and "Foreign
    /// Keys=True" turns on foreign key checks for every one of them.
    /// </summary>
    private readonly string _conexao;

    public Banco(string caminho)
    {
        // o pragma foreign_keys vale só para a conexão que o roda: ligado em todas, o "on delete cascade" funciona
        _conexao = $"Data Source={caminho};Foreign Keys=True";
        // This is a global Dapper setting and affects every query in the process, not just this
        // class.
        DefaultTypeMap.MatchNamesWithUnderscores = true;   // camera_id -> CameraId, enviado_em -> EnviadoEm
        using var c = Abrir();
        // WAL mode is stored in the database file, so setting it once here carries over to the
        // connections opened later.
        c.Execute("pragma journal_mode = wal");
        c.Execute("pragma synchronous = normal");
        c.Execute("pragma foreign_keys = on");
        // Runs at every construction. "if not exists" leaves existing tables as they are, so a
        // column added to a definition here does not reach a database that already has that table.
        c.Execute("""
            create table if not exists cameras (
              id         integer primary key autoincrement,
              nome       text    not null,
              ip         text    not null,
              porta      integer not null default 80,
              usuario    text    not null default '',
              senha      text    not null default '',
              rtsp       text    not null,
              fabricante text    not null default '',
              modelo     text    not null default '',
              gravando   integer not null default 1,
              criada_em  text    not null default (datetime('now','localtime'))
            );

            create table if not exists trechos (
              id        integer primary key autoincrement,
              camera_id integer not null references cameras(id) on delete cascade,
              arquivo   text    not null,
              inicio    text    not null,
              fim       text    not null,
              bytes     integer not null default 0,
              unique (camera_id, arquivo)
            );

            -- A busca é sempre "esta câmera, neste intervalo". O índice segue
            -- essa forma; sem ele, achar as 14h de ontem varre a tabela
            -- inteira, que depois de um mês tem centenas de milhares de linhas.
            create index if not exists ix_trechos on trechos (camera_id, inicio);

            create table if not exists eventos (
              id         integer primary key autoincrement,
              camera_id  integer not null references cameras(id) on delete cascade,
              quando     text    not null,
              ate        text,
              tipo       text    not null default 'movimento',
              enviado_em text
            );
            create index if not exists ix_eventos on eventos (camera_id, quando);

            create table if not exists config (
              chave text primary key,
              valor text not null
            );
            """);
    }

    public SqliteConnection Abrir()
    {
        // The caller owns the open connection and must dispose it; every method below does so with
        // "using".
        var c = new SqliteConnection(_conexao);
        c.Open();
        return c;
    }

    public string Config(string chave, string padrao)
    {
        using var c = Abrir();
        // A missing key gives null and falls back to padrao; a stored empty string is returned as
        // it is.
        return c.ExecuteScalar<string?>("select valor from config where chave = @chave", new { chave }) ?? padrao;
    }

    public void Guardar(string chave, string valor)
    {
        using var c = Abrir();
        // Inserts a new key or overwrites the value of an existing one.
        c.Execute("""
            insert into config (chave, valor) values (@chave, @valor)
            on conflict (chave) do update set valor = excluded.valor
            """, new { chave, valor });
    }

    // --- câmeras ----------------------------------------------------------

    public IEnumerable<Camera> Cameras()
    {
        using var c = Abrir();
        // ToList reads every row before the using disposes the connection; returning Dapper's
        // enumerable directly would leave rows to be read from a closed connection.
        return c.Query<Camera>("select * from cameras order by nome").ToList();
    }

    public Camera? CameraPor(long id)
    {
        using var c = Abrir();
        // id is the primary key, so there is at most one row; a missing camera gives null.
        return c.QuerySingleOrDefault<Camera>("select * from cameras where id = @id", new { id });
    }

    public long GravarCamera(Camera cam)
    {
        using var c = Abrir();
        // Id 0 means a camera not yet saved. The insert and last_insert_rowid run on the same
        // connection, so the new id is the one returned; it is not written back into cam.
        if (cam.Id == 0)
        {
            return c.ExecuteScalar<long>("""
                insert into cameras (nome, ip, porta, usuario, senha, rtsp,
                                     fabricante, modelo, gravando)
                values (@Nome, @Ip, @Porta, @Usuario, @Senha, @Rtsp,
                        @Fabricante, @Modelo, @Gravando);
                select last_insert_rowid();
                """, cam);
        }
        // An Id with no matching row updates nothing and still returns cam.Id.
        c.Execute("""
            update cameras set nome = @Nome, ip = @Ip, porta = @Porta,
                   usuario = @Usuario, senha = @Senha, rtsp = @Rtsp,
                   fabricante = @Fabricante, modelo = @Modelo, gravando = @Gravando
             where id = @Id
            """, cam);
        return cam.Id;
    }

    public void ApagarCamera(long id)
    {
        using var c = Abrir();
        // The on delete cascade also removes this camera's trechos and eventos rows; video files
        // on disk are left untouched.
        c.Execute("delete from cameras where id = @id", new { id });
    }

    // --- trechos ----------------------------------------------------------

    public void Anotar(long cameraId, string arquivo, DateTime inicio, DateTime fim, long bytes)
    {
        using var c = Abrir();
        // Reporting the same file again for the same camera updates only fim and bytes, so the
        // first inicio is kept while a segment grows.
        c.Execute("""
            insert into trechos (camera_id, arquivo, inicio, fim, bytes)
            values (@cameraId, @arquivo, @inicio, @fim, @bytes)
            on conflict (camera_id, arquivo) do update
               set fim = excluded.fim, bytes = excluded.bytes
            """, new
        {
            cameraId,
            arquivo,
            inicio = inicio.ToString("s"),
            fim = fim.ToString("s"),
            bytes
        });
    }

    public IEnumerable<Trecho> Trechos(long cameraId, DateTime de, DateTime ate)
    {
        using var c = Abrir();
        // Overlap test: a segment from 13:58 to 14:03 matches a query from 14:00 to 14:30, because
        // its fim (14:03) is at or after de and its inicio (13:58) is at or before ate.
        return c.Query<Trecho>("""
            select * from trechos
             where camera_id = @cameraId and fim >= @de and inicio <= @ate
             order by inicio
            """, new { cameraId, de = de.ToString("s"), ate = ate.ToString("s") }).ToList();
    }

    public Trecho? TrechoPor(long cameraId, long id)
    {
        using var c = Abrir();
        // Also requires camera_id, so an id that belongs to another camera gives null.
        return c.QuerySingleOrDefault<Trecho>(
            "select * from trechos where id = @id and camera_id = @cameraId",
            new { id, cameraId });
    }

    /// <summary>Do trecho mais antigo ao mais novo no disco.</summary>
    public (DateTime? De, DateTime? Ate, long Bytes, long Quantos) Periodo(long cameraId)
    {
        using var c = Abrir();
        // An aggregate without group by always returns one row. With no trechos, min and max are
        // null, coalesce makes bytes 0 and quantos is 0.
        var linha = c.QuerySingle(
            """
            select min(inicio) as de, max(fim) as ate,
                   coalesce(sum(bytes), 0) as bytes, count(*) as quantos
              from trechos where camera_id = @cameraId
            """, new { cameraId });
        // A null column is not a string, so a camera with no trechos gets null for both ends.
        DateTime? de = linha.de is string a ? DateTime.Parse(a) : null;
        DateTime? ate = linha.ate is string b ? DateTime.Parse(b) : null;
        // SQLite returns integers as Int64, so the casts unbox them directly.
        return (de, ate, (long)linha.bytes, (long)linha.quantos);
    }

    public long BytesTotais()
    {
        using var c = Abrir();
        // Sums bytes across every camera.
        return c.ExecuteScalar<long>("select coalesce(sum(bytes), 0) from trechos");
    }

    public IEnumerable<Trecho> MaisAntigos(int quantos)
    {
        using var c = Abrir();
        // Oldest by inicio across all cameras, up to quantos rows.
        return c.Query<Trecho>(
            "select * from trechos order by inicio limit @quantos", new { quantos }).ToList();
    }

    public void EsquecerTrecho(long id)
    {
        using var c = Abrir();
        // Removes only the row; deleting the file is the caller's job.
        c.Execute("delete from trechos where id = @id", new { id });
    }

    // --- eventos ----------------------------------------------------------

    public void Marcar(long cameraId, DateTime quando, DateTime? ate)
    {
        using var c = Abrir();
        // A null ate is stored as SQL null.
        c.Execute("""
            insert into eventos (camera_id, quando, ate)
            values (@cameraId, @quando, @ate)
            """, new { cameraId, quando = quando.ToString("s"), ate = ate?.ToString("s") });
    }

    public IEnumerable<Evento> Eventos(long cameraId, DateTime de, DateTime ate)
    {
        using var c = Abrir();
        // between includes both ends, and only the start time quando is tested; newest first.
        return c.Query<Evento>("""
            select * from eventos
             where camera_id = @cameraId and quando between @de and @ate
             order by quando desc
            """, new { cameraId, de = de.ToString("s"), ate = ate.ToString("s") }).ToList();
    }
}

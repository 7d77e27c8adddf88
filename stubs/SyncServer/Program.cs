// Stand-in for the guild site's sync API (artisanat/api-sync-ping.php and artisanat/api-sync.php),
// for trying Artisync where the site cannot be reached and for its tests. It is not the site: it
// checks the Bearer token given at start, reads the posted payload and answers as the site does,
// and keeps nothing.
//
//   dotnet run --project stubs/SyncServer -- http://127.0.0.1:5080/ <token>
using System.Net;
using System.Text.Json;
using Artisync.Models;

namespace Artisync.SyncServer;

public static class Program
{
    public const string PingPath = "/artisanat/api-sync-ping.php";
    public const string SyncPath = "/artisanat/api-sync.php";

    public static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("Usage : SyncServer <prefixe, ex. http://127.0.0.1:5080/> <token>");
            Environment.Exit(2);
        }
        using var listener = Start(args[0], args[1], Console.WriteLine);
        Console.WriteLine($"Serveur de synchronisation sur {args[0]} (Ctrl+C pour arreter).");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on prefix until the listener is stopped; log gets one line per request.</summary>
    public static HttpListener Start(string prefix, string token, Action<string> log)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // listener stopped
                var (status, body, counts) = Handle(ctx.Request, token);
                log($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} {status}{counts}");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType());
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static (int status, object body, string counts) Handle(HttpListenerRequest req, string token)
    {
        if (req.Headers["Authorization"] != "Bearer " + token)
            return (401, new { ok = false, error = "Token absent ou invalide." }, "");

        var path = req.Url?.AbsolutePath;
        if (req.HttpMethod == "GET" && path == PingPath)
            return (200, new { ok = true }, "");
        if (req.HttpMethod != "POST" || path != SyncPath)
            return (404, new { ok = false, error = "Route inconnue." }, "");

        ImportPayload? payload;
        try { payload = JsonSerializer.Deserialize<ImportPayload>(req.InputStream); }
        catch (JsonException ex) { return (400, new { ok = false, error = "JSON illisible : " + ex.Message }, ""); }
        if (payload is null || payload.SchemaVersion != 1)
            return (400, new { ok = false, error = $"schemaVersion non supportee ({payload?.SchemaVersion})." }, "");

        var resp = new ImportResponse { Ok = true, IgnoredCharacters = new() };
        foreach (var ch in payload.Characters)
        {
            if (string.IsNullOrWhiteSpace(ch.Name) || string.IsNullOrWhiteSpace(ch.Realm))
            {
                resp.IgnoredCharacters.Add(new IgnoredCharacter
                    { Region = ch.Region, Realm = ch.Realm, Name = ch.Name, Reason = "nom ou royaume manquant" });
                continue;
            }
            resp.ImportedCharacters++;
            resp.ImportedRecipes += ch.Professions.Sum(p => p.Recipes.Count);
        }
        return (200, resp, $" personnages={resp.ImportedCharacters} ignores={resp.IgnoredCharacters.Count} recettes={resp.ImportedRecipes}");
    }
}

/*
 * Runs the view model's token check and sync against the SyncServer program, started in-process on
 * a free loopback port with a fixed token, and records each request line it logs. The tests cover
 * a sync with a duplicate and a nameless character, a wrong token, a stopped server, the three
 * token-check results, and automatic uploads after the debounce and while paused. The extern alias
 * reaches the server's Program type under the name Server.
 */
extern alias SyncServer;
using System.Net;
using Artisync.Services;
using Artisync.ViewModels;
using Xunit;
using static Artisync.Tests.TestEnv;
using Server = SyncServer::Artisync.SyncServer.Program;

namespace Artisync.Tests;

/// <summary>The token and sync jobs against the sync API's stand-in, started on a free loopback port.</summary>
public sealed class SyncTests : IDisposable
{
    private const string Token = "good-token";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own port and server.
    /// </summary>
    private readonly string _baseUrl = $"http://127.0.0.1:{FreePort()}";
    private readonly HttpListener _server;
    /// <summary>
    /// Filled from the listener's own task, so every access takes the lock.
    /// </summary>
    private readonly List<string> _requests = new();
    private MainViewModel? _vm;

    public SyncTests() => _server = Server.Start(_baseUrl + "/", Token, line => { lock (_requests) _requests.Add(line); });

    public void Dispose()
    {
        _vm?.Shutdown();
        _server.Close();
    }

    /// <summary>
    /// Each logged line starts with the HTTP method, so this counts sync posts and not pings.
    /// </summary>
    private int Uploads { get { lock (_requests) return _requests.Count(r => r.StartsWith("POST")); } }

    /// <summary>The program started on wow, its endpoint boxes pointed at the stand-in, with token stored.</summary>
    private MainViewModel Start(string wow, string token, int debounceSeconds = 10)
    {
        // The view model reads Endpoint and PingEndpoint from its config at each call, so these
        // setters take effect at once.
        _vm = StartProgram(wow, debounceSeconds);
        _vm.SetEndpoint(_baseUrl + Server.SyncPath);
        _vm.SetPingEndpoint(_baseUrl + Server.PingPath);
        TokenStore.Save(token);
        return _vm;
    }

    [Fact]
    public async Task Synchronize_LogsImportedCharactersRecipesAndIgnoredOnes()
    {
        var wow = NewWowFolder(
            ("ACC1", SavedVariables(Character("Arthas", "Hyjal", 1000, 3), Character("", "Hyjal", 1000, 1))),
            ("ACC2", SavedVariables(Character("Jaina", "Hyjal", 1000, 2), Character("arthas", "HYJAL", 900, 3))));
        // Arthas (1000, 3 recipes) and arthas (900) collapse to the ACC1 copy, so three characters
        // are posted: Arthas, the nameless one and Jaina with 2 recipes. The server ignores the
        // nameless one, which gives 2 characters and 3 + 2 = 5 recipes.
        var vm = Start(wow, Token);

        await vm.SynchronizeAsync();

        Assert.Contains("Synchronisation reussie : 2 personnage(s) et 5 recette(s) importe(s).", vm.Log);
        // The empty name leaves only "-Hyjal", and EU is the region the Character helper writes.
        Assert.Contains("Personnage ignore : -Hyjal (EU) : nom ou royaume manquant", vm.Log);
        Assert.Equal(TokenStatus.Valid, vm.TokenStatus);
        Assert.Equal(1, Uploads);
    }

    [Fact]
    public async Task Synchronize_MarksAWrongTokenInvalidAndAMissingServerOffline()
    {
        var vm = Start(NewWowFolder(("ACC1", SavedVariables(Character("Arthas", "Hyjal", 1000, 1)))), "wrong-token");

        await vm.SynchronizeAsync();

        // The server answers 401 to any token other than the one it was started with.
        Assert.Equal(TokenStatus.Invalid, vm.TokenStatus);

        // With the listener closed the upload throws, and SynchronizeAsync maps that to Offline.
        _server.Close();
        await vm.SynchronizeAsync();

        Assert.Equal(TokenStatus.Offline, vm.TokenStatus);
        Assert.Contains("Serveur injoignable, synchronisation echouee", vm.Log);
    }

    [Fact]
    public async Task CheckToken_GivesValidInvalidOrOffline()
    {
        var vm = Start(NewWowFolder(), Token);

        await vm.CheckTokenAsync();
        Assert.Equal(TokenStatus.Valid, vm.TokenStatus);

        // The view model loads the token afresh on each check, so replacing the stored one is
        // enough.
        TokenStore.Save("wrong-token");
        await vm.CheckTokenAsync();
        Assert.Equal(TokenStatus.Invalid, vm.TokenStatus);

        _server.Close();
        await vm.CheckTokenAsync();
        Assert.Equal(TokenStatus.Offline, vm.TokenStatus);
    }

    [Fact]
    public async Task ChangedSavedVariables_AreUploadedOnceAfterTheDebounce_AndNotWhilePaused()
    {
        var wow = NewWowFolder(("ACC1", SavedVariables(Character("Arthas", "Hyjal", 1000, 1))));
        // A one-second debounce keeps the waits below short.
        var vm = Start(wow, Token, debounceSeconds: 1);

        WriteSavedVariables(wow, "ACC1", SavedVariables(Character("Arthas", "Hyjal", 2000, 4)));
        // Polls up to 100 × 100 ms for the first upload, then waits 2 s more to show that no
        // second upload follows.
        for (var i = 0; i < 100 && Uploads == 0; i++) await Task.Delay(100);
        await Task.Delay(2000);

        Assert.Equal(1, Uploads);
        Assert.Contains("Synchronisation reussie : 1 personnage(s) et 4 recette(s) importe(s).", vm.Log);

        vm.TogglePause();
        // While paused, a change only rereads the accounts. Nothing is posted, yet after the 3 s
        // wait, which is longer than the debounce, the list shows the new 5 recipes.
        WriteSavedVariables(wow, "ACC1", SavedVariables(Character("Arthas", "Hyjal", 3000, 5)));
        await Task.Delay(3000);

        Assert.Equal(1, Uploads);
        Assert.Equal(5, vm.DedupedCharacters().Single().ch.Professions[0].Recipes.Count);
    }
}

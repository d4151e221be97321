/*
 * Checks OfficialFallbackHandler wrapped around an inner handler. That handler records every URI,
 * throws a connection error for the hosts listed as down, and otherwise answers with the URL it
 * received, so each assertion shows which official host served the request. When the primary
 * refuses, the request must go to the backup with its path and query kept, and the next request
 * goes straight to the backup.
 */
using System.Net;
using Ixneria.Core;

namespace Ixneria.Tests;

public class OfficialFallbackTests
{
    // Local stand-in for the network: hosts in Down refuse the connection, the others answer with the URL they got.
    private sealed class Network(params string[] down) : HttpMessageHandler
    {
        public List<Uri> Tried { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Tried.Add(request.RequestUri!);
            // ConnectionError is the failure kind that these tests use for a refused host.
            if (down.Contains(request.RequestUri!.Host)) throw new HttpRequestException(HttpRequestError.ConnectionError, "Connection refused");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri.ToString()) });
        }
    }

    [Fact]
    public async Task PrimaryThatRefusesIsAnsweredByBackupUntilTheRetryTime()
    {
        var network = new Network(OfficialLibrary.Primary);
        using var http = new HttpClient(new OfficialFallbackHandler(network));
        // The path and the page query carry over to the backup's /library/ base unchanged.
        Assert.Equal("https://backup.example/library/api/games?page=2", await http.GetStringAsync(OfficialLibrary.DefaultUrl + "/api/games?page=2"));
        Assert.Equal("https://backup.example/library/api/info", await http.GetStringAsync(OfficialLibrary.DefaultUrl + "/api/info"));
        // The second request skipped the primary that had just failed.
        Assert.Equal([OfficialLibrary.Primary, OfficialLibrary.Backup, OfficialLibrary.Backup], network.Tried.Select(u => u.Host));
    }

    [Fact]
    public async Task PrimaryThatIsUpAnswers()
    {
        var network = new Network(OfficialLibrary.Backup);
        using var http = new HttpClient(new OfficialFallbackHandler(network));
        Assert.Equal("https://primary.example/library/api/info", await http.GetStringAsync(OfficialLibrary.DefaultUrl + "/api/info"));
    }
}

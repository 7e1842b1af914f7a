// Stand-in for the release server, a static file host that the setup reads manifests and packages
// from. `publish` lays out such a repository from a folder of client files; `serve` hands it out over
// HTTP on 127.0.0.1 (port 0 picks a free port) and prints the base URL for GALLAVAN_UPDATES_URL.
using UpdateServer;

switch (args)
{
    case ["publish", var client, var version, var repo]:
        ReleaseRepository.Publish(client, version, repo);
        return 0;
    case ["serve", var repo, var port]:
        var (_, url) = ReleaseRepository.Serve(repo, int.Parse(port));
        Console.WriteLine(url);
        await Task.Delay(Timeout.Infinite);
        return 0;
    default:
        Console.Error.WriteLine("usage: UpdateServer publish <client-folder> <version> <repo-folder>\n" +
                                "       UpdateServer serve <repo-folder> <port>");
        return 2;
}

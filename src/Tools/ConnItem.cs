namespace RainDriver.App.Tools;

/// <summary>A read-only "connective tissue" entry: how a package hangs together in the system.</summary>
/// <param name="Area">What kind of connection (driver store, CatRoot, INF, service, device class…).</param>
/// <param name="Name">The key fact — package, catalog, or service name.</param>
/// <param name="Status">Short state word, depending on Area.</param>
/// <param name="Facts">Ordered detail lines.</param>
/// <param name="Note">Optional one-line conclusion or caveat shown under the fact list.</param>
public sealed record ConnItem(string Area, string Name, string Status, List<string> Facts, string Note);

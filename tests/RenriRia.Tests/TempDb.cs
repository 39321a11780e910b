using Microsoft.Data.Sqlite;
using RenriRia.Core;

// The tests share the stub server's data (one Mobile Message account), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriRia.Tests;

/// <summary>A fresh database file under the temp folder, wired the way the program wires it.</summary>
public sealed class TempDb : IDisposable
{
    /// <summary>
    /// A new Guid per instance means no two tests ever share a database file.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renriria-tests", Guid.NewGuid().ToString("N") + ".db");
    public AppServices Services { get; }

    /// <param name="stubs">Start the stand-in server first, so the services reach it.</param>
    public TempDb(bool stubs = false)
    {
        // Reading Url starts the server and sets the services variable before AppServices is
        // built.
        if (stubs) _ = Stubs.Url;
        Services = new AppServices(Path);
    }

    public void Dispose()
    {
        // Pooled connections keep the file open. They are cleared first so the database and its
        // WAL and SHM files can be deleted.
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(Path + suffix);
    }
}

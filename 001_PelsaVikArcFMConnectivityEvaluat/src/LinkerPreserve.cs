/*
 * Touches two Akavache SQLite blob cache types via typeof in the static constructor of a
 * Preserve-marked class.
 */
using System;
using Akavache.Sqlite3;

namespace PelsaVik.ArcFMConnectivityEvaluator;

[Preserve]
public static class LinkerPreserve
{
    static LinkerPreserve()
    {
        _ = typeof(SqlRawPersistentBlobCache).FullName;
        _ = typeof(SQLiteEncryptedBlobCache).FullName;
    }
}

public class PreserveAttribute : Attribute
{
}

// Stand-in for the Akavache key-value cache (its packages are not served here), with the members
// this project calls. Each cache is a table of keys and JSON values in the SQLite file it is given,
// written through the served SQLitePCLRaw bundle; the encrypted cache passes every value through
// its encryption provider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using Akavache.Sqlite3;
using Newtonsoft.Json;
using SQLitePCL;

namespace Akavache
{
    public interface IBlobCache : IDisposable
    {
        /// <summary>
        /// Akavache's Insert also takes an optional absolute expiration; this stub's takes none, so
        /// entries never expire.
        /// </summary>
        IObservable<Unit> Insert(string key, byte[] data);

        /// <summary>Fails with KeyNotFoundException when the key is missing.</summary>
        IObservable<byte[]> Get(string key);

        IObservable<IEnumerable<string>> GetAllKeys();

        IObservable<Unit> Flush();
    }

    public interface ISecureBlobCache : IBlobCache
    {
    }

    public interface IEncryptionProvider
    {
        IObservable<byte[]> EncryptBlock(byte[] block);
        IObservable<byte[]> DecryptBlock(byte[] block);
    }

    public static class BlobCache
    {
        private static IBlobCache _userAccount;

        public static string ApplicationName { get; set; } = "Akavache";

        public static IScheduler TaskpoolScheduler => System.Reactive.Concurrency.TaskPoolScheduler.Default;

        /// <summary>By default the user's cache file of the application named in Registrations.Start.</summary>
        public static IBlobCache UserAccount
        {
            get => _userAccount ??= new SqlRawPersistentBlobCache(Path.Combine(new SimpleFilesystemProvider().GetDefaultRoamingCacheDirectory(), "userblobs.db"));
            set => _userAccount = value;
        }

        /// <summary>
        /// Left unset, Secure stays null in this stub, whereas Akavache supplies a default
        /// encrypted SQLite cache.
        /// </summary>
        public static ISecureBlobCache Secure { get; set; }
    }

    public static class JsonSerializationMixin
    {
        public static IObservable<Unit> InsertObject<T>(this IBlobCache cache, string key, T value) =>
            cache.Insert(key, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

        public static IObservable<T> GetObject<T>(this IBlobCache cache, string key) =>
            cache.Get(key).Select(data => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data)));

        /// <summary>A missing key is created with the value the function gives, and that value returned.</summary>
        public static IObservable<T> GetOrCreateObject<T>(this IBlobCache cache, string key, Func<T> create) =>
            cache.GetObject<T>(key).Catch<T, KeyNotFoundException>(_ =>
            {
                var value = create();
                return cache.InsertObject(key, value).Select(_ => value);
            });
    }

    public class SimpleFilesystemProvider
    {
        private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), BlobCache.ApplicationName);

        public string GetDefaultRoamingCacheDirectory() => Path.Combine(Root, "BlobCache");

        public string GetDefaultSecretCacheDirectory() => Path.Combine(Root, "SecretCache");
    }
}

namespace Akavache.Sqlite3
{
    public static class Registrations
    {
        public static void Start(string applicationName, Action initSql)
        {
            BlobCache.ApplicationName = applicationName;
            initSql?.Invoke();
        }
    }

    public class SqlRawPersistentBlobCache : IBlobCache
    {
        private readonly object _sync = new();
        private readonly sqlite3 _db;

        public SqlRawPersistentBlobCache(string databaseFile)
        {
            Batteries_V2.Init();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
            Check(raw.sqlite3_open(databaseFile, out _db));
            // This stub's table keeps only Key and Value, unlike Akavache's, which also stores a
            // type name, an expiration and a creation time.
            Check(raw.sqlite3_exec(_db, "CREATE TABLE IF NOT EXISTS CacheElement (Key TEXT PRIMARY KEY, Value BLOB NOT NULL)"));
        }

        public IObservable<Unit> Insert(string key, byte[] data) => Run(() =>
        {
            var stored = BeforeWrite(data);
            Execute("INSERT OR REPLACE INTO CacheElement (Key, Value) VALUES (?, ?)", key, stored, _ => { });
            return Unit.Default;
        });

        public IObservable<byte[]> Get(string key) => Run(() =>
        {
            byte[] value = null;
            Execute("SELECT Value FROM CacheElement WHERE Key = ?", key, null, stmt => value = raw.sqlite3_column_blob(stmt, 0).ToArray());
            return AfterRead(value ?? throw new KeyNotFoundException($"The key {key} is not in the cache."));
        });

        public IObservable<IEnumerable<string>> GetAllKeys() => Run<IEnumerable<string>>(() =>
        {
            var keys = new List<string>();
            Execute("SELECT Key FROM CacheElement", null, null, stmt => keys.Add(raw.sqlite3_column_text(stmt, 0).utf8_to_string()));
            return keys;
        });

        /// <summary>Every write is already committed, so there is nothing left to write out.</summary>
        public IObservable<Unit> Flush() => Observable.Return(Unit.Default);

        public void Dispose() => raw.sqlite3_close(_db);

        protected virtual byte[] BeforeWrite(byte[] data) => data;

        protected virtual byte[] AfterRead(byte[] data) => data;

        /// <summary>Runs at once, so a write happens even when nobody awaits it.</summary>
        private static IObservable<T> Run<T>(Func<T> work)
        {
            try
            {
                // The work runs on the calling thread before the observable is returned, unlike
                // Akavache, which queues operations and completes them on a background scheduler.
                return Observable.Return(work());
            }
            catch (Exception e)
            {
                return Observable.Throw<T>(e);
            }
        }

        private void Execute(string sql, string key, byte[] value, Action<sqlite3_stmt> row)
        {
            lock (_sync)
            {
                Check(raw.sqlite3_prepare_v2(_db, sql, out var stmt));
                try
                {
                    if (key != null)
                        Check(raw.sqlite3_bind_text(stmt, 1, key));
                    if (value != null)
                        Check(raw.sqlite3_bind_blob(stmt, 2, value));
                    int result;
                    while ((result = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                    {
                        row?.Invoke(stmt);
                    }

                    if (result != raw.SQLITE_DONE)
                        Check(result);
                }
                finally
                {
                    raw.sqlite3_finalize(stmt);
                }
            }
        }

        private void Check(int result)
        {
            if (result != raw.SQLITE_OK && result != raw.SQLITE_DONE)
            {
                throw new IOException($"SQLite error {result}: {(_db == null ? "" : raw.sqlite3_errmsg(_db).utf8_to_string())}");
            }
        }
    }

    /// <summary>Keeps every value as the encryption provider encrypts it.</summary>
    public class SQLiteEncryptedBlobCache : SqlRawPersistentBlobCache, ISecureBlobCache
    {
        private readonly IEncryptionProvider _encryption;

        /// <summary>
        /// The scheduler argument is ignored in this stub, while Akavache runs the cache's
        /// operations on it.
        /// </summary>
        public SQLiteEncryptedBlobCache(string databaseFile, IEncryptionProvider encryptionProvider, IScheduler scheduler = null)
            : base(databaseFile)
        {
            _encryption = encryptionProvider;
        }

        protected override byte[] BeforeWrite(byte[] data) => _encryption.EncryptBlock(data).Wait();

        protected override byte[] AfterRead(byte[] data) => _encryption.DecryptBlock(data).Wait();
    }
}

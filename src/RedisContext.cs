/*
 * Wraps one Redis database handle for use in a using block. The handle is either passed in or
 * taken lazily from the shared connection. Disposing only drops the handle, and the multiplexer it
 * came from stays open for other contexts.
 */
namespace TravelExternals.Redis
{
 using System;
 using StackExchange.Redis;
 using Newtonsoft.Json;
 using TravelEntities.Models;


    public class RedisContext : IDisposable
    {
        private int _defaultDb;
        private IDatabase _client = null;

        public IDatabase Client
        {
            get {
                if (_client == null) {
                    // The first read takes database _defaultDb from the shared multiplexer and
                    // caches it. If nothing has opened that multiplexer yet, this read opens it.
                    _client = RedisConnection.Instance.Connection.GetDatabase(_defaultDb);
                }

                return _client;
            }
        }

        public RedisContext()
            : this(0)
        {
        }

        public RedisContext(IDatabase client)
        {
            _client = client;
        }

        public RedisContext(int defaultDb = 0)
        {
            _defaultDb = defaultDb;
        }

        ~RedisContext()
        {
            Dispose(false);
        }

        public static RedisContext GetDefaultContext(int defaultDb = 0)
        {
            return new RedisContext(defaultDb);
        }
        
        // One multiplexer against localhost, opened on the first call and shared by every local
        // context after it, as the shared connection is.
        private static Lazy<ConnectionMultiplexer> localConnection = new Lazy<ConnectionMultiplexer>(() =>
            RedisConnection.Connect("127.0.0.1", RedisConnection.REDIS_REMOTE_PORT, RedisConnection.DEFAULT_DB, RedisConnection.AUTH_DEFAULT_PASSWORD));

        public static RedisContext GetLocalContext(int defaultDb = 0)
        {

            // Each call wraps a new handle for database defaultDb on the localhost multiplexer, so
            // contexts differ only in the database they read and write.
            return new RedisContext(localConnection.Value.GetDatabase(defaultDb));
        }
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private void Dispose(bool dispose)
        {
            // Only the cached handle is cleared. A later read of Client fetches a fresh one from
            // the shared connection.
            _client = null;
        }
    }
}

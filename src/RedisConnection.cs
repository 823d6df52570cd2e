namespace TravelExternals.Redis
{
 using System;
 using System.Net;
 using StackExchange.Redis;


    /// <summary>
    /// Process-wide holder for one lazily created multiplexer, and a factory for separate
    /// connections that are not shared.
    /// </summary>
    public class RedisConnection
    {
        /// <summary>
        /// 阿里百川远程服务器地址
        /// </summary>
        public static readonly string REDIS_REMOTE_ADDR = "203.0.113.10";

        /// <summary>
        /// 密码
        /// </summary>
        public static readonly string AUTH_DEFAULT_PASSWORD = "YOUR_REDIS_PASSWORD";

        /// <summary>
        /// Endpoint and credentials are read only once, when the lazy connection is first built, so
        /// a later SetOption call has no effect after that.
        /// </summary>
        private static string _serverIpAddr = REDIS_REMOTE_ADDR;
        /// <summary>
        /// Redis 远程连接端口
        /// </summary>
        public const int REDIS_REMOTE_PORT = 6379;

        public const int DEFAULT_DB = 3;

        private static int _serverPort = REDIS_REMOTE_PORT;
        /// <summary>
        /// This is not DEFAULT_DB, and neither the lazy connection nor SetOption's defaultDb
        /// changes which database contexts use; RedisContext picks its own index.
        /// </summary>
        private static int _defaultDb = 0;
        private static string _password = AUTH_DEFAULT_PASSWORD;
        private static string _clientName = "SERVER";

        /// <summary>
        /// 设置选项
        /// </summary>
        /// <param name="serverIpAddr"></param>
        /// <param name="serverPort"></param>
        /// <param name="defaultDb"></param>
        /// <param name="password"></param>
        /// <param name="clientName"></param>
        public static void SetOption(String serverIpAddr, int serverPort = REDIS_REMOTE_PORT, int defaultDb = DEFAULT_DB,
        string password = "", string clientName = "")
        {
            // Must run before anything touches Instance.Connection; the values are captured by the
            // lazy factory on first access.
            _serverIpAddr = serverIpAddr;
            _serverPort = serverPort;
            _defaultDb = defaultDb;
            _password = password;
            _clientName = clientName;
        }

        /// <summary>
        /// Lazy gives thread-safe, single creation of the shared multiplexer, which every context
        /// and subscriber in the process reuses.
        /// </summary>
        private static Lazy<ConnectionMultiplexer> lazyConnection = new Lazy<ConnectionMultiplexer>(() =>
        {
            var configuration = new ConfigurationOptions()
            {
                AbortOnConnectFail = false,   //当为true时，如果Redis关闭，则订阅也无法使用。
                ConnectRetry = 10,
                ConnectTimeout = 10000,
                ResponseTimeout = 10000,
                SyncTimeout = 15000,             //当返回的Response过期时间过小，会发生TimeOut
                WriteBuffer = 40960,
                Password = _password,
                KeepAlive = 300,              // 默认心跳频率(60s)  Recommendation: Remove any remaining reference to the .expiry property and ensure the .KeepAlive property is set, to ensure a TCP data flow over the channel. We have changed the default from -1 to 60.
                ClientName = _clientName
            };
            // Only one endpoint is added, so no failover to another server is configured here.
            configuration.EndPoints.Add(_serverIpAddr, _serverPort);

            // With AbortOnConnectFail off, Connect returns even if the server is down and keeps
            // retrying in the background.
            return ConnectionMultiplexer.Connect(configuration);
        });

        private static RedisConnection _instance = null;

        public static RedisConnection Instance
        {
            get {
                // This check is not locked, so concurrent first calls may build more than one
                // wrapper; all of them still share the same lazy multiplexer.
                if (_instance == null) _instance = new RedisConnection();
                return _instance;
            }
        }

        public ConnectionMultiplexer Connection {
            get { return lazyConnection.Value; }
        }

        private RedisConnection()
        {
        }


        /// <summary>
        /// Every call opens a new multiplexer that the caller owns, and defaultDb is not applied
        /// here.
        /// </summary>
        public static ConnectionMultiplexer Connect(String serverIpAddr, int serverPort = REDIS_REMOTE_PORT,
            int defaultDb = DEFAULT_DB, string password = "", string clientName = "")
        {
            var configuration = new ConfigurationOptions()
            {
                AbortOnConnectFail = false,   //当为true时，如果Redis关闭，则订阅也无法使用。
                ConnectRetry = 10,
                ConnectTimeout = 10000,
                ResponseTimeout = 10000,
                SyncTimeout = 15000,             //当返回的Response过期时间过小，会发生TimeOut
                WriteBuffer = 40960,
                Password = password,
                KeepAlive = 300,              // 默认心跳频率(60s)，Recommendation: Remove any remaining reference to the .expiry property and ensure the .KeepAlive property is set, to ensure a TCP data flow over the channel. We have changed the default from -1 to 60.
                ClientName = string.IsNullOrEmpty(clientName) ? Dns.GetHostName() : clientName
            };
            configuration.EndPoints.Add(serverIpAddr, serverPort);

            return ConnectionMultiplexer.Connect(configuration);
        }

        private void redisConn_InternalError(object sender, InternalErrorEventArgs e)
        {
        }

        private void redisConn_ErrorMessage(object sender, RedisErrorEventArgs e)
        {
        }

        private void redisConn_ConnectionRestored(object sender, ConnectionFailedEventArgs e)
        {
        }

        private void redisConn_ConnectionFailed(object sender, ConnectionFailedEventArgs e)
        {
        }
    }
}

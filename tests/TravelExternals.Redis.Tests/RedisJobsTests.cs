/*
 * Runs each Redis helper against a live server on the loopback address. It covers the shared
 * connection and its client name, extra connections from Connect, contexts bound to one database,
 * the local context, plain publishing and the three queue-and-publish jobs. Keys are read and
 * cleared straight through the shared connection's databases, so each check sees what the server
 * holds rather than what a helper reports. Each job test clears its list, subscribes, pushes, pops
 * the single item, and compares it with what arrived on the channel.
 */
namespace TravelExternals.Redis.Tests
{
 using System;
 using System.Net;
 using System.Threading.Tasks;
 using StackExchange.Redis;
 using Newtonsoft.Json.Linq;
 using TravelEntities.Models;
 using Xunit;


    /// <summary>
    /// One test a job of shared/JOBS.md, against the Redis on 127.0.0.1:6379 that test.sh starts.
    /// All tests sit in this one class, so they run one after another, and the static constructor
    /// points the shared connection at this machine before any test can touch it.
    /// </summary>
    public class RedisJobsTests
    {
        /// <summary>
        /// The first test reads this name back with CLIENT GETNAME.
        /// </summary>
        private const string ClientName = "travel-externals-tests";

        /// <summary>
        /// A static constructor runs before the class is first used, so the option is set before
        /// any test reaches RedisConnection.Instance.
        /// </summary>
        static RedisJobsTests()
        {
            RedisConnection.SetOption("127.0.0.1", 6379, RedisConnection.DEFAULT_DB, "", ClientName);
        }

        /// <summary>
        /// This goes around the contexts to the raw database, so assertions see the stored state.
        /// </summary>
        private static IDatabase Shared(int db = 0)
        {
            return RedisConnection.Instance.Connection.GetDatabase(db);
        }

        /// <summary>Subscribes through RedisPub and completes with the first value that arrives.</summary>
        private static Task<string> FirstMessage(string channelName)
        {
            // RunContinuationsAsynchronously keeps the subscriber's callback thread from running
            // the waiting code inline.
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores every message after the first, where SetResult would throw on
            // the second.
            RedisPub.Subscribe(channelName, (channel, value) => received.TrySetResult(value));
            return received.Task;
        }

        private static string Await(Task<string> message)
        {
            // Wait returns false after five seconds, so a lost message fails with this text
            // instead of blocking on Result.
            Assert.True(message.Wait(TimeSpan.FromSeconds(5)), "nothing arrived on the channel");
            return message.Result;
        }

        /// <summary>Pops the one item the job left on the list, which must then be empty.</summary>
        private static string PopOnly(string listName)
        {
            string item = Shared().ListLeftPop(listName);
            Assert.NotNull(item);
            // The job tests clear the list first, so a zero length here shows the job pushed
            // exactly one item.
            Assert.Equal(0, Shared().ListLength(listName));
            return item;
        }

        [Fact]
        public void SharedConnectionGoesToTheSetServerUnderItsClientName()
        {
            var connection = RedisConnection.Instance.Connection;

            // Two reads of Instance must hand back the very same connection object.
            Assert.Same(connection, RedisConnection.Instance.Connection);
            Assert.True(connection.IsConnected);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 6379), connection.GetEndPoints()[0]);
            Assert.Equal(ClientName, (string)connection.GetDatabase().Execute("CLIENT", "GETNAME"));
        }

        [Fact]
        public void ConnectOpensANewConnectionNamedAfterTheHostWhenNoNameIsGiven()
        {
            // Each using disposes only its own connection, and the shared one stays open.
            using (var unnamed = RedisConnection.Connect("127.0.0.1", 6379))
            using (var named = RedisConnection.Connect("127.0.0.1", 6379, clientName: "worker"))
            {
                Assert.NotSame(RedisConnection.Instance.Connection, unnamed);
                Assert.NotSame(unnamed, named);
                // With no client name given, the connection is expected to take the machine's host
                // name.
                Assert.Equal(Dns.GetHostName(), (string)unnamed.GetDatabase().Execute("CLIENT", "GETNAME"));
                Assert.Equal("worker", (string)named.GetDatabase().Execute("CLIENT", "GETNAME"));
            }
        }

        [Fact]
        public void ContextsWorkInTheirOwnDatabaseOfTheSharedConnection()
        {
            const string key = "tests:context";
            // The key is cleared in both databases so the check at 179 can catch a write that
            // leaked into database 0.
            Shared(0).KeyDelete(key);
            Shared(5).KeyDelete(key);

            using (var context = new RedisContext(5))
            {
                context.Client.StringSet(key, "five");
            }
            // The value outlives the disposed context, which shows the write went straight to the
            // server.
            Assert.Equal("five", (string)Shared(5).StringGet(key));
            Assert.False(Shared(0).KeyExists(key));
            Assert.Equal("five", (string)RedisContext.GetDefaultContext(5).Client.StringGet(key));

            var given = Shared(7);
            using (var context = new RedisContext())
            using (var wrapping = new RedisContext(given))
            {
                Assert.Equal(0, context.Client.Database);
                Assert.Same(given, wrapping.Client);
                // Disposing explicitly and again at the end of the using must leave the shared
                // connection up and the context still usable.
                context.Dispose();
                Assert.True(RedisConnection.Instance.Connection.IsConnected);
                Assert.Equal(0, context.Client.Database);
            }
            Shared(5).KeyDelete(key);
        }

        [Fact]
        public void LocalContextWorksInTheGivenDatabaseOfTheLocalServer()
        {
            const string key = "tests:local";
            Shared(6).KeyDelete(key);

            var local = RedisContext.GetLocalContext(6);
            local.Client.StringSet(key, "local");

            Assert.Equal(6, local.Client.Database);
            // Local contexts for databases 6 and 1 are expected to share one multiplexer.
            Assert.Same(local.Client.Multiplexer, RedisContext.GetLocalContext(1).Client.Multiplexer);
            // Reading through Shared(6) expects the local server to be this same server.
            Assert.Equal("local", (string)Shared(6).StringGet(key));
            Shared(6).KeyDelete(key);
        }

        [Fact]
        public void PublishReachesTheSubscribersAction()
        {
            var message = FirstMessage("tests:channel");

            RedisPub.Publish("tests:channel", "hello");

            Assert.Equal("hello", Await(message));
        }

        [Fact]
        public void TemplateMessageIsQueuedAndPublishedAsTheSameJson()
        {
            // The channel name doubles as the list key, so this clears the queued list.
            Shared().KeyDelete(RedisPub.WeixinPostMessageChannelName);
            var message = FirstMessage(RedisPub.WeixinPostMessageChannelName);

            RedisPub.PushMessageByRedis("open-1", "{\"first\":\"hi\"}", "templet-1");

            var queued = PopOnly(RedisPub.WeixinPostMessageChannelName);
            var json = JObject.Parse(queued);
            Assert.Equal("open-1", (string)json["OpenId"]);
            Assert.Equal("{\"first\":\"hi\"}", (string)json["MessageJsonText"]);
            Assert.Equal("templet-1", (string)json["TempletId"]);
            // The published text must equal the queued item exactly.
            Assert.Equal(queued, Await(message));
        }

        [Fact]
        public void WeixinEventIsQueuedAndPublishedAsTheSameJson()
        {
            Shared().KeyDelete(RedisPub.WeixinEventQueueName);
            // Unlike template messages, events use separate names for the channel and the queue.
            var message = FirstMessage(RedisPub.WeixinEventChannelName);

            RedisPub.PushWeixinEvent(new WeixinEventModel {
                ToUserName = "gh_travel", FromUserName = "open-2", CreateTime = 1765600000,
                MsgType = "event", Event = "subscribe", EventKey = "qrscene_7"
            });

            var queued = PopOnly(RedisPub.WeixinEventQueueName);
            var json = JObject.Parse(queued);
            Assert.Equal("open-2", (string)json["FromUserName"]);
            Assert.Equal("subscribe", (string)json["Event"]);
            Assert.Equal("qrscene_7", (string)json["EventKey"]);
            Assert.Equal(queued, Await(message));
        }

        [Fact]
        public void QueuedTasksCarryTheRuntimeTypesMembersInBothForms()
        {
            Shared().KeyDelete(RedisPub.BackgroundTaskQueueName);
            var message = FirstMessage(RedisPub.BackgroundTaskQueueChannelName);

            RedisPub.PushQueuedTask(new { Kind = "refund", OrderId = 42 });
            // Await runs first, as arguments are evaluated left to right, so the published copy is
            // compared with the popped one.
            Assert.Equal(Await(message), PopOnly(RedisPub.BackgroundTaskQueueName));
            // The cast checks that serialization follows the runtime type's members rather than
            // the static object type.
            RedisPub.PushQueuedTask((object)new { Kind = "invoice", OrderId = 43 });

            var json = JObject.Parse(PopOnly(RedisPub.BackgroundTaskQueueName));
            Assert.Equal("invoice", (string)json["Kind"]);
            // OrderId must come through as a JSON number.
            Assert.Equal(43, (int)json["OrderId"]);
        }
    }
}

/*
 * Sets the shared connection's address from the arguments, then subscribes two printing handlers,
 * publishes one message and pushes three kinds of queued work. It then pops one item from each of
 * the three lists through a context, and finally writes and reads a key in database 1 of a local
 * context.
 */
namespace TravelExternals.Redis.Example
{
 using System;
 using System.Threading;
 using TravelExternals.Redis;
 using TravelEntities.Models;


    /// <summary>
    /// A caller's program: points the shared connection at a Redis (127.0.0.1:6379 unless the
    /// arguments say otherwise), then publishes, subscribes, queues work and reads it back.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Before anything touches RedisConnection.Instance, or it goes to the built-in address.
            RedisConnection.SetOption(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? int.Parse(args[1]) : 6379);

            // Subscribing before anything is published matters because Redis Pub/Sub keeps nothing
            // for subscribers that arrive later.
            RedisPub.Subscribe("example:news", (channel, value) => Console.WriteLine($"received on {channel}: {value}"));
            RedisPub.Subscribe(RedisPub.WeixinPostMessageChannelName, (channel, value) => Console.WriteLine($"received on {channel}: {value}"));

            RedisPub.Publish("example:news", "the 9:40 train to Hangzhou is on time");
            RedisPub.PushMessageByRedis("open-id-1", "{\"first\":{\"value\":\"Your trip is booked\"}}", "templet-1");
            RedisPub.PushWeixinEvent(new WeixinEventModel { ToUserName = "gh_travel", FromUserName = "open-id-1", CreateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), MsgType = "event", Event = "subscribe", EventKey = "" });
            RedisPub.PushQueuedTask(new { Task = "SendInvoice", OrderId = 1001 });

            using (var context = new RedisContext())
            {
                // The template-message channel name is also used here as a list key.
                foreach (var list in new[] { RedisPub.WeixinPostMessageChannelName, RedisPub.WeixinEventQueueName, RedisPub.BackgroundTaskQueueName })
                {
                    // ListLeftPop gives a null value, not an exception, when the list is empty or
                    // missing.
                    Console.WriteLine($"popped from {list}: {context.Client.ListLeftPop(list)}");
                }
            }

            var local = RedisContext.GetLocalContext(1);
            local.Client.StringSet("example:greeting", "hello from the local server");
            Console.WriteLine($"local db 1 example:greeting = {local.Client.StringGet("example:greeting")}");

            // Subscription handlers run on other threads, so the pause gives pending messages time
            // to print before the process exits.
            Thread.Sleep(1000);
        }
    }
}

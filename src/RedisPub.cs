/*
 * Passes messages between processes through Redis. Each push method serializes a value to JSON
 * with Json.NET and appends it to a list, where it waits until popped. It then publishes the same
 * JSON on a channel so that listeners are woken. Every call opens a short-lived RedisContext on
 * database 0 and disposes it at the end. Publish sends a bare string, while Subscribe registers a
 * handler on the shared connection's subscriber, which outlives any context.
 */
namespace TravelExternals.Redis
{
 using System;
 using StackExchange.Redis;
 using Newtonsoft.Json;
 using TravelEntities.Models;


    public class RedisPub
    {
        /// <summary>
        /// 微信关注
        /// </summary>
        public static readonly string WeixinAttentionChannelName = "WxAttentionArrived";
        /// <summary>
        /// 微信消息模板发送
        /// </summary>
        public static readonly string WeixinPostMessageChannelName = "WxPostMessageChannelName";
        /// <summary>
        /// 接收到微信事件
        /// </summary>
        public static readonly string WeixinEventChannelName = "WeixinEventChannelName";
        /// <summary>
        /// Queue key for Weixin events. Unlike the post-message queue, it is a different string
        /// from the channel that announces them.
        /// </summary>
        public static readonly string WeixinEventQueueName = "wxevent:queue";
        /// <summary>
        /// 商户账单状态变化
        /// </summary>
        public static readonly string MerchantbillChangedChannelName = "MerchantbillChanged";
        /// <summary>
        /// 会员消费
        /// </summary>
        public static readonly string MemberConsumptionChannelName = "MemberConsumption";

        /// <summary>
        /// The background task queue likewise keeps its list key and its announcement channel under
        /// separate names.
        /// </summary>
        public static readonly string BackgroundTaskQueueChannelName = "ttyTaskQueueChannel";
        public static readonly string BackgroundTaskQueueName = "tty:TaskQueue";

        public static void Publish(string channelName, string value)
        {
            using (RedisContext redisClient = new RedisContext())
            {
                // With PatternMode.Auto, StackExchange.Redis decides from the name itself whether
                // it is a glob pattern or a literal channel.
                var channel = new RedisChannel(channelName, RedisChannel.PatternMode.Auto);
                redisClient.Client.Publish(channel, value);
            }
        }

        // 订阅方法

        public static void Subscribe(string channelName, Action<RedisChannel, RedisValue> action)
        {
            // The handler is attached to the shared multiplexer rather than a RedisContext, so it
            // stays registered after this method returns. Calling again for the same channel adds
            // another handler.
            var subscriber = RedisConnection.Instance.Connection.GetSubscriber();
            subscriber.Subscribe(channelName, action);
        }


        /// <summary>
        /// 通过Redis推送消息模板
        /// </summary>
        /// <param name="openId"></param>
        /// <param name="messageJsonText"></param>
        /// <param name="templetId"></param>
        public static void PushMessageByRedis(string openId, string messageJsonText, string templetId = "")
        {
            using (RedisContext redisClient = new RedisContext())
            {
                // templetId defaults to an empty string, which is passed into the model unchanged.
                var messageItemJsonString = JsonConvert.SerializeObject(new PostMessageModel(openId, messageJsonText, templetId));
                // The list key reuses the channel name, so the same string serves as both queue
                // and broadcast channel.
                // The push comes before the publish so that a subscriber woken by the broadcast
                // can already pop the item from the list.
                redisClient.Client.ListRightPush(WeixinPostMessageChannelName, messageItemJsonString);

                // 订阅能力
                var channel = new RedisChannel(WeixinPostMessageChannelName, RedisChannel.PatternMode.Auto);
                redisClient.Client.Publish(channel, messageItemJsonString);
            }
        }

        public static void PushWeixinEvent(WeixinEventModel eventModel)
        {
            using (RedisContext redisClient = new RedisContext())
            {
                var messageItemJsonString = JsonConvert.SerializeObject(eventModel);
                // As with post messages, the push comes before the publish, so a listener woken on
                // the channel already finds the event in the list.
                redisClient.Client.ListRightPush(WeixinEventQueueName, messageItemJsonString);
                // 订阅能力
                var channel = new RedisChannel(WeixinEventChannelName, RedisChannel.PatternMode.Auto);
                redisClient.Client.Publish(channel, messageItemJsonString);
            }
        }

        /// <summary>
        /// 推送后台队列
        /// </summary>
        /// <param name="task"></param>
        public static void PushQueuedTask<T>(T task)
        {
            using (RedisContext redisClient = new RedisContext())
            {
                var jsonString = JsonConvert.SerializeObject(task);
                // ListRightPush appends at the tail. A consumer that pops from the left therefore
                // receives tasks in the order they were pushed.
                redisClient.Client.ListRightPush(BackgroundTaskQueueName, jsonString);
                // 订阅能力
                var channel = new RedisChannel(BackgroundTaskQueueChannelName, RedisChannel.PatternMode.Auto);
                redisClient.Client.Publish(channel, jsonString);
            }
        }

        public static void PushQueuedTask(object task)
        {
            // Routes through the generic overload with T as object. Json.NET serializes the
            // runtime type of task either way, so the stored JSON is the same as a direct generic
            // call would give.
            PushQueuedTask<object>(task);
        }
        
    }
}

namespace TravelEntities.Models
{
    /// <summary>
    /// 微信事件推送: the fields of one WeChat event push, as RedisPub.PushWeixinEvent queues it.
    /// </summary>
    public class WeixinEventModel
    {
        public string ToUserName { get; set; }

        public string FromUserName { get; set; }

        public long CreateTime { get; set; }

        public string MsgType { get; set; }

        public string Event { get; set; }

        public string EventKey { get; set; }
    }
}

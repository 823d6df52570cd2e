namespace TravelEntities.Models
{
    /// <summary>
    /// 微信模板消息: one template message queued for an OpenId, as RedisPub.PushMessageByRedis
    /// pushes it.
    /// </summary>
    public class PostMessageModel
    {
        public string OpenId { get; set; }

        public string MessageJsonText { get; set; }

        public string TempletId { get; set; }

        public PostMessageModel(string openId, string messageJsonText, string templetId)
        {
            OpenId = openId;
            MessageJsonText = messageJsonText;
            TempletId = templetId;
        }
    }
}

/*
 * Fetches a DingTalk access token through the shared static HttpClient, blocking until the reply
 * arrives, and maps the JSON onto DdTokenModel. ApiUrl must be set before GetToken runs, and
 * DdClass reuses both ApiUrl and Client for its own requests.
 */
using MyHR.AlDd.Model;
using Newtonsoft.Json;
using System;
using System.Net.Http;

namespace MyHR.AlDd.Model
{
    /// <summary>
    /// 钉钉 gettoken 返回
    /// </summary>
    public class DdTokenModel
    {
        public string access_token { get; set; }
        public string errcode { get; set; }
        public string errmsg { get; set; }
    }
}

namespace MyHR.AlDd.Class
{
    /// <summary>
    /// 钉钉开放接口
    /// </summary>
    public class DdEnterpriseBusiness
    {
        /// <summary>
        /// 钉钉开放接口地址，Program 从配置设置
        /// </summary>
        public static string ApiUrl { get; set; }

        public static readonly HttpClient Client = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 获取企业内部应用的 access_token；钉钉连不上时返回 null
        /// </summary>
        /// <param name="appType">应用类型，"1" 企业内部应用</param>
        public static DdTokenModel GetToken(string appKey, string appSecret, string appType)
        {
            try
            {
                string url = ApiUrl + "/gettoken?appkey=" + Uri.EscapeDataString(appKey) + "&appsecret=" + Uri.EscapeDataString(appSecret);
                return JsonConvert.DeserializeObject<DdTokenModel>(Client.GetStringAsync(url).GetAwaiter().GetResult());
            }
            catch (Exception)
            {
                // Network errors, the 30-second timeout and unparsable replies all end here as
                // null, so a caller gets null rather than an exception. A reply with a non-zero
                // errcode still comes back as a model, so callers must check both null and
                // errcode.
                return null;
            }
        }
    }
}

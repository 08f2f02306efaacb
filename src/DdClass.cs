/*
 * Posts a listRecord request for punch records using the JSON body supplied by the caller. It uses
 * the ApiUrl and HttpClient shared with DdEnterpriseBusiness and deserializes the reply into
 * resultCardResultDto.
 */
using MyHR.AlDd.Class;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace HrDDCardAutoSyn
{
    /// <summary>
    /// 钉钉考勤接口
    /// </summary>
    public class DdClass
    {
        /// <summary>
        /// 获取打卡详情（attendance/listRecord）
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="json">CardParasDto 的 JSON</param>
        public static resultCardResultDto GetCardList(string accessToken, string json)
        {
            string url = DdEnterpriseBusiness.ApiUrl + "/attendance/listRecord?access_token=" + Uri.EscapeDataString(accessToken);
            using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Unlike GetToken, nothing is caught here: timeouts and connection errors reach
                // the caller, and the body is parsed whatever the HTTP status.
                HttpResponseMessage response = DdEnterpriseBusiness.Client.PostAsync(url, content).GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<resultCardResultDto>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }
    }
}

/*
 * Holds the data shapes for the DingTalk attendance sync. CardParasDto is serialized as the body
 * of a listRecord request, CardResultDtoInfo holds one returned punch, and DdNewAttCardBasicDto
 * carries one DdAttCardBasic account row with its schedule settings. Values that come from the
 * service are kept as strings, so callers parse timestamps and flags themselves.
 */
using System.Collections.Generic;

namespace MyHRBLL.ALDD.Dto
{
    /// <summary>
    /// 钉钉 attendance/listRecord 请求参数
    /// </summary>
    public class CardParasDto
    {
        /// <summary>
        /// Names are lower camel case because Newtonsoft writes property names as they are
        /// declared, and these must match the request's JSON keys.
        /// </summary>
        public List<string> userIds { get; set; }
        public string checkDateFrom { get; set; }
        public string checkDateTo { get; set; }
    }

    /// <summary>
    /// 钉钉考勤结果，字段由各项目的派生类声明
    /// </summary>
    public class CardResultDto
    {
    }

    /// <summary>
    /// 打卡记录；workDate、userCheckTime 为毫秒时间戳
    /// </summary>
    public class CardResultDtoInfo
    {
        public string userId { get; set; }
        public string workDate { get; set; }
        public string userCheckTime { get; set; }
        public string sourceType { get; set; }
        public string userAddress { get; set; }
        public string outsideRemark { get; set; }
        public string isLegal { get; set; }
        public string locationResult { get; set; }
    }

    /// <summary>
    /// 钉钉考勤自动同步配置（DdAttCardBasic 一行）
    /// </summary>
    public class DdNewAttCardBasicDto
    {
        public int Id { get; set; }
        public string AppName { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string UserCondition { get; set; }
        public string CheckDateFrom { get; set; }
        public string CheckDateTo { get; set; }
        /// <summary>
        /// A value of 1 turns automatic sync on; the schedule tests expect CheckTime to report an
        /// account set to 0 as not due.
        /// </summary>
        public int EnableAytoSync { get; set; }
        public string AutoSyncUserCondition { get; set; }
        public string AutoSyncTime { get; set; }
        public string AutoSyncMinutes { get; set; }
        public string DefaultDate { get; set; }
        public string LastAutoSyncTime { get; set; }
        /// <summary>
        /// Counts failed runs. The tests expect an account at 4 to be skipped, and the count to go
        /// back to 0 when the account is checked outside its time.
        /// </summary>
        public int AutoAsyncErrCount { get; set; }
        public string SyncTimeType { get; set; }
        public string AutoSyncType { get; set; }
        /// <summary>
        /// TimeType0 to TimeType23 flag the hours of the day for minute mode; the minute-mode test
        /// sets only the flag for the current hour.
        /// </summary>
        public bool TimeType0 { get; set; }
        public bool TimeType1 { get; set; }
        public bool TimeType2 { get; set; }
        public bool TimeType3 { get; set; }
        public bool TimeType4 { get; set; }
        public bool TimeType5 { get; set; }
        public bool TimeType6 { get; set; }
        public bool TimeType7 { get; set; }
        public bool TimeType8 { get; set; }
        public bool TimeType9 { get; set; }
        public bool TimeType10 { get; set; }
        public bool TimeType11 { get; set; }
        public bool TimeType12 { get; set; }
        public bool TimeType13 { get; set; }
        public bool TimeType14 { get; set; }
        public bool TimeType15 { get; set; }
        public bool TimeType16 { get; set; }
        public bool TimeType17 { get; set; }
        public bool TimeType18 { get; set; }
        public bool TimeType19 { get; set; }
        public bool TimeType20 { get; set; }
        public bool TimeType21 { get; set; }
        public bool TimeType22 { get; set; }
        public bool TimeType23 { get; set; }
    }
}

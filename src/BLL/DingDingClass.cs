/*
 * Writes one row to DdSyncLog per call through the data-access layer, and stamps OpDate with the
 * local time of the write.
 */
using MyHRDAL;
using System;

namespace MyHRBLL.ALDD.Class
{
    /// <summary>
    /// 钉钉同步日志（表 DdSyncLog）
    /// </summary>
    public class DingDingClass
    {
        public void WriteLog(string userIds, string errCode, string errMsg, string syncDate, string syncType, string remark)
        {
            THRCommand cmd = new THRCommand(@"insert into DdSyncLog(UserIds,ErrCode,ErrMsg,SyncDate,SyncType,Remark,OpDate) values(@UserIds,@ErrCode,@ErrMsg,@SyncDate,@SyncType,@Remark,@OpDate)");
            // Null arguments are stored as empty strings, so a caller passing null gets '' in the
            // column rather than NULL.
            cmd.Parameters.AddWithValue("@UserIds", userIds ?? "");
            cmd.Parameters.AddWithValue("@ErrCode", errCode ?? "");
            cmd.Parameters.AddWithValue("@ErrMsg", errMsg ?? "");
            cmd.Parameters.AddWithValue("@SyncDate", syncDate ?? "");
            cmd.Parameters.AddWithValue("@SyncType", syncType ?? "");
            cmd.Parameters.AddWithValue("@Remark", remark ?? "");
            cmd.Parameters.AddWithValue("@OpDate", DateTime.Now);
            THRDAL dal = new THRDAL();
            dal.ExecuteNonQuery(cmd);
        }
    }
}

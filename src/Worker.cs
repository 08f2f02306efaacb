/*
 * Runs a hosted background loop that, about once a second, reads every row of the DdAttCardBasic
 * configuration table, decides from that row's schedule fields whether a sync is due, and if so
 * pulls punch records for a set of users from a remote attendance API. GetDdAttCardBasic builds a
 * DdNewAttCardBasicDto for each row. CheckTime and GetIsBeginSync apply the schedule and the error
 * limit, and GetCard fetches records in batches of fifty users. Fetched records go through
 * InsertDdCard into Dd_Card, then DdCardToKCard runs a stored procedure over the same date window,
 * and the row's error count and last sync time are written back. Those two columns carry state
 * between passes: the stamped time keeps a window from running twice, and a count of four or more
 * stops further attempts until the count is cleared.
 */
using Microsoft.Extensions.Hosting;
using MyHR.AlDd.Class;
using MyHR.AlDd.Model;
using MyHRBLL.ALDD.Class;
using MyHRBLL.ALDD.Dto;
using MyHRBLL.HrLog;
using MyHRDAL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HrDDCardAutoSyn
{
    /// <summary>
    /// Hosted as a BackgroundService: the host calls StartAsync, which launches ExecuteAsync, and
    /// StopAsync, which signals the stopping token that the polling loop and GetCard's waits
    /// observe.
    /// </summary>
    public class Worker : BackgroundService
    {
        /// <summary>
        /// 服务开始
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            WriteLog("----V.2023.12.08.01----");
            WriteLog("----服务开始 ----");
            await base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// 服务停止
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            WriteLog("----服务停止----");
            // base.StopAsync cancels the token ExecuteAsync received, which wakes the Task.Delay
            // below and any WaitOne inside GetCard.
            await base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="strLog"></param>
        private void WriteLog(string strLog)
        {
            // Every message this worker logs goes through here under the log name
            // HrDDCardAutoSynLog.
            HrLogClass.WriteLog(strLog, "HrDDCardAutoSynLog");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Stored before the first pass because GetCard, called from inside GetDdAttCardBasic,
            // waits on this token between API requests and has no parameter for it.
            _stoppingToken = stoppingToken;
            while (!stoppingToken.IsCancellationRequested)
            {
                // Any exception from a pass, such as a non-numeric schedule setting in a
                // configuration row or a failed insert, is logged and the loop goes on; rows after
                // the failing one wait until the next pass.
                try
                {
                    GetDdAttCardBasic();
                }
                catch (Exception ex)
                {
                    WriteLog("服务定时执行出错:" + ex.Message + ex.StackTrace);
                }
                // The one-second delay paces the polling, and the schedule checks compare only the
                // hour and minute of DateTime.Now, so passes must come often enough not to skip a
                // whole minute. Cancelling the token makes Task.Delay throw, which ends
                // ExecuteAsync.
                await Task.Delay(1000, stoppingToken);
            }
        }



        /// <summary>
        /// 检查时间
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public bool CheckTime(DdNewAttCardBasicDto model)
        {
            string autoSyncTime = model.AutoSyncTime;
            string lastAutoSyncTime = model.LastAutoSyncTime;
            // Returns true only for enabled rows (EnableAytoSync 1). SyncTimeType "1" means one
            // run in the hour whose number is AutoSyncTime; "2" hands off to the per-hour flags in
            // GetIsBeginSync; any other value never syncs.
            if (model.EnableAytoSync == 1)
            {
                if (model.SyncTimeType == "1")
                {
                    // An empty AutoSyncTime falls through to false, but GetDdAttCardBasic replaces
                    // an empty column with "0", so in practice it means hour 0. Convert.ToInt32
                    // throws on non-numeric text.
                    if (!string.IsNullOrEmpty(autoSyncTime))
                    {

                        if (!string.IsNullOrEmpty(lastAutoSyncTime))
                        {
                            // Outside the configured hour a nonzero error count is cleared, so the
                            // four-attempt limit applies to each day's window. Example:
                            // AutoSyncTime "8" and three token failures at 08:00 leave count 3; a
                            // pass at 09:00 writes 0, and the next day's hour 8 gets four fresh
                            // attempts.
                            if (DateTime.Now.Hour != Convert.ToInt32(autoSyncTime) && model.AutoAsyncErrCount != 0)
                            {
                                SetDDAsncErrCount(0, model.Id);
                            }
                            if (DateTime.Now.Hour == Convert.ToInt32(autoSyncTime))
                            {
                                // Requiring the last sync to be over an hour old keeps a finished
                                // run from repeating in the same hour: a stamp of 08:00:05 makes
                                // the bound 09:00:05, past the end of hour 8. A failed run leaves
                                // the old stamp, so the next pass a second later tries again while
                                // the count is under 4.
                                if (Convert.ToDateTime(lastAutoSyncTime).AddHours(1) < DateTime.Now && model.AutoAsyncErrCount < 4)
                                {
                                    return true;
                                }
                            }
                            // Logged on each pass that still sees a count of 4 or more in the
                            // loaded model.
                            if (model.AutoAsyncErrCount >= 4)
                            {
                                WriteLog("CODE:001;ERRMSE:错误次数超限,请检查配置！AppName：" + model.AppName);
                            }
                        }
                        else
                        {
                            // With no previous sync there is nothing to compare, so any pass in
                            // the configured hour starts a run while the count is under 4; once a
                            // run completes, the stamp moves the row to the branch above.
                            if (DateTime.Now.Hour != Convert.ToInt32(autoSyncTime) && model.AutoAsyncErrCount != 0)
                            {
                                SetDDAsncErrCount(0, model.Id);
                            }
                            if (DateTime.Now.Hour == Convert.ToInt32(autoSyncTime) && model.AutoAsyncErrCount < 4)
                            {
                                return true;
                            }
                            if (model.AutoAsyncErrCount >= 4)
                            {
                                WriteLog("CODE:002;ERRMSE:错误次数超限,请检查配置！AppName：" + model.AppName);
                            }
                        }

                    }
                }
                else if (model.SyncTimeType == "2")
                {
                    // A row that has synced before is checked against the per-hour flags and the
                    // configured minute.
                    if (!string.IsNullOrEmpty(lastAutoSyncTime))
                    {

                        return GetIsBeginSync(model, lastAutoSyncTime);
                    }
                    else
                    {

                        // Never synced: due on every pass, whatever the hour, until a run
                        // completes and stamps LastAutoSyncTime or the count reaches 4.
                        if (model.AutoAsyncErrCount < 4)
                        {
                            return true;
                        }
                    }

                }
            }
            // Disabled rows, unknown SyncTimeType values and every branch above that did not
            // return true end here.
            return false;
        }
        /// <summary>
        /// 判断是否符合分钟同步条件
        /// </summary>
        /// <param name="model"></param>
        /// <param name="lastAutoSyncTime"></param>
        /// <returns></returns>
        private bool GetIsBeginSync(DdNewAttCardBasicDto model, string lastAutoSyncTime)
        {
            // Picks the TimeType flag whose number equals the current hour. DateTime.Hour is
            // always 0 to 23, so every hour has a case and an unflagged hour stays false.
            bool isBeginSync = false;
            switch (DateTime.Now.Hour)
            {
                case 0:
                    isBeginSync = model.TimeType0;
                    break;
                case 1:
                    isBeginSync = model.TimeType1;
                    break;
                case 2:
                    isBeginSync = model.TimeType2;
                    break;
                case 3:
                    isBeginSync = model.TimeType3;
                    break;
                case 4:
                    isBeginSync = model.TimeType4;
                    break;
                case 5:
                    isBeginSync = model.TimeType5;
                    break;
                case 6:
                    isBeginSync = model.TimeType6;
                    break;
                case 7:
                    isBeginSync = model.TimeType7;
                    break;
                case 8:
                    isBeginSync = model.TimeType8;
                    break;
                case 9:
                    isBeginSync = model.TimeType9;
                    break;
                case 10:
                    isBeginSync = model.TimeType10;
                    break;
                case 11:
                    isBeginSync = model.TimeType11;
                    break;
                case 12:
                    isBeginSync = model.TimeType12;
                    break;
                case 13:
                    isBeginSync = model.TimeType13;
                    break;
                case 14:
                    isBeginSync = model.TimeType14;
                    break;
                case 15:
                    isBeginSync = model.TimeType15;
                    break;
                case 16:
                    isBeginSync = model.TimeType16;
                    break;
                case 17:
                    isBeginSync = model.TimeType17;
                    break;
                case 18:
                    isBeginSync = model.TimeType18;
                    break;
                case 19:
                    isBeginSync = model.TimeType19;
                    break;
                case 20:
                    isBeginSync = model.TimeType20;
                    break;
                case 21:
                    isBeginSync = model.TimeType21;
                    break;
                case 22:
                    isBeginSync = model.TimeType22;
                    break;
                case 23:
                    isBeginSync = model.TimeType23;
                    break;

            }
            if (isBeginSync)
            {

                // Fires only in the minute given by AutoSyncMinutes, which GetDdAttCardBasic keeps
                // within 0 to 59 (default 16), so Convert.ToInt16 gets a valid number. Example:
                // flags for hours 9 and 14 with minutes "30" give runs at 09:30 and 14:30.
                if (DateTime.Now.Minute == Convert.ToInt16(model.AutoSyncMinutes))
                {
                    // Stops a second run in the same minute: a stamp of 09:30:20 makes the bound
                    // 09:31:20, later than 09:30:59, so the remaining passes in that minute return
                    // false.
                    if (DateTime.Now > Convert.ToDateTime(lastAutoSyncTime).AddMinutes(1))
                    {
                        if (model.AutoAsyncErrCount < 4)
                        {
                            WriteLog("最近一次同步时间：lastAutoSyncTime：" + lastAutoSyncTime + " AppName：" + model.AppName);
                            return true;
                        }
                        else
                        {
                            WriteLog("CODE:003;ERRMSE:错误次数超限,请检查配置！AppName：" + model.AppName);
                            return false;
                        }
                    }
                }
            }
            // Every path that does not return above clears a nonzero count, including a flagged
            // minute that has already run. The error limit therefore holds only within the flagged
            // minute, and the first pass after it resets the count.
            if (model.AutoAsyncErrCount != 0)
            {
                SetDDAsncErrCount(0, model.Id);
            }
            return false;
        }



        /// <summary>
        /// 获取考勤记录
        /// </summary>
        /// <param name="model"></param>
        public void GetCard(DdNewAttCardBasicDto model)
        {
            // Fetches punches for the users selected by AutoSyncUserCondition over a date window
            // set by AutoSyncType and DefaultDate, stores them, and stamps LastAutoSyncTime only
            // after a complete run; every early return leaves the stamp as it was, so CheckTime
            // keeps the row due.
            WriteLog("获取打卡开始！AppName：" + model.AppName);
            // The token is cached under the AppKey for 110 minutes. A token with no access_token
            // counts as an error, but a null token returns without counting.
            DdTokenModel token = SystemCacheHelper.GetByCache<DdTokenModel>(model.AppKey);
            if (token == null)
            {
                token = DdEnterpriseBusiness.GetToken(model.AppKey, model.AppSecret,"1");
                if (token == null)
                {
                    return;
                }
                SystemCacheHelper.SetCache(model.AppKey, token, true, 110);
            }
            string accessToken = token.access_token;
            if (string.IsNullOrEmpty(accessToken))
            {
                // The count written is the one loaded at the start of this pass plus one.
                SetDDAsncErrCount(model.AutoAsyncErrCount + 1, model.Id);
                WriteLog("Token获取失败，请检查配置！" + token.errmsg + " AppName：" + model.AppName);
                dd.WriteLog("", token.errcode, "Token获取失败，请检查配置！" + token.errmsg + " AppName：" + model.AppName, "", "autoSync", "自动同步");
                return;
            }

            using THRDAL dal = new THRDAL();
            // Column of A01 that holds the remote user id. The default A0188 is used when
            // DDFieldMap yields nothing, and in that case nothing is cached, so the lookup runs
            // again next time.
            string userIdFieldName = "A0188";
            string syncUserSql;
            // The static cache keeps the first DDFieldMap.UserId value it finds for the life of
            // the process and for every configuration row, so a change to DDFieldMap takes effect
            // only after a restart. ExecuteScalar returns the first column of the first row.
            if (!_ddFieldMapCache.ContainsKey("DDFieldMap_UserId"))
            {
                syncUserSql = "Select UserId From DDFieldMap ";
                object objUserId = dal.ExecuteScalar(syncUserSql);
                if (objUserId != null)
                {
                    _ddFieldMapCache.Add("DDFieldMap_UserId", objUserId.ToString());
                    userIdFieldName = objUserId.ToString();
                }
            }
            else
            {
                userIdFieldName = _ddFieldMapCache["DDFieldMap_UserId"];
            }
            // The column name and the condition are inserted as SQL text, so the condition must be
            // a boolean expression over A01; the "1=1 And" prefix lets it be appended as written.
            syncUserSql = "Select " + userIdFieldName + " From A01";
            // The condition comes from the reader's ToString, which gives an empty string for a
            // null column, so Trim always has a string to work on.
            if (!string.IsNullOrEmpty(model.AutoSyncUserCondition.Trim()))
            {
                syncUserSql += " Where 1=1 And " + model.AutoSyncUserCondition;
            }
            var returnReader = dal.ExecuteReader(syncUserSql);
            CardParasDto cardParasModel = new CardParasDto();
            int defaultDate = Convert.ToInt32(model.DefaultDate);
            List<string> lstUseids = new List<string>();
            string checkDateFrom = "";
            string checkDateTo = "";
            // Counts every API request in this run across all batches; it is used only in log
            // messages.
            int getCardRequestCount = 1;
            // AutoSyncType "1" spans from DefaultDate days from today up to the start of tomorrow;
            // any other value covers that single day. Example on the 10th with DefaultDate "-3":
            // type "1" gives the 7th 00:00:00 to the 11th 00:00:00, type "0" gives the 7th
            // 00:00:00 to 23:59:59.
            if (model.AutoSyncType == "1")
            {
                checkDateFrom = DateTime.Now.AddDays(defaultDate).ToString("yyyy-MM-dd") + " 00:00:00";
                checkDateTo = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00";
            }
            else
            {
                checkDateFrom = DateTime.Now.AddDays(defaultDate).ToString("yyyy-MM-dd") + " 00:00:00";
                checkDateTo = DateTime.Now.AddDays(defaultDate).ToString("yyyy-MM-dd") + " 23:59:59";
            }
            List<CardResultDtoInfo> lstCardResult = new List<CardResultDtoInfo>();
            if (returnReader != null)
            {
                while (returnReader.Read())
                {
                    lstUseids.Add(returnReader[userIdFieldName].ToString());
                    // Users are sent fifty at a time; a remainder under fifty is sent after the
                    // reader is exhausted.
                    if (lstUseids.Count == 50)
                    {
                        cardParasModel = new CardParasDto();
                        cardParasModel.userIds = lstUseids;
                        cardParasModel.checkDateFrom = checkDateFrom;
                        cardParasModel.checkDateTo = checkDateTo;
                        resultCardResultDto result;
                        // getCountUnsame starts at 1 and rises after each request, and a retry
                        // happens only while it is below 5. Requests 1 to 3 returning errcode
                        // 90002 leave it at 2, 3 and 4 and retry; the fourth makes it 5 and stops.
                        // So a batch gets at most four requests, and the last result is kept.
                        int getCountUnsame = 1;
                        bool isnextget;
                        do
                        {
                            // The one-second wait runs before every request, including the first,
                            // so batches of fifty are always spaced at least a second apart. When the
                            // service stops, the run ends here without stamping the time, so the
                            // schedule tries again after a restart.
                            if (_stoppingToken.WaitHandle.WaitOne(1000))
                            {
                                return;
                            }
                            WriteLog("请求计数器：" + getCardRequestCount++ + " AppName：" + model.AppName);
                            result = DdClass.GetCardList(accessToken, JsonConvert.SerializeObject(cardParasModel));
                            isnextget = result.errcode != "90002";
                            getCountUnsame++;
                            if (!isnextget && getCountUnsame < 5)
                            {
                                WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";errcode:" + result.errcode + ";errmsg:" + result.errmsg + ";Time:" + checkDateFrom + "~" + checkDateTo + " AppName：" + model.AppName);
                                WriteLog("1秒后重试......");
                            }
                            else
                            {
                                // Any errcode other than 90002, or the fourth attempt, ends the
                                // loop; the result is judged below.
                                isnextget = true;
                            }

                        } while (!isnextget);
                        // Only errcode "0" counts as success. On any other code the batch's
                        // records are dropped, the error is logged, and the run moves on to the
                        // next batch.
                        if (result.errcode == "0")
                        {
                            WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";获取到记录数目：" + result.recordresult.Count() + ";reult：" + JsonConvert.SerializeObject(result)+ " AppName：" + model.AppName);
                            lstCardResult.AddRange(result.recordresult);
                        }
                        else
                        {
                            // Each failed batch writes the loaded count plus one, so several
                            // failures in one run store the same value; if the run then completes,
                            // the reset at its end clears it.
                            SetDDAsncErrCount(model.AutoAsyncErrCount + 1, model.Id);
                            WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";errcode:" + result.errcode + ";errmsg:" + result.errmsg + ";Time:" + checkDateFrom + "~" + checkDateTo+ " AppName：" + model.AppName);
                            dd.WriteLog(JsonConvert.SerializeObject(lstUseids), result.errcode, result.errmsg, checkDateFrom + "~" + checkDateTo, "autoSync", "自动同步 AppName：" + model.AppName);
                        }
                        // Cleared only after the request, because cardParasModel.userIds refers to
                        // this same list, which the next fifty users reuse.
                        lstUseids.Clear();
                    }
                }
                returnReader.Close();
            }
            else
            {
                // A null reader is treated as a bad user condition; the run ends without raising
                // the error count or stamping the time, so the row stays due.
                WriteLog("人员条件有误，请重新输入！ AppName：" + model.AppName);
                dd.WriteLog(JsonConvert.SerializeObject(lstUseids), "", "人员条件有误，请重新输入！", checkDateFrom + "~" + checkDateTo, "autoSync", "自动同步 AppName：" + model.AppName);
                return;
            }

            dal.Close();
            // Sends the last partial batch with the same retry rule; nothing is sent when the user
            // count was an exact multiple of fifty.
            if (lstUseids.Count > 0)
            {
                cardParasModel = new CardParasDto();
                cardParasModel.userIds = lstUseids;
                cardParasModel.checkDateFrom = checkDateFrom;
                cardParasModel.checkDateTo = checkDateTo;
                resultCardResultDto result;
                int getCountUnsame = 1;
                bool isnextget;
                do
                {
                    // As in the batch loop, a stop ends the run here without stamping.
                    if (_stoppingToken.WaitHandle.WaitOne(1000))
                    {
                        return;
                    }
                    WriteLog("请求计数器：" + getCardRequestCount++);
                    result = DdClass.GetCardList(accessToken, JsonConvert.SerializeObject(cardParasModel));
                    isnextget = result.errcode != "90002";
                    getCountUnsame++;
                    if (!isnextget && getCountUnsame < 5)
                    {
                        WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";errcode:" + result.errcode + ";errmsg:" + result.errmsg + ";Time:" + checkDateFrom + "~" + checkDateTo + " AppName：" + model.AppName);
                        WriteLog("1秒后重试......");
                    }
                    else
                    {
                        isnextget = true;
                    }

                } while (!isnextget);
                if (result.errcode == "0")
                {
                    WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";获取到记录数目：" + result.recordresult.Count() + ";reult：" + JsonConvert.SerializeObject(result) + " AppName：" + model.AppName);
                    lstCardResult.AddRange(result.recordresult);
                }
                else
                {
                    SetDDAsncErrCount(model.AutoAsyncErrCount + 1, model.Id);
                    WriteLog("userList:" + JsonConvert.SerializeObject(lstUseids) + ";errcode:" + result.errcode + ";errmsg:" + result.errmsg + ";Time:" + checkDateFrom + "~" + checkDateTo+ " AppName：" + model.AppName);
                    dd.WriteLog(JsonConvert.SerializeObject(lstUseids), result.errcode, result.errmsg, checkDateFrom + "~" + checkDateTo, "autoSync", "自动同步 AppName：" + model.AppName);
                }
                lstUseids.Clear();
            }
            // Order matters: records are stored before the stored procedure reads Dd_Card for the
            // same window and configuration id, and the time is stamped last, so a throw from
            // either step leaves the row due on the next pass.
            InsertDdCard(lstCardResult, "自动同步", model.Id);
            DdCardToKCard(checkDateFrom, checkDateTo, model.Id);
            // Reached even when some batches failed above, so a completed run always clears the
            // count and records the sync time.
            SetDDAsncErrCount(0, model.Id);
            SetDDAsncTime(model.Id);
            dd.WriteLog("SelectAll", "finish", "自动获取结束", checkDateFrom + "~" + checkDateTo, "autoSync", "自动同步 AppName：" + model.AppName);

            WriteLog("获取打卡结束！AppName：" + model.AppName);
            return;
        }

        /// <summary>
        /// 钉钉考勤表转K6打卡表
        /// </summary>
        public void DdCardToKCard(string beginTime, string endTime, int id)
        {
            // Passes the window and configuration id to the stored procedure SP_DDReciveData; on
            // MySQL the procedure takes the same values under p_-prefixed names, so DBType selects
            // the parameter names.
            THRCommand cmd = new THRCommand();
            cmd.SqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "SP_DDReciveData";
            if (THRDAL.DBType != DBType.MySql)
            {
                cmd.Parameters.AddWithValue("@begin_time", beginTime);
                cmd.Parameters.AddWithValue("@end_time", endTime);
                cmd.Parameters.AddWithValue("@DdAttCardBasicId", id);
            }
            else
            {
                cmd.Parameters.AddWithValue("@p_begin_time", beginTime);
                cmd.Parameters.AddWithValue("@p_end_time", endTime);
                cmd.Parameters.AddWithValue("@p_DdAttCardBasicId", id);
            }
            THRDAL dal = new THRDAL();
            dal.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// 设置错误次数
        /// </summary>
        public void SetDDAsncErrCount(int count, int Id)
        {
            // Writes an absolute value, not an increment; callers pass 0 to reset or the loaded
            // count plus one.
            string sql = @"update DdAttCardBasic set AutoAsyncErrCount=@AutoAsyncErrCount where Id=@Id";
            THRCommand cmd = new THRCommand(sql);
            cmd.Parameters.Add("@AutoAsyncErrCount", System.Data.SqlDbType.Int).Value = count;
            cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = Id;
            THRDAL dal = new THRDAL();
            dal.ExecuteNonQuery(cmd);
        }
        /// <summary>
        /// 设置成功更新时间
        /// </summary>
        public void SetDDAsncTime(int Id)
        {
            // The time comes from the database clock (GETDATE on SQL Server, NOW on MySQL), while
            // CheckTime compares it with DateTime.Now on this machine, so the one-hour and
            // one-minute guards assume both clocks and time zones agree.
            string sql = @"update DdAttCardBasic set LastAutoSyncTime=GETDATE() WHERE ID=@ID;";
            if (THRDAL.DBType == DBType.MySql)
            {
                sql = @"update DdAttCardBasic set LastAutoSyncTime=NOW() WHERE ID=@ID;";
            }
            THRCommand cmd = new THRCommand(sql);
            cmd.Parameters.Add("@ID", System.Data.SqlDbType.Int).Value = Id;
            THRDAL dal = new THRDAL();
            dal.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// 插入Dd_Card数据，ID为不用插入
        /// </summary>
        /// <param name="input">考勤记录</param>
        /// <param name="userId">当前用户ID</param>
        /// <param name="id">配置ID</param>
        public void InsertDdCard(List<CardResultDtoInfo> input, string userId, int id)
        {
            // Each record gets its own THRDAL and command. A row is written only when no Dd_Card
            // row has the same date, time, user, address and configuration id, so a window fetched
            // again, or windows that overlap, do not duplicate punches.
            foreach (var item in input)
            {
                THRDAL dal = new THRDAL();
                string sql = @"IF NOT EXISTS(SELECT 1 FROM Dd_Card WHERE Card_Date=@Card_Date AND Card_Time=@Card_Time And UserId=@UserId AND UserAddress=@UserAddress and DdAttCardBasicId=@DdAttCardBasicId) ";
                sql += @"BEGIN Insert Dd_Card(UserId,Card_Date,Card_Time,SourceType,UserAddress,OutsideRemark,OpDate,OpName,locationResult,deviceId,DdAttCardBasicId,invalidRecordType,invalidRecordMsg,timeResult)values(@UserId,@Card_Date,@Card_Time,@SourceType,@UserAddress,@OutsideRemark,@OpDate,@OpName,@locationResult,@deviceId,@DdAttCardBasicId,@invalidRecordType,@invalidRecordMsg,@timeResult) End";
                if (THRDAL.DBType == DBType.MySql)
                {
                    // The MySQL form has no IF NOT EXISTS block, so the same check is an INSERT
                    // ... SELECT FROM DUAL with WHERE NOT EXISTS.
                    sql = @"Insert Into Dd_Card(UserId,Card_Date,Card_Time,SourceType,UserAddress,OutsideRemark,OpDate,OpName,locationResult,deviceId,DdAttCardBasicId,invalidRecordType,invalidRecordMsg,timeResult) select @UserId,@Card_Date,@Card_Time,@SourceType,@UserAddress,@OutsideRemark,@OpDate,@OpName,@locationResult,@deviceId,@DdAttCardBasicId,@invalidRecordType,@invalidRecordMsg,@timeResult FROM DUAL WHERE NOT EXISTS(SELECT 1 FROM Dd_Card WHERE Card_Date=@Card_Date AND Card_Time=@Card_Time And UserId=@UserId AND UserAddress=@UserAddress and DdAttCardBasicId=@DdAttCardBasicId);";
                }
                THRCommand cmd = new THRCommand(sql);
                cmd.Parameters.Add("@UserId", System.Data.SqlDbType.VarChar, 50).Value = item.userId;
                // workDate and userCheckTime arrive as millisecond timestamps in strings;
                // ConvertToTime turns them into local DateTime values and uses the current time
                // for empty or bad input.
                cmd.Parameters.Add("@Card_Date", System.Data.SqlDbType.DateTime).Value = ConvertToTime(item.workDate);
                cmd.Parameters.Add("@Card_Time", System.Data.SqlDbType.DateTime).Value = ConvertToTime(item.userCheckTime);
                cmd.Parameters.Add("@SourceType", System.Data.SqlDbType.VarChar, 50).Value = item.sourceType;
                // A null address becomes an empty string so the equality test in the existence
                // check can match; a NULL never compares equal in SQL.
                cmd.Parameters.Add("@UserAddress", System.Data.SqlDbType.VarChar, 500).Value = string.IsNullOrEmpty(item.userAddress) ? "" : item.userAddress;
                // isLegal is appended to the remark only when a remark exists; an empty remark
                // stays empty.
                cmd.Parameters.Add("@OutsideRemark", System.Data.SqlDbType.VarChar, 500).Value = string.IsNullOrEmpty(item.outsideRemark) ? "" : item.outsideRemark + item.isLegal;
                cmd.Parameters.Add("@OpDate", System.Data.SqlDbType.VarChar, 50).Value = DateTime.Now;
                // OpName receives the userId argument, which GetCard passes as its fixed label.
                cmd.Parameters.Add("@OpName", System.Data.SqlDbType.VarChar, 50).Value = userId;
                cmd.Parameters.Add("@locationResult", System.Data.SqlDbType.VarChar, 20).Value = string.IsNullOrEmpty(item.locationResult) ? "" : item.locationResult;
                cmd.Parameters.Add("@deviceId", System.Data.SqlDbType.VarChar, 50).Value = string.IsNullOrEmpty(item.deviceId) ? "" : item.deviceId;
                cmd.Parameters.Add("@DdAttCardBasicId", System.Data.SqlDbType.Int).Value = id;
                cmd.Parameters.Add("@invalidRecordType", System.Data.SqlDbType.VarChar, 20).Value = item.invalidRecordType ?? "";
                cmd.Parameters.Add("@invalidRecordMsg", System.Data.SqlDbType.VarChar, 100).Value = item.invalidRecordMsg ?? "";
                cmd.Parameters.Add("@timeResult", System.Data.SqlDbType.VarChar, 200).Value = item.timeResult ?? "";
                try
                {
                    // A failed execute is rolled back and the stored exception is thrown. It
                    // passes up through GetCard, so the remaining records, the stored procedure
                    // and the time stamp are skipped and the row stays due.
                    if (!dal.ExecuteNonQuery(cmd))
                    {
                        dal.RollBack();
                        throw dal.LastException;
                    }
                }
                finally
                {
                    dal.Close();
                }
            }
        }
        private DingDingClass dd = new DingDingClass();
        /// <summary>
        /// Set by ExecuteAsync and read by GetCard's waits between requests.
        /// </summary>
        private CancellationToken _stoppingToken;


        /// <summary>
        /// 时间戳转时间
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        private DateTime ConvertToTime(string timeStamp)
        {
            // Empty or unparsable input returns the current time instead of failing.
            DateTime m_Time = DateTime.Now;
            if (string.IsNullOrEmpty(timeStamp))
            {
                return m_Time;
            }
            try
            {
                // The Unix epoch is passed through the current time zone's ToLocalTime, so the
                // result is in local time.
                DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                // Appending four zeros multiplies the millisecond count by 10,000, which gives the
                // 100-nanosecond ticks TimeSpan expects: "1500" becomes 15000000 ticks, 1.5
                // seconds after the epoch. long.Parse throws on non-digits, and the catch then
                // returns the current time.
                long lTime = long.Parse(timeStamp + "0000");
                TimeSpan toNow = new TimeSpan(lTime);
                m_Time = dtStart.Add(toNow);
            }
            catch (Exception)
            {
                return m_Time;
            }
            return m_Time;
        }



        public void GetDdAttCardBasic()
        {
            // Reads every configuration row on each pass, so counts and stamps written during one
            // run are seen on the next pass.
            THRDAL dal = new THRDAL();
            System.Data.Common.DbDataReader returnReader = null;
            try
            {
                returnReader = dal.ExecuteReader(@"Select * from DdAttCardBasic ");
                if (returnReader != null)
                {
                    while (returnReader.Read())
                    {
                        // Empty columns get defaults: EnableAytoSync 0, AutoSyncTime and
                        // DefaultDate "0", SyncTimeType "1", AutoSyncType "0", error count 0. Each
                        // TimeType flag is true only when its column text is exactly "1".
                        // Convert.ToInt16 throws for an Id outside the short range.
                        DdNewAttCardBasicDto model = new DdNewAttCardBasicDto()
                        {
                            AppKey = returnReader["AppKey"].ToString(),
                            AppSecret = returnReader["AppSecret"].ToString(),
                            UserCondition = returnReader["UserCondition"].ToString(),
                            CheckDateFrom = string.IsNullOrEmpty(returnReader["CheckDateFrom"].ToString()) ? "" : Convert.ToDateTime(returnReader["CheckDateFrom"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"),
                            CheckDateTo = string.IsNullOrEmpty(returnReader["CheckDateTo"].ToString()) ? "" : Convert.ToDateTime(returnReader["CheckDateTo"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"),
                            EnableAytoSync = string.IsNullOrEmpty(returnReader["EnableAytoSync"].ToString()) ? 0 : Convert.ToInt32(returnReader["EnableAytoSync"]),
                            AutoSyncUserCondition = returnReader["AutoSyncUserCondition"].ToString(),
                            AutoSyncTime = string.IsNullOrEmpty(returnReader["AutoSyncTime"].ToString()) ? "0" : returnReader["AutoSyncTime"].ToString(),
                            DefaultDate = string.IsNullOrEmpty(returnReader["DefaultDate"].ToString()) ? "0" : returnReader["DefaultDate"].ToString(),
                            LastAutoSyncTime = string.IsNullOrEmpty(returnReader["LastAutoSyncTime"].ToString()) ? "" : returnReader["LastAutoSyncTime"].ToString(),
                            AutoAsyncErrCount = string.IsNullOrEmpty(returnReader["AutoAsyncErrCount"].ToString()) ? 0 : Convert.ToInt32(returnReader["AutoAsyncErrCount"]),
                            SyncTimeType = string.IsNullOrEmpty(returnReader["SyncTimeType"].ToString()) ? "1" : returnReader["SyncTimeType"].ToString(),
                            AutoSyncType = string.IsNullOrEmpty(returnReader["AutoSyncType"].ToString()) ? "0" : returnReader["AutoSyncType"].ToString(),
                            TimeType0 = returnReader["TimeType0"].ToString() == "1" ? true : false,
                            TimeType1 = returnReader["TimeType1"].ToString() == "1" ? true : false,
                            TimeType2 = returnReader["TimeType2"].ToString() == "1" ? true : false,
                            TimeType3 = returnReader["TimeType3"].ToString() == "1" ? true : false,
                            TimeType4 = returnReader["TimeType4"].ToString() == "1" ? true : false,
                            TimeType5 = returnReader["TimeType5"].ToString() == "1" ? true : false,
                            TimeType6 = returnReader["TimeType6"].ToString() == "1" ? true : false,
                            TimeType7 = returnReader["TimeType7"].ToString() == "1" ? true : false,
                            TimeType8 = returnReader["TimeType8"].ToString() == "1" ? true : false,
                            TimeType9 = returnReader["TimeType9"].ToString() == "1" ? true : false,
                            TimeType10 = returnReader["TimeType10"].ToString() == "1" ? true : false,
                            TimeType11 = returnReader["TimeType11"].ToString() == "1" ? true : false,
                            TimeType12 = returnReader["TimeType12"].ToString() == "1" ? true : false,
                            TimeType13 = returnReader["TimeType13"].ToString() == "1" ? true : false,
                            TimeType14 = returnReader["TimeType14"].ToString() == "1" ? true : false,
                            TimeType15 = returnReader["TimeType15"].ToString() == "1" ? true : false,
                            TimeType16 = returnReader["TimeType16"].ToString() == "1" ? true : false,
                            TimeType17 = returnReader["TimeType17"].ToString() == "1" ? true : false,
                            TimeType18 = returnReader["TimeType18"].ToString() == "1" ? true : false,
                            TimeType19 = returnReader["TimeType19"].ToString() == "1" ? true : false,
                            TimeType20 = returnReader["TimeType20"].ToString() == "1" ? true : false,
                            TimeType21 = returnReader["TimeType21"].ToString() == "1" ? true : false,
                            TimeType22 = returnReader["TimeType22"].ToString() == "1" ? true : false,
                            TimeType23 = returnReader["TimeType23"].ToString() == "1" ? true : false,
                            AppName = returnReader["AppName"].ToString(),
                            Id = Convert.ToInt16(returnReader["Id"])
                        };
                        // AutoSyncMinutes is kept within 0 to 59 and falls back to 16 when empty
                        // or out of range. Non-numeric text throws from Convert.ToInt16, and
                        // ExecuteAsync's catch then ends the pass.
                        string syncMinutes = returnReader["AutoSyncMinutes"].ToString();
                        if (!string.IsNullOrEmpty(syncMinutes))
                        {
                            short min = Convert.ToInt16(syncMinutes);
                            if (min > 59 || min < 0)
                            {
                                syncMinutes = "16";
                            }
                        }
                        else
                        {
                            syncMinutes = "16";
                        }
                        model.AutoSyncMinutes = syncMinutes;
                        #region linux日期格式兼容
                        // Reparses the three date columns from the raw column text and rewrites
                        // them as yyyy-MM-dd HH:mm:ss. A failed parse keeps the value set above,
                        // so an empty LastAutoSyncTime stays empty.
                        if (THRDAL.IsLinux())
                        {
                            DateTime initTime;
                            var isSuccess = DateTime.TryParse(returnReader["CheckDateFrom"].ToString(), out initTime);
                            if (isSuccess)
                            {
                                model.CheckDateFrom = initTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            isSuccess = DateTime.TryParse(returnReader["CheckDateTo"].ToString(), out initTime);
                            if (isSuccess)
                            {
                                model.CheckDateTo = initTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            isSuccess = DateTime.TryParse(returnReader["LastAutoSyncTime"].ToString(), out initTime);
                            if (isSuccess)
                            {
                                model.LastAutoSyncTime = initTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        #endregion

                        // Rows without AppKey or AppSecret are skipped before CheckTime runs, so
                        // their schedule and error count are never touched. GetCard runs while
                        // this reader is still open, one row at a time.
                        if (!String.IsNullOrEmpty(model.AppKey) && !String.IsNullOrEmpty(model.AppSecret) && CheckTime(model))
                        {
                            GetCard(model);
                        }
                    }
                    returnReader.Close();

                }
            }
            finally
            {
                if (returnReader != null)
                {
                    returnReader.Close();
                }
                dal.Close();
            }

        }
        /// <summary>
        /// Shared by all Worker instances for the life of the process; only the DDFieldMap_UserId
        /// entry is ever stored.
        /// </summary>
        private static Dictionary<string, string> _ddFieldMapCache = new Dictionary<string, string>();
    }
    /// <summary> 
    /// 考勤结果DTO，对于异常打卡时表示为异常打卡，有打卡记录时对应CheckRecordDto
    /// </summary>
    public class CardResultDtoInfo : MyHRBLL.ALDD.Dto.CardResultDtoInfo
    {
        /// <summary>
        /// Extra fields that InsertDdCard writes to Dd_Card; it stores each null as an empty
        /// string.
        /// </summary>
        public string deviceId { get; set; }
        public string invalidRecordType { get; set; }
        public string invalidRecordMsg  { get; set; }
        public string timeResult { get; set; }
    }
    /// <summary> 
    /// 获取钉钉考勤结果
    /// </summary>
    public class resultCardResultDto : MyHRBLL.ALDD.Dto.CardResultDto
    {
        /// <summary>
        /// Kept as a string: GetCard compares it with "0" to detect success and with "90002" to
        /// decide on a retry.
        /// </summary>
        public string errcode { get; set; }
        public string errmsg { get; set; }
        /// <summary>
        /// Records of one batch; GetCard reads them only when errcode is "0".
        /// </summary>
        public List<CardResultDtoInfo> recordresult { get; set; }
    }
}

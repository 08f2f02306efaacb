/*
 * Checks one full automatic run. A due minute-mode account must store exactly its windowed punches
 * in Dd_Card and KCard, clear its error count, stamp its sync time and log the end of the run. A
 * second GetCard over the same window, with no app listed, must then add nothing.
 */
using MyHRBLL.ALDD.Dto;
using System;
using System.Linq;
using Xunit;

namespace HrDDCardAutoSyn.Tests
{
    public class CardSyncTests
    {
        [Fact]
        public void DueAccountSyncsRecordsOfTheWindowInBatchesOnce()
        {
            TestEnvironment.Reset();
            DateTime today = DateTime.Today;
            // 52 employees, one left out by the user condition: 51 users, so two batches go out.
            TestEnvironment.Execute("insert into A01(A0188) values " + string.Join(",", Enumerable.Range(2001, 52).Select(i => "(" + i + ")")));
            // 2030's punch is three days old and falls outside the window, and 2051 is excluded,
            // which leaves 2001 and 2052 as the two expected rows.
            object[] records = new object[]
            {
                new { userId = "2001", userCheckTime = today.AddDays(-1).AddHours(8).AddSeconds(7).ToString("yyyy-MM-dd HH:mm:ss"), sourceType = "ATM" },
                new { userId = "2052", userCheckTime = today.AddHours(18).ToString("yyyy-MM-dd HH:mm:ss"), sourceType = "USER" },
                new { userId = "2030", userCheckTime = today.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss"), sourceType = "ATM" },
                new { userId = "2051", userCheckTime = today.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss"), sourceType = "ATM" },
            };
            TestEnvironment.WriteData(new object[] { new { appkey = "syncKey", appsecret = "syncSecret" } }, records);
            // Minute mode, never synced: due at once. Window: yesterday 00:00 to tomorrow 00:00.
            int id = TestEnvironment.AddAccount("AppName,AppKey,AppSecret,EnableAytoSync,SyncTimeType,AutoSyncType,DefaultDate,AutoSyncUserCondition,AutoAsyncErrCount",
                "sync", "syncKey", "syncSecret", 1, 2, 1, -1, "A0188 <> 2051", 0);

            new Worker().GetDdAttCardBasic();

            Assert.Equal(2L, TestEnvironment.Scalar("select count(*) from Dd_Card where DdAttCardBasicId=@p0", id));
            // Card_Time keeps the seconds, while Card_Date holds only the day, as the next
            // assertion checks.
            Assert.Equal(today.AddDays(-1).AddHours(8).AddSeconds(7), TestEnvironment.Scalar("select Card_Time from Dd_Card where UserId='2001'"));
            Assert.Equal(today.AddDays(-1), TestEnvironment.Scalar("select Card_Date from Dd_Card where UserId='2001'"));
            Assert.Equal(today.AddHours(18), TestEnvironment.Scalar("select Card_Time from Dd_Card where UserId='2052'"));
            // Each KCard row must point back to its Dd_Card row by DdCardId and carry the same
            // punch time.
            Assert.Equal(2L, TestEnvironment.Scalar("select count(*) from KCard k join Dd_Card d on d.Id=k.DdCardId and d.Card_Time=k.Card_Time"));
            Assert.Equal(0, TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic"));
            Assert.True((DateTime.Now - (DateTime)TestEnvironment.Scalar("select LastAutoSyncTime from DdAttCardBasic")).TotalMinutes < 1);
            Assert.Equal("自动获取结束", TestEnvironment.Scalar("select ErrMsg from DdSyncLog"));

            // The same window again, with the app gone from DingTalk's list: the cached token is used,
            // and nothing is added to either table.
            TestEnvironment.WriteData(new object[0], records);
            long mark = TestEnvironment.LogLength();
            // GetCard is called directly with a model shaped like the row, so the run happens even
            // though the row was just stamped.
            new Worker().GetCard(new DdNewAttCardBasicDto { Id = id, AppName = "sync", AppKey = "syncKey", AppSecret = "syncSecret", AutoSyncUserCondition = "A0188 <> 2051", DefaultDate = "-1", AutoSyncType = "1" });
            Assert.Contains("获取打卡结束", TestEnvironment.LogSince(mark));
            Assert.Equal(2L, TestEnvironment.Scalar("select count(*) from Dd_Card"));
            Assert.Equal(2L, TestEnvironment.Scalar("select count(*) from KCard"));
        }
    }
}

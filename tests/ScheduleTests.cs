/*
 * Tests when an account counts as due. The hourly test calls CheckTime on in-memory models. The
 * minute test seeds eight rows, runs GetDdAttCardBasic once, and judges each row by its stamp and
 * its remaining error count.
 */
using MyHRBLL.ALDD.Dto;
using System;
using System.Linq;
using Xunit;

namespace HrDDCardAutoSyn.Tests
{
    public class ScheduleTests
    {
        private static string Ago(TimeSpan span)
        {
            return (DateTime.Now - span).ToString("yyyy-MM-dd HH:mm:ss");
        }

        [Fact]
        public void HourlyModeSyncsOnceInItsHour()
        {
            TestEnvironment.Reset();
            int id = TestEnvironment.AddAccount("AppName,AutoAsyncErrCount", "hourly", 2);
            Worker worker = new Worker();
            Func<string, int, DdNewAttCardBasicDto> model = (last, count) => new DdNewAttCardBasicDto
            {
                Id = id, AppName = "hourly", EnableAytoSync = 1, SyncTimeType = "1", AutoSyncTime = DateTime.Now.Hour.ToString(), LastAutoSyncTime = last, AutoAsyncErrCount = count
            };

            // Within its hour, an account that was never synced, or was last synced two hours ago,
            // is due while its count is under 4. An account synced ten minutes ago, one at count
            // 4, and a disabled one are not due.
            Assert.True(worker.CheckTime(model("", 0)));
            Assert.True(worker.CheckTime(model(Ago(TimeSpan.FromHours(2)), 3)));
            Assert.False(worker.CheckTime(model(Ago(TimeSpan.FromMinutes(10)), 0)));
            Assert.False(worker.CheckTime(model("", 4)));
            Assert.False(worker.CheckTime(model(Ago(TimeSpan.FromHours(2)), 4)));
            DdNewAttCardBasicDto disabled = model("", 0);
            disabled.EnableAytoSync = 0;
            Assert.False(worker.CheckTime(disabled));
            // Not being due within its own hour leaves the stored count untouched.
            Assert.Equal(2, TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic"));

            // Outside its hour the account is not due, and its error count is set back to 0.
            DdNewAttCardBasicDto otherHour = model(Ago(TimeSpan.FromHours(2)), 2);
            otherHour.AutoSyncTime = ((DateTime.Now.Hour + 1) % 24).ToString();
            Assert.False(worker.CheckTime(otherHour));
            Assert.Equal(0, TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic"));
        }

        [Fact]
        public void MinuteModeRowsFromTheDatabaseSyncAtTheirMinute()
        {
            TestEnvironment.Reset();
            TestEnvironment.WriteData(new object[] { new { appkey = "minuteKey", appsecret = "minuteSecret" } }, new object[0]);
            DateTime now = DateTime.Now;
            string columns = "AppName,AppKey,AppSecret,EnableAytoSync,SyncTimeType,AutoSyncType,DefaultDate,AutoSyncMinutes,LastAutoSyncTime,AutoAsyncErrCount,TimeType" + now.Hour;
            Func<string, object, object, int, int, int> account = (secret, minutes, last, count, flag) =>
                TestEnvironment.AddAccount(columns, "minute", "minuteKey", secret, 1, 2, 0, 0, minutes, last, count, flag);
            DateTime twoMinutesAgo = now.AddMinutes(-2);
            // The arguments after the secret fill AutoSyncMinutes, LastAutoSyncTime,
            // AutoAsyncErrCount and the current hour's flag.
            int due = account("minuteSecret", now.Minute, twoMinutesAgo, 0, 1);
            int justSynced = account("minuteSecret", now.Minute, now.AddSeconds(-30), 2, 1);
            int hourOff = account("minuteSecret", now.Minute, twoMinutesAgo, 1, 0);
            int otherMinute = account("minuteSecret", (now.Minute + 1) % 60, twoMinutesAgo, 3, 1);
            int blocked = account("minuteSecret", now.Minute, twoMinutesAgo, 4, 1);
            // With minute 99, the test expects a stamp only when the current minute is 16, as
            // asserted below.
            int outOfRange = account("minuteSecret", 99, twoMinutesAgo, 0, 1);
            // This row was never synced, its hour flag is off and its minute is different, yet it
            // is still expected to be stamped, because a missing LastAutoSyncTime makes the
            // account due at once.
            int neverSynced = account("minuteSecret", now.Minute + 1, DBNull.Value, 0, 0);
            // An empty secret keeps this row out of the run, so its count of 3 survives.
            int noSecret = account("", now.Minute, DBNull.Value, 3, 1);

            new Worker().GetDdAttCardBasic();

            // A row counts as stamped when LastAutoSyncTime is a date no earlier than one second
            // before the test's now, so seeded values do not count.
            Func<int, bool> stamped = id => TestEnvironment.Scalar("select LastAutoSyncTime from DdAttCardBasic where Id=@p0", id) is DateTime last && last > now.AddSeconds(-1);
            Func<int, object> count = id => TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic where Id=@p0", id);
            Assert.True(stamped(due));
            Assert.True(stamped(neverSynced));
            Assert.Equal(now.Minute == 16, stamped(outOfRange));
            foreach (int id in new[] { justSynced, hourOff, otherMinute, blocked, noSecret })
            {
                Assert.False(stamped(id));
            }
            // When not due the count goes back to 0; a blocked account and a skipped one keep theirs.
            Assert.Equal(new object[] { 0, 0, 0, 4, 3 }, new[] { justSynced, hourOff, otherMinute, blocked, noSecret }.Select(count));
        }
    }
}

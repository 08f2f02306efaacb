using MyHRBLL.ALDD.Dto;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HrDDCardAutoSyn.Tests
{
    public class FailureTests
    {
        [Fact]
        public void FailuresAreCountedAndLoggedAndTheRunGoesOn()
        {
            TestEnvironment.Reset();
            TestEnvironment.WriteData(new object[] { new { appkey = "failKey", appsecret = "failSecret" }, new { appkey = "refusedKey", appsecret = "refusedSecret" } }, new object[0]);
            Worker worker = new Worker();
            Func<int, string, string, DdNewAttCardBasicDto> model = (id, key, secret) => new DdNewAttCardBasicDto
            {
                Id = id, AppName = key, AppKey = key, AppSecret = secret, AutoAsyncErrCount = 1, AutoSyncUserCondition = "", DefaultDate = "0", AutoSyncType = "1"
            };
            Func<int, object> lastSync = id => TestEnvironment.Scalar("select LastAutoSyncTime from DdAttCardBasic where Id=@p0", id);

            // A wrong secret: no token, the count goes up by one, logged to the file and the table.
            int wrong = TestEnvironment.AddAccount("AppName,AutoAsyncErrCount", "wrong", 1);
            long mark = TestEnvironment.LogLength();
            worker.GetCard(model(wrong, "failKey", "wrongSecret"));
            Assert.Contains("Token获取失败", TestEnvironment.LogSince(mark));
            Assert.Equal(2, TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic where Id=@p0", wrong));
            Assert.Equal("40089", TestEnvironment.Scalar("select ErrCode from DdSyncLog"));
            Assert.Equal(DBNull.Value, lastSync(wrong));

            // A user condition that is not valid SQL: logged, nothing stamped.
            int refused = TestEnvironment.AddAccount("AppName,AutoAsyncErrCount", "refused", 1);
            DdNewAttCardBasicDto badCondition = model(refused, "refusedKey", "refusedSecret");
            badCondition.AutoSyncUserCondition = "NoSuchColumn = 1";
            mark = TestEnvironment.LogLength();
            worker.GetCard(badCondition);
            Assert.Contains("人员条件有误", TestEnvironment.LogSince(mark));
            Assert.Equal(1L, TestEnvironment.Scalar("select count(*) from DdSyncLog where ErrMsg like '人员条件有误%'"));
            Assert.Equal(DBNull.Value, lastSync(refused));

            // An eleven-day window that DingTalk refuses: each of the two batches is logged, and the
            // run still ends by resetting the count and stamping the time.
            TestEnvironment.Execute("insert into A01(A0188) values " + string.Join(",", Enumerable.Range(3001, 51).Select(i => "(" + i + ")")));
            DdNewAttCardBasicDto longWindow = model(refused, "refusedKey", "refusedSecret");
            longWindow.DefaultDate = "-10";
            worker.GetCard(longWindow);
            Assert.Equal(2L, TestEnvironment.Scalar("select count(*) from DdSyncLog where ErrCode='60021'"));
            Assert.Equal(0, TestEnvironment.Scalar("select AutoAsyncErrCount from DdAttCardBasic where Id=@p0", refused));
            Assert.IsType<DateTime>(lastSync(refused));

            // A failed insert throws the database's own exception.
            List<CardResultDtoInfo> tooLong = new List<CardResultDtoInfo> { new CardResultDtoInfo { userId = new string('1', 60), userCheckTime = "1700000000000" } };
            Assert.Throws<MySqlException>(() => worker.InsertDdCard(tooLong, "test", refused));
        }
    }
}

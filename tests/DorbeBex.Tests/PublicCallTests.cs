/*
 * Calls the BLL's public methods and DbHelperSQL directly and checks what they return or write.
 * The rows they need are inserted first through Db. The calls covered are DbHelperSQL's query
 * helpers, expiry and rebuild of the cached terminal list, the employee lookups, the enterprise
 * account list, the service status rows, system log rows, and attendance record uploads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using DBUtility;
using DorbeBex.BLL;
using DorbeBex.Model;
using LTP.Common;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>The BLL's public calls and the data-access classes under them.</summary>
    [Collection("service")]
    public class PublicCallTests
    {
        [Fact]
        public void DbHelperSqlRunsQueriesAndNamesTheDatabase()
        {
            // The default connection names the site database DorbeBex. ExecuteSql returns the
            // total count affected by a two-statement batch, here 2. GetSingle returns null both
            // for a NULL value and for no row. A missing table surfaces as SqlException.
            Assert.Equal("DorbeBex", DbHelperSQL.GetDBName());
            Assert.Equal(2, DbHelperSQL.ExecuteSql("INSERT INTO cyQiYu (QyNO) VALUES ('Q1') INSERT INTO cyQiYu (QyNO) VALUES ('Q1')"));
            Assert.Equal(2, DbHelperSQL.Query("SELECT * FROM cyQiYu WHERE QyNO='Q1'").Tables[0].Rows.Count);
            Assert.Null(DbHelperSQL.GetSingle("SELECT QyName FROM cyQiYu WHERE QyNO='Q1'"));
            Assert.Null(DbHelperSQL.GetSingle("SELECT QyNO FROM cyQiYu WHERE QyNO='none'"));
            Assert.Throws<System.Data.SqlClient.SqlException>(() => DbHelperSQL.ExecuteSql("UPDATE NoSuchTable SET a=1"));
        }

        [Fact]
        public void TheTerminalListIsRebuiltWhenItExpires()
        {
            string sn = ServiceFixture.Register("1");
            Assert.Equal("一区", cache.GetCache(sn).AreaName);
            Db.Exec("UPDATE machines SET AreaName=@p0 WHERE machine_sn=@p1", "二区", sn);
            // The update is not seen yet, because the cached list still serves 一区.
            Assert.Equal("一区", cache.GetCache(sn).AreaName);
            // Storing Macdata again with an absolute expiry 300 ms away and then sleeping 600 ms
            // lets it expire. The next GetCache rebuilds the list and reads 二区.
            DataCache.SetCache("Macdata", DataCache.GetCache("Macdata"), DateTime.Now.AddMilliseconds(300), TimeSpan.Zero);
            Thread.Sleep(600);
            Assert.Equal("二区", cache.GetCache(sn).AreaName);
        }

        [Fact]
        public void EmployeesAreFoundByCardAttendanceNumberAndIdCard()
        {
            LTPCache mac = new LTPCache { DBName = "DorbeBex" };
            const string insert = "INSERT INTO EmpInfo (Name, Kaoqinhao, Gonghao, Shenfenzheng, cardnumber, Status, FK, DeptID) VALUES (@p0, @p1, @p2, @p3, @p4, 1, 0, 31)";
            Db.Exec(insert, "赵六", "K901", "G901", "110101199001011234", "12345");
            Db.Exec(insert, "钱七", "K902", "G902", "110101199001015678", "777");
            Db.Exec(insert, "孙八", "K903", "G903", "110101199001019999", "777");
            string empId = "", kaoqinhao = "", gonghao = "", shenfenzheng = "", name = "", fk = "";
            // Card 12345 is found from the padded 0000012345, so the leading zeros do not stop the
            // match. FK 0 comes back in fk as the string "False".
            EmpInfo.GetEmpByCardNum(mac, "0000012345", ref empId, ref kaoqinhao, ref gonghao, ref shenfenzheng, ref name, ref fk);
            Assert.Equal(new[] { "K901", "G901", "110101199001011234", "赵六", "False" }, new[] { kaoqinhao, gonghao, shenfenzheng, name, fk });

            string shared = "untouched";
            // Card 777 belongs to two employees, so no employee is chosen. Passing one variable
            // for all six ref arguments shows that none of them is written.
            EmpInfo.GetEmpByCardNum(mac, "777", ref shared, ref shared, ref shared, ref shared, ref shared, ref shared);
            Assert.Equal("untouched", shared);

            string byNumber = "", byIdCard = "";
            EmpInfo.GetEmpByKaoqinhao(mac, "K901", ref byNumber, ref gonghao, ref shenfenzheng, ref name, ref fk);
            EmpInfo.GetEmpByShenfenzheng(mac, "110101199001011234", ref byIdCard, ref gonghao, ref kaoqinhao, ref name, ref fk);
            // The lookups by attendance number and by ID card return the same employee id as the
            // lookup by card.
            Assert.Equal(empId, byNumber);
            Assert.Equal(empId, byIdCard);

            // GetGongDiEmp(31) lists the employees of DeptID 31. The overload taking an ID card
            // fills name for that employee.
            Assert.Equal(new[] { "K901", "K902", "K903" }, EmpInfo.GetGongDiEmp(31).Select(e => e.Kaoqinhao).OrderBy(k => k));
            int found = 0;
            EmpInfo.GetGongDiEmp(31, "110101199001015678", ref found, ref shenfenzheng, ref name);
            Assert.Equal("钱七", name);
        }

        [Fact]
        public void GetAllDBListsTheAccountsInTheirDates()
        {
            const string insert = "INSERT INTO Enterprise (Code, DBName, Status, RegDate, EndDate) VALUES (@p0, @p1, @p2, @p3, @p4)";
            Db.Exec(insert, "ACT", "DBA", 1, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
            Db.Exec(insert, "OLD", "DBB", 1, DateTime.Now.AddDays(-9), DateTime.Now.AddDays(-1));
            Db.Exec(insert, "yzt", "DBY", 0, null, null);
            // Only ACT, whose dates surround today, and yzt, with Status 0 and no dates, are
            // listed. OLD, which ended yesterday, is excluded, and so are the fixture's E001 to
            // E003, which have Status 1 and no dates.
            DataTable accounts = new Enterprise().GetAllDB(true);
            Assert.Equal(new[] { "ACT", "yzt" }, accounts.Rows.Cast<DataRow>().Select(r => (string)r["Code"]).OrderBy(c => c));
        }

        [Fact]
        public void ServiceStatusRowsAreAddedReadAndUpdated()
        {
            Model.IntDevServe model = new Model.IntDevServe
            {
                ServeName = "TestServe", ServeDes = "测试", ServePath = "/srv", ServeStatu = "新建",
                StartTime = DateTime.Today, EndTime = DateTime.Today, IsEnable = true, SpanTime = 3
            };
            // Add returns the new id. Update and GetModel by name then see the changed status, and
            // GetList finds exactly one row.
            int id = BLL.IntDevServe.Add(model);
            Model.IntDevServe read = BLL.IntDevServe.GetModel(id);
            Assert.Equal(new object[] { "TestServe", "/srv", DateTime.Today, true, 3 }, new object[] { read.ServeName, read.ServePath, read.StartTime, read.IsEnable, read.SpanTime });

            read.ServeStatu = "运行中";
            Assert.True(BLL.IntDevServe.Update(read));
            Assert.Equal("运行中", BLL.IntDevServe.GetModel("TestServe").ServeStatu);
            Assert.Single(BLL.IntDevServe.GetList("ServeName='TestServe'").Tables[0].Rows);

            // Runing sets the status and moves EndTime to the current time. GetModel of an id with
            // no row returns null.
            BLL.IntDevServe.Runing("TestServe", "暂停");
            read = BLL.IntDevServe.GetModel(id);
            Assert.Equal("暂停", read.ServeStatu);
            Assert.True(DateTime.Now - read.EndTime < TimeSpan.FromMinutes(1));
            Assert.Null(BLL.IntDevServe.GetModel(-5));
        }

        [Fact]
        public void ASystemLogRowCarriesTheClientsIpAndName()
        {
            // The row goes to C2's SysLog, and its ID is returned. UserName is 系统服务, UserID is -1
            // and Category is ModuleDo.
            int id = BLL.AccessLog.Instance.AddModuleDoBySysServer("人脸识别HW", "手工记录", "10.1.2.3", "客户端", "C2");
            DataRow row = Db.Rows("SELECT * FROM [C2].dbo.SysLog WHERE ID=@p0", id).Rows[0];
            Assert.Equal(new object[] { "10.1.2.3", "客户端", "系统服务", -1, "ModuleDo", "手工记录" },
                new[] { row["ClientIP"], row["ClientName"], row["UserName"], row["UserID"], row["Category"], row["Message"] });
        }

        [Fact]
        public void RecordsAddedWithAnEmpIdOrAsAList()
        {
            LTPCache mac = cache.GetCache(ServiceFixture.Register("1"));
            // The start of the current hour, so the records share one time that stays within
            // today.
            DateTime time = DateTime.Today.AddHours(DateTime.Now.Hour);
            KqJLUpload.AddJL(mac, 66, "110101199001016666", "周九", "K066", "", time, "photoes");
            // Builds one upload item for this terminal at that time. Every item gets a fresh photo
            // in photoes and an empty photo.
            AcceptLogsItem Item(string id, string temperature) => new AcceptLogsItem
            {
                sn = mac.machine_sn, user_id = id, recog_time = time.ToString("yyyy-MM-dd HH:mm:ss"), photoes = ServiceFixture.Photo(), photo = "", temperature = temperature
            };
            List<AcceptLogsItem> list = new List<AcceptLogsItem> { Item("K067", ""), Item("K068", "") };
            list[1].photoes = "";
            // The list upload adds K067 and K068 after the single record K066. K067's photo name
            // ends with -K067.JPEG.
            KqJLUpload.AddJL(mac, list, "", "photoes");
            DataTable rows = Db.Rows("SELECT BadgeNumber, photopath, photoname FROM KqJLLS_temp WHERE machine_sn=@p0 ORDER BY BadgeNumber", mac.machine_sn);
            Assert.Equal(new[] { "K066", "K067", "K068" }, rows.Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // K068 has no photo, so it keeps none of K067's
            Assert.EndsWith("-K067.JPEG", (string)rows.Rows[1]["photoname"]);
            Assert.Equal(new object[] { "", "" }, new[] { rows.Rows[2]["photopath"], rows.Rows[2]["photoname"] });

            mac = cache.GetCache(ServiceFixture.Register("4", area: "16"));
            // In mode 4, a record with a temperature also writes 36.5 to KqTemperature under emp
            // id 88.
            KqJLUpload.AddJL(mac, new List<AcceptLogsItem> { Item("K088", "36.5") }, 88, "", "", "photoes");
            Assert.Equal(36.5, Db.Scalar("SELECT Temperature FROM KqTemperature WHERE EmpID=88"));
        }
    }
}

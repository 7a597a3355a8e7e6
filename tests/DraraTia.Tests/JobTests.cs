/*
 * Integration tests that call the web app over HTTP through WebApplicationFactory and compare each
 * endpoint's response body with an exact expected string. Sql writes to the database directly.
 * Post turns alternating name/value arguments into a form body. SeedAdmin resets the accounts, and
 * LoggedIn returns a client whose cookie carries an admin session. Because the tables are shared,
 * tests that depend on table contents first write or reset the rows they need.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using Xunit;

namespace DraraTia.Tests
{
    // 每个功能一个测试，经 HTTP 调用真实的 Startup 与 MariaDB（DRARATIA_CONNSTR）；测试共用一个数据库，依次运行
    public class JobTests : IClassFixture<WebApplicationFactory<Startup>>
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture; each CreateClient call gives a
        /// separate client, so sessions don't leak between clients.
        /// </summary>
        private readonly WebApplicationFactory<Startup> factory;

        public JobTests(WebApplicationFactory<Startup> factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Opens a new connection per call and discards any result; the string may hold several
        /// semicolon-separated statements, as SeedAdmin's does.
        /// </summary>
        private static void Sql(string sql)
        {
            using MySqlConnection conn = new MySqlConnection(WebConStr.GetConnStr());
            conn.Open();
            new MySqlCommand(sql, conn).ExecuteNonQuery();
        }

        private static async Task<string> Post(HttpClient client, string url, params string[] form)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            // form is read as name, value, name, value; an odd count throws at form[i + 1], e.g.
            // ("username","admin","password","a1") gives two pairs.
            for (int i = 0; i < form.Length; i += 2) pairs.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            HttpResponseMessage res = await client.PostAsync(url, new FormUrlEncodedContent(pairs));
            // The status code isn't checked, so an error page body becomes the string the test
            // compares.
            return await res.Content.ReadAsStringAsync();
        }

        // 账户表只留 Id 1 的 admin/a1
        private static void SeedAdmin()
        {
            // TRUNCATE restarts the auto-increment, so admin is Id 1 and the next created user is
            // Id 2, which Accounts relies on.
            Sql("TRUNCATE TABLE usermanagement; INSERT INTO usermanagement (username, password, userrights, realname, phone) VALUES ('admin', 'a1', 'admin', '张三', '111')");
        }

        private async Task<HttpClient> LoggedIn()
        {
            // Seeding first means every test using LoggedIn wipes any other accounts.
            SeedAdmin();
            HttpClient c = factory.CreateClient();
            // "1" is the success reply; the client keeps the session cookie for later calls.
            Assert.Equal("1", await Post(c, "/Login/UserLogin", "username", "admin", "password", "a1"));
            return c;
        }

        [Fact]
        public async Task Accounts()
        {
            HttpClient anonymous = factory.CreateClient();
            // Both reading and creating are refused without a session, so the anonymous create
            // must not add eve.
            Assert.Equal("请先登录！", await anonymous.GetStringAsync("/UserManagement/readUserInfoData"));
            Assert.Equal("请先登录！", await anonymous.GetStringAsync("/UserManagement/createUser?username=eve&password=e&userrights=admin&realname=E&phone=0"));
            HttpClient c = await LoggedIn();
            Assert.Equal("添加新用户成功！", await c.GetStringAsync("/UserManagement/createUser?username=bob&password=b1&userrights=user&realname=Bob&phone=222"));
            Assert.Equal("该用户名已经存在！", await c.GetStringAsync("/UserManagement/createUser?username=bob&password=x&userrights=user&realname=X&phone=0"));
            // Updates address the user by Id 2, the row bob received after the truncate.
            Assert.Equal("修改用户信息成功！", await c.GetStringAsync("/UserManagement/updateUser?Id=2&username=bob2&password=b2&userrights=user&realname=Bob&phone=333"));
            Assert.Equal("用户名冲突！", await c.GetStringAsync("/UserManagement/updateUser?Id=2&username=admin&password=b2&userrights=user&realname=Bob&phone=333"));
            // Rows are separated by CRLF and fields by semicolons; each row starts with its Id
            // twice.
            Assert.Equal("1;1;admin;a1;admin;张三;111\r\n2;2;bob2;b2;user;Bob;333", await c.GetStringAsync("/UserManagement/readUserInfoData"));
            Assert.Equal("无法删除默认管理员！", await c.GetStringAsync("/UserManagement/deleteUser?Id=1"));
            // The leading-zero form of Id 1 gets the same refusal as Id 1.
            Assert.Equal("无法删除默认管理员！", await c.GetStringAsync("/UserManagement/deleteUser?Id=01"));
            Assert.Equal("删除用户成功！", await c.GetStringAsync("/UserManagement/deleteUser?Id=2"));
            // Deleting the same Id a second time reports it missing rather than succeeding again.
            Assert.Equal("用户Id不存在！", await c.GetStringAsync("/UserManagement/deleteUser?Id=2"));
            Sql("TRUNCATE TABLE usermanagement");
            // The client still answers from its existing session after the table is emptied, and
            // an empty table yields six dash fields.
            Assert.Equal("-;-;-;-;-;-", await c.GetStringAsync("/UserManagement/readUserInfoData"));
        }

        [Fact]
        public async Task LoginAndLogout()
        {
            SeedAdmin();
            HttpClient c = factory.CreateClient();
            Assert.Equal("0", await c.GetStringAsync("/Login/LoginValidation"));
            Assert.Equal("用户名不存在!", await Post(c, "/Login/UserLogin", "username", "nobody", "password", "a1"));
            Assert.Equal("密码错误！", await Post(c, "/Login/UserLogin", "username", "admin", "password", "wrong"));
            // Plain PostAsync is used instead of Post so the response headers can be inspected;
            // GetValues throws if no Set-Cookie header is sent.
            HttpResponseMessage res = await c.PostAsync("/Login/UserLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "admin", ["password"] = "a1" }));
            Assert.Equal("1", await res.Content.ReadAsStringAsync());
            Assert.Contains("samesite=strict", string.Join(";", res.Headers.GetValues("Set-Cookie")));
            // The session reply holds the seeded account fields plus two more values.
            Assert.Equal("admin;a1;admin;张三;111;distributor;/Default.html", await c.GetStringAsync("/Login/LoginValidation"));
            Assert.Equal("/Default.html", await c.GetStringAsync("/Login/UserLogout"));
            Assert.Equal("0", await c.GetStringAsync("/Login/LoginValidation"));
        }

        [Fact]
        public async Task LoginHandOver()
        {
            SeedAdmin();
            HttpClient c = factory.CreateClient();
            // A wrong password, or rights that differ from the stored 'admin', both return "0",
            // and the check after them shows no session was created.
            Assert.Equal("0", await Post(c, "/Login/CheckLoginLevel", "username", "admin", "password", "x", "userrights", "admin", "realname", "n", "phone", "9", "sc", "s", "lk", "/x.html"));
            Assert.Equal("0", await Post(c, "/Login/CheckLoginLevel", "username", "admin", "password", "a1", "userrights", "root", "realname", "n", "phone", "9", "sc", "s", "lk", "/x.html"));
            Assert.Equal("0", await c.GetStringAsync("/Login/LoginValidation"));
            Assert.Equal("1", await Post(c, "/Login/CheckLoginLevel", "username", "admin", "password", "a1", "userrights", "admin", "realname", "n", "phone", "9", "sc", "s", "lk", "/x.html"));
            // On success the session keeps the submitted realname, phone, sc and lk rather than
            // the stored 张三 and 111.
            Assert.Equal("admin;a1;admin;n;9;s;/x.html", await c.GetStringAsync("/Login/LoginValidation"));
        }

        [Fact]
        public async Task CheckAppRunning()
        {
            HttpClient c = factory.CreateClient();
            // With no rows inserted while it runs, the call answers "0".
            Assert.Equal("0", await c.GetStringAsync("/Login/CheckAppRunning"));
            // Starts a second call in the background while eight realdata rows are inserted 150 ms
            // apart, about 1.2 s in all; the call must then answer "1".
            Task<string> running = Task.Run(() => c.GetStringAsync("/Login/CheckAppRunning"));
            for (int i = 0; i < 8; i++)
            {
                Sql("INSERT INTO realdata () VALUES ()");
                await Task.Delay(150);
            }
            Assert.Equal("1", await running);
        }

        [Fact]
        public async Task Plants()
        {
            Assert.Equal("请先登录！", await Post(factory.CreateClient(), "/ProductLine/saveConfigPlants", "plantNumber", "0"));
            HttpClient c = await LoggedIn();
            // plantNumber gives the count, and names are read from plantName1 up to plantNameN;
            // loadPlants returns them in order with Ids as strings.
            Assert.Equal("工厂配置成功！", await Post(c, "/ProductLine/saveConfigPlants", "plantNumber", "2", "plantName1", "P1", "plantName2", "P2"));
            Assert.Equal("[{\"Id\":\"1\",\"plantname\":\"P1\"},{\"Id\":\"2\",\"plantname\":\"P2\"}]", await c.GetStringAsync("/ProductLine/loadPlants"));
            // A count of 0 clears the plants, after which loadPlants answers "no Data".
            Assert.Equal("工厂配置已清空！", await Post(c, "/ProductLine/saveConfigPlants", "plantNumber", "0"));
            Assert.Equal("no Data", await c.GetStringAsync("/ProductLine/loadPlants"));
        }

        [Fact]
        public async Task ProductLines()
        {
            Assert.Equal("请先登录！", await Post(factory.CreateClient(), "/ProductLine/updateProductLines", "lineNumber", "0"));
            HttpClient c = await LoggedIn();
            // Each line takes four indexed fields, numbered from 1 like the plants.
            Assert.Equal("产线配置成功！", await Post(c, "/ProductLine/updateProductLines", "lineNumber", "1",
                "productLineName1", "L1", "productLineIP1", "127.0.0.1", "productLinePort1", "502", "productLinePlant1", "P1"));
            Assert.Equal("[{\"Id\":\"1\",\"productlinename\":\"L1\",\"ipaddress\":\"127.0.0.1\",\"portnumber\":\"502\",\"plantname\":\"P1\"}]",
                await c.GetStringAsync("/ProductLine/readProductLines"));
            Assert.Equal("清空产线配置成功！", await Post(c, "/ProductLine/updateProductLines", "lineNumber", "0"));
            Assert.Equal("no Data", await c.GetStringAsync("/ProductLine/readProductLines"));
        }

        [Fact]
        public async Task LineServer()
        {
            Assert.Equal("请先登录！", await Post(factory.CreateClient(), "/ProductLine/saveConfigServer", "terminalIP", "127.0.0.1", "terminalPort", "9000"));
            HttpClient c = await LoggedIn();
            Assert.Equal("产线服务器配置成功！", await Post(c, "/ProductLine/saveConfigServer", "terminalIP", "127.0.0.1", "terminalPort", "9000"));
            // The single saved server comes back as the row with Id 1.
            Assert.Equal("[{\"Id\":\"1\",\"ipaddress\":\"127.0.0.1\",\"portnumber\":\"9000\"}]", await c.GetStringAsync("/ProductLine/loadServer"));
        }

        [Fact]
        public async Task Entrance()
        {
            HttpClient c = await LoggedIn();
            // Replies are ignored here; these calls only set up the server and two lines in
            // different plants.
            await Post(c, "/ProductLine/saveConfigServer", "terminalIP", "127.0.0.2", "terminalPort", "9001");
            await Post(c, "/ProductLine/updateProductLines", "lineNumber", "2",
                "productLineName1", "L1", "productLineIP1", "127.0.0.1", "productLinePort1", "502", "productLinePlant1", "P1",
                "productLineName2", "L2", "productLineIP2", "127.0.0.1", "productLinePort2", "503", "productLinePlant2", "P2");
            // The Entrance endpoint must return exactly the same text as the ProductLine one.
            Assert.Equal(await c.GetStringAsync("/ProductLine/readProductLines"), await c.GetStringAsync("/Entrance/readProductLines"));
            // The server entry comes first without an Id, followed only by lines of the requested
            // plant, so L1 in P1 is left out.
            Assert.Equal("[{\"ipaddress\":\"127.0.0.2\",\"portnumber\":\"9001\"},{\"Id\":\"2\",\"productlinename\":\"L2\",\"ipaddress\":\"127.0.0.1\",\"portnumber\":\"503\",\"plantname\":\"P2\"}]",
                await c.GetStringAsync("/Entrance/loadLinesOfPlant?plantName=P2"));
            Assert.Equal("no Data", await c.GetStringAsync("/Entrance/loadLinesOfPlant?plantName=P3"));
        }

        [Fact]
        public async Task DefaultPage()
        {
            string page = await factory.CreateClient().GetStringAsync("/");
            // A fresh client without a session is used, so the page is served without logging in.
            Assert.Contains("/Entrance/readProductLines", page);
        }
    }
}

/*
 * Manages a cookie-based session login for the web pages and a liveness probe for the process that
 * writes data. The login actions compare form input with the usermanagement row for the given
 * username, matching password and rights by column position. On success they write seven session
 * keys: username, password, userrights, realname, phone, sc and lk. LoginValidation reads those
 * keys back and UserLogout returns lk before clearing them, so both depend on an earlier
 * successful login in the same session. CheckAppRunning polls the realdata table three times to
 * see whether new rows keep arriving.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using System.Data;           //引用结果集DataSet要用到的名称空间 
using Newtonsoft.Json;
using System.Text;

using DraraTia;

namespace DraraTia.Controllers
{
    [Route("[controller]/[action]")]
    [ApiController]
    public class LoginController : Controller
    {

        /// <summary>
        /// Returns the seven session values joined by semicolons, for example
        /// "u;p;r;n;t;distributor;/Default.html". It returns "0" when the session is unavailable or
        /// any of the first five keys is missing; sc and lk are not checked and join as empty text
        /// when absent.
        /// </summary>
        [HttpGet]
        public string LoginValidation()
        {
            string strRes = "0";

            if (!HttpContext.Session.IsAvailable) strRes = "0";
            else
            {
                string userName = HttpContext.Session.GetString("username");
                string password = HttpContext.Session.GetString("password");
                string userRights = HttpContext.Session.GetString("userrights");
                string realName = HttpContext.Session.GetString("realname");
                string phone = HttpContext.Session.GetString("phone");
                string serCenter = HttpContext.Session.GetString("sc");
                string landing = HttpContext.Session.GetString("lk");
                if (userName != null && password != null && userRights != null && realName != null && phone != null) strRes = userName + ";" + password + ";" + userRights + ";" + realName + ";" + phone + ";" + serCenter + ";" + landing;
                else strRes = "0";
            }

            return strRes;
        }


        /// <summary>
        /// Logs in using the rights, name, phone, sc and lk values taken from the form. It accepts
        /// only when the first matching row's stored password (column 2) and rights (column 3)
        /// equal the posted ones, returning "1" on success and "0" otherwise.
        /// </summary>
        [HttpPost]
        public string CheckLoginLevel()
        {
            string strRes = "0";

            // A missing form field converts to an empty string, not to null.
            string username = HttpContext.Request.Form["username"].ToString();
            string password = HttpContext.Request.Form["password"].ToString();
            string userrights = HttpContext.Request.Form["userrights"].ToString();
            string realname = HttpContext.Request.Form["realname"].ToString();
            string phone = HttpContext.Request.Form["phone"].ToString();
            string sc = HttpContext.Request.Form["sc"].ToString();
            string landing = HttpContext.Request.Form["lk"].ToString();

            // 用户名、密码和权限须与账户表一致
            DataSet myDataSet = new DataSet();
            using (MySqlConnection conn = new MySqlConnection(WebConStr.GetConnStr()))
            {
                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM usermanagement WHERE username=@userName", conn);
                sda.SelectCommand.Parameters.AddWithValue("@userName", username);
                // Fill opens and closes the connection itself because the connection is passed in
                // closed; database errors are not caught here and escape the action.
                sda.Fill(myDataSet);
            }
            DataRowCollection rows = myDataSet.Tables[0].Rows;
            if (username != null && password != null && userrights != null && realname != null && phone != null
                && rows.Count > 0 && rows[0][2].ToString() == password && rows[0][3].ToString() == userrights)
            {
                HttpContext.Session.SetString("username", username);
                HttpContext.Session.SetString("password", password);
                HttpContext.Session.SetString("userrights", userrights);
                HttpContext.Session.SetString("realname", realname);
                HttpContext.Session.SetString("phone", phone);
                HttpContext.Session.SetString("sc", sc);
                HttpContext.Session.SetString("lk", landing);
                strRes = "1";
            }
            return strRes;
        }


        /// <summary>
        /// Logs in with only a username and password, filling rights, real name and phone from
        /// columns 3 to 5 of the stored row and fixing sc to "distributor" and lk to
        /// "/Default.html". Returns "1" on success, or a text message for an unknown user or a
        /// wrong password.
        /// </summary>
        [HttpPost]
        public string UserLogin()//check administration password
        {

            string userName = HttpContext.Request.Form["username"].ToString();
            string password = HttpContext.Request.Form["password"].ToString();
            string strRes = "0";

            string connStr = WebConStr.GetConnStr();

            string strSql = "SELECT * FROM usermanagement WHERE username=@userName";          // 查询SQL
            using MySqlConnection conn = new MySqlConnection(connStr);
            conn.Open();
            MySqlDataAdapter sda = new MySqlDataAdapter(strSql, conn);
            sda.SelectCommand.Parameters.AddWithValue("@userName", userName);
            DataSet myDataSet = new DataSet();
            sda.Fill(myDataSet);
            conn.Close();
            int iResult2 = myDataSet.Tables[0].Rows.Count;//行数
            if (iResult2 <= 0) strRes = "用户名不存在!";
            else
            {
                // If several rows share the username, only the first row is compared.
                if (myDataSet.Tables[0].Rows[0][2].ToString() == password)
                {
                    HttpContext.Session.SetString("username", userName);
                    HttpContext.Session.SetString("password", password);
                    HttpContext.Session.SetString("userrights", myDataSet.Tables[0].Rows[0][3].ToString());
                    HttpContext.Session.SetString("realname", myDataSet.Tables[0].Rows[0][4].ToString());
                    HttpContext.Session.SetString("phone", myDataSet.Tables[0].Rows[0][5].ToString());
                    HttpContext.Session.SetString("sc", "distributor");
                    HttpContext.Session.SetString("lk", "/Default.html");
                    strRes = "1";
                }
                else strRes = "密码错误！";
            }

            return strRes;
        }

        /// <summary>
        /// Returns the stored lk value (null when none was stored) and then clears every session
        /// key; it returns "0" only when the session is unavailable.
        /// </summary>
        [HttpGet]
        public string UserLogout()
        {
            string strRes = "0";
            if (!HttpContext.Session.IsAvailable) strRes = "0";
            else
            {
                strRes = HttpContext.Session.GetString("lk");
                HttpContext.Session.Clear();
            }
            return strRes;
        }


        // 查看程序是否在运行：每隔500ms读取realdata表中最后一条记录的ID，共读取三次
        // ID均未变化返回"0"，否则返回"1"。
        [HttpGet]
        public string CheckAppRunning()
        {
            String strResult;
            string connStr = WebConStr.GetConnStr();
            using MySqlConnection conn = new MySqlConnection(connStr);
            // Only the newest Id matters here: an Id that grows between reads means rows are still
            // being written.
            string strSql = "SELECT Id FROM realdata ORDER BY Id DESC LIMIT 1";
            string strId1 = "";
            string strId2 = "";
            string strId3 = "";
            try
            {
                conn.Open();
                MySqlDataAdapter sda1 = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet1 = new DataSet();
                sda1.Fill(myDataSet1);
                conn.Close();
                int iResult1 = myDataSet1.Tables[0].Rows.Count;
                // An empty table yields "no Data" on each read, and three equal markers report
                // "0".
                if (iResult1 <= 0) strId1 = "no Data";
                else
                {
                    strId1 = myDataSet1.Tables[0].Rows[0][0].ToString();
                }
                delay_ms(500);
                conn.Open();
                MySqlDataAdapter sda2 = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet2 = new DataSet();
                sda2.Fill(myDataSet2);
                conn.Close();
                int iResult2 = myDataSet2.Tables[0].Rows.Count;
                if (iResult2 <= 0) strId2 = "no Data";
                else
                {
                    strId2 = myDataSet2.Tables[0].Rows[0][0].ToString();
                }
                delay_ms(500);
                conn.Open();
                MySqlDataAdapter sda3 = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet3 = new DataSet();
                sda3.Fill(myDataSet3);
                conn.Close();
                int iResult3 = myDataSet3.Tables[0].Rows.Count;
                if (iResult3 <= 0) strId3 = "no Data";
                else
                {
                    strId3 = myDataSet3.Tables[0].Rows[0][0].ToString();
                }
                // For example, Ids 100, 100, 101 differ and give "1", while Ids 100, 100, 100 give
                // "0"; any exception returns its message instead.
                if ((strId1.Equals(strId2)) && (strId2.Equals(strId3))) strResult = "0";
                else strResult = "1";
            }
            catch (Exception e)
            {
                strResult = e.Message;
            }
            return strResult;
        }

        /// <summary>
        /// Spins on the clock until slightly more than ms milliseconds have passed, which keeps the
        /// request thread busy; the two calls above make each check take at least about one second.
        /// </summary>
        private void delay_ms(int ms)
        {
            DateTime dt = DateTime.Now;
            while ((DateTime.Now - dt).TotalMilliseconds <= ms)
            {
            }
        }


    }
}

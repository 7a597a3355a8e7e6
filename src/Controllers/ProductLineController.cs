/*
 * Handles the configuration pages for plants, product lines and the server address, each kept in
 * its own MySQL table. Write actions require a username in the session and then replace a table's
 * whole content: they truncate it and, if truncation reports success, insert all posted rows in
 * one parameterized multi-row INSERT on the same connection object. Read actions select a whole
 * table ordered by Id and pass it through ToJson, returning "no Data" when the table is empty.
 * Every action reports its outcome as a plain text body, with exception messages returned in place
 * of results.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using System.Data;           //引用结果集DataSet要用到的名称空间 
using System.Collections;
using Newtonsoft.Json;
using System.Text;

using DraraTia;


namespace DraraTia.Controllers
{
    [Route("[controller]/[action]")]
    [ApiController]
    public class ProductLineController : Controller
    {
        /// <summary>
        /// Rewrites the productlines table from a form that holds lineNumber plus productLineName1,
        /// productLineIP1, productLinePort1 and productLinePlant1 for the first line, and so on up
        /// to lineNumber.
        /// </summary>
        [HttpPost]
        public string updateProductLines()
        {
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            // The count is parsed outside the try, so a missing or non-numeric count throws out of
            // the action, and a negative count throws when the array below is sized.
            int lineNumber = int.Parse(HttpContext.Request.Form["lineNumber"].ToString());
            StringBuilder strRes = new StringBuilder();

            // A count of zero only empties the table and returns.
            if (lineNumber == 0)
            {
                string connStr = WebConStr.GetConnStr();
                string strSql = "TRUNCATE TABLE productlines";
                using MySqlConnection conn = new MySqlConnection(connStr);
                try
                {
                    conn.Open();
                    MySqlCommand cmd = new MySqlCommand(strSql, conn);
                    int iResult = cmd.ExecuteNonQuery();
                    conn.Close();
                    cmd.Dispose();
                    // TRUNCATE reports zero affected rows, so success is tested with >= 0 rather
                    // than > 0.
                    if (iResult >= 0) strRes.Append("清空产线配置成功！");
                    else strRes.Append("清空产线配置失败！");
                }
                catch (Exception e)
                {
                    strRes.Append(e.Message);
                }
                return strRes.ToString();
            }

            // Row i holds the name, IP, port and plant for form index i+1; the form fields are
            // numbered from 1, while the array and parameter indices start at 0.
            string[,] strConfig = new string[lineNumber, 4];
            int i;

            for (i = 0; i < lineNumber; i++)
            {
                string j = (i + 1).ToString();
                string strName = "productLineName" + j;
                string strIP = "productLineIP" + j;
                string strPort = "productLinePort" + j;
                string strPlant = "productLinePlant" + j;
                // An absent field converts to null here and is replaced by an empty string when it
                // is bound below.
                strConfig[i, 0] = HttpContext.Request.Form[strName];
                strConfig[i, 1] = HttpContext.Request.Form[strIP];
                strConfig[i, 2] = HttpContext.Request.Form[strPort];
                strConfig[i, 3] = HttpContext.Request.Form[strPlant];
            }

            string connStr1 = WebConStr.GetConnStr();
            string strSql1 = "TRUNCATE TABLE productlines";
            using MySqlConnection conn1 = new MySqlConnection(connStr1);
            try
            {
                conn1.Open();
                MySqlCommand cmd = new MySqlCommand(strSql1, conn1);
                int iResult = cmd.ExecuteNonQuery();
                conn1.Close();
                cmd.Dispose();
                // The truncate and the insert run as separate statements without a transaction, so
                // if the insert throws the table stays empty; if truncation does not succeed,
                // nothing is appended and the body is empty.
                if (iResult >= 0)//空表成功
                {
                    StringBuilder strSb = new StringBuilder();
                    // For lineNumber 2 the built text is "INSERT ... VALUES
                    // (@name0,@ip0,@port0,@plant0), (@name1,@ip1,@port1,@plant1)", with a comma
                    // after every group except the last.
                    strSb.Append("INSERT INTO productlines(productlinename,ipaddress,portnumber,plantname) VALUES ");
                    for (i = 0; i < lineNumber; i++)
                    {
                        strSb.Append("(@name" + i + ",@ip" + i + ",@port" + i + ",@plant" + i + ")");
                        if (i != (lineNumber - 1)) strSb.Append(", ");
                    }
                    strSql1 = strSb.ToString();

                    conn1.Open();
                    MySqlCommand cmd1 = new MySqlCommand(strSql1, conn1);
                    // Each placeholder written above gets exactly one bound value with the same
                    // index, which keeps the SQL text and the parameter list in step.
                    for (i = 0; i < lineNumber; i++)
                    {
                        cmd1.Parameters.AddWithValue("@name" + i, strConfig[i, 0] ?? "");
                        cmd1.Parameters.AddWithValue("@ip" + i, strConfig[i, 1] ?? "");
                        cmd1.Parameters.AddWithValue("@port" + i, strConfig[i, 2] ?? "");
                        cmd1.Parameters.AddWithValue("@plant" + i, strConfig[i, 3] ?? "");
                    }
                    iResult = cmd1.ExecuteNonQuery();            // 如果InsertInto成返回影响行数目，如果失败抛出Exp并返回-1
                    conn1.Close();
                    cmd1.Dispose();
                    // A successful insert reports lineNumber affected rows, so any positive count
                    // is treated as success.
                    if (iResult > 0)
                    {
                        strRes.Append("产线配置成功！");
                    }
                    else strRes.Append("产线配置错误！");
                }
            }
            catch (Exception e)
            {
                strRes.Append(e.Message);
            }
            return strRes.ToString();
        }


        /// <summary>
        /// Replaces the server table with a single row holding the posted terminalIP and
        /// terminalPort; the entrance lines query reads only the first server row back.
        /// </summary>
        [HttpPost]
        public string saveConfigServer()
        {
            // This is the same session check as in the other write actions; only the presence of a
            // username is tested.
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            StringBuilder strRes = new StringBuilder();
            string terminalIP = HttpContext.Request.Form["terminalIP"];
            string terminalPort = HttpContext.Request.Form["terminalPort"];

            string connStr = WebConStr.GetConnStr();
            string strSql = "TRUNCATE TABLE server";
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(strSql, conn);
                int iResult = cmd.ExecuteNonQuery();
                conn.Close();
                cmd.Dispose();
                // The insert runs only when truncation succeeds; otherwise the body stays empty.
                if (iResult >= 0)
                {
                    strSql = "INSERT INTO server(ipaddress,portnumber) VALUES(@terminalIP,@terminalPort)";
                    conn.Open();
                    MySqlCommand cmd1 = new MySqlCommand(strSql, conn);
                    cmd1.Parameters.AddWithValue("@terminalIP", terminalIP ?? "");
                    cmd1.Parameters.AddWithValue("@terminalPort", terminalPort ?? "");
                    iResult = cmd1.ExecuteNonQuery();            // 如果InsertInto成返回影响行数目，如果失败抛出Exp并返回-1
                    conn.Close();
                    cmd1.Dispose();
                    if (iResult > 0)
                    {
                        strRes.Append("产线服务器配置成功！");
                    }
                    else strRes.Append("产线服务器配置失败！");
                }
            }
            catch (Exception e)
            {
                strRes.Append(e.Message);
            }
            return strRes.ToString();
        }

        /// <summary>
        /// Uses the same query and output as the entrance endpoint of the same name: all product
        /// lines as JSON, "no Data" when empty, or the exception message.
        /// </summary>
        [HttpGet]
        public String readProductLines()
        {
            StringBuilder strResult = new StringBuilder();

            string connStr = WebConStr.GetConnStr();
            string strSql = "SELECT * FROM productlines ORDER BY Id";          // 查询SQL
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter sda = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet = new DataSet();
                sda.Fill(myDataSet);
                conn.Close();
                int iResult = myDataSet.Tables[0].Rows.Count;
                if (iResult <= 0) strResult.Append("no Data");
                else
                {
                    strResult.Append(ToJson(myDataSet.Tables[0]));
                }
            }
            catch (Exception e)
            {
                strResult.Append(e.Message);
            }

            return strResult.ToString();
        }

        // 查看 服务端的ip地址和port
        [HttpGet]
        public String loadServer()
        {
            StringBuilder strResult = new StringBuilder();

            string connStr = WebConStr.GetConnStr();
            string strSql = "SELECT * FROM server ORDER BY Id";          // 查询SQL
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter sda = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet = new DataSet();
                sda.Fill(myDataSet);
                conn.Close();
                int iResult = myDataSet.Tables[0].Rows.Count;
                // After a successful saveConfigServer the table holds one row, so the array then
                // has one object.
                if (iResult <= 0) strResult.Append("no Data");
                else
                {
                    strResult.Append(ToJson(myDataSet.Tables[0]));
                }
            }
            catch (Exception e)
            {
                strResult.Append(e.Message);
            }

            return strResult.ToString();
        }


        // DataTable 转换为Json 字符串
        private string ToJson(DataTable dt)
        {
            //实例化一个ArrayList集合，用于存放键..
            ArrayList arrayList = new ArrayList();
            // Converts a table into a JSON array with one object per row, mapping each column name
            // to its value as text; NULLs become empty strings and an empty table gives "[]".
            Dictionary<string, object> dictionary = new Dictionary<string, object>();//实例化一个字典键值对..
            foreach (DataRow dr in dt.Rows)
            {
                //清空.. 
                dictionary = new Dictionary<string, object>();
                //循环行中每一列的值..
                foreach (DataColumn dc in dt.Columns)
                {
                    //将列名作为键，每一列的值作为键的值，添加到字典中..
                    dictionary.Add(dc.ColumnName, dr[dc.ColumnName].ToString());
                }
                // Each row gets its own dictionary, created at the top of the loop, so the array
                // elements do not share state.
                arrayList.Add(dictionary);

            }
            // 序列化动态数组，返回Json数据(需要引用Newtonsoft.json.dll)...
            return JsonConvert.SerializeObject(arrayList);//如果返回的时候，出现问题(没有返回正确的json字符串),那么这里采用：return Newtonsoft.Json.JsonConvert.SerializeObject(arrayList);
        }



        /// <summary>
        /// Returns all plants as JSON ordered by Id, or "no Data" when the table is empty.
        /// </summary>
        [HttpGet]
        public String loadPlants()
        {
            StringBuilder strResult = new StringBuilder();

            string connStr = WebConStr.GetConnStr();
            string strSql = "SELECT * FROM plants ORDER BY Id";          // 查询SQL
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter sda = new MySqlDataAdapter(strSql, conn);
                DataSet myDataSet = new DataSet();
                sda.Fill(myDataSet);
                conn.Close();
                int iResult = myDataSet.Tables[0].Rows.Count;
                if (iResult <= 0) strResult.Append("no Data");
                else
                {
                    strResult.Append(ToJson(myDataSet.Tables[0]));
                }
            }
            catch (Exception e)
            {
                strResult.Append(e.Message);
            }

            return strResult.ToString();
        }

        /// <summary>
        /// Rewrites the plants table from plantNumber and the fields plantName1 to plantNameN,
        /// following the same truncate-then-insert sequence as updateProductLines with one column
        /// per row.
        /// </summary>
        [HttpPost]
        public string saveConfigPlants()
        {
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            // The count is parsed before the try, so a bad count throws out of the action; zero
            // clears the table, and a negative count throws when the array is created.
            int plantNumber = int.Parse(HttpContext.Request.Form["plantNumber"].ToString());
            if (plantNumber == 0)//plantnumber = 0
            {
                StringBuilder strResult = new StringBuilder();
                string connStr = WebConStr.GetConnStr();
                string strSql = "TRUNCATE TABLE plants";
                using MySqlConnection conn = new MySqlConnection(connStr);
                try
                {
                    conn.Open();
                    MySqlCommand cmd = new MySqlCommand(strSql, conn);
                    int iResult = cmd.ExecuteNonQuery();            // 如果TRUNCATE TABLE成，返回0，失败抛出Exp异常
                    conn.Close();
                    cmd.Dispose();
                    if (iResult >= 0) strResult.Append("工厂配置已清空！");
                    else strResult.Append("清空工厂配置失败！");
                }
                catch (Exception e)
                {
                    strResult.Append(e.Message);
                }
                return strResult.ToString();
            }


            //plantnumber>0 名称写入配置表
            string[] strConfig = new string[plantNumber];
            int i;

            for (i = 0; i < plantNumber; i++)
            {
                string j = (i + 1).ToString();
                string strName = "plantName" + j;
                // Missing names become null and are bound as empty strings.
                strConfig[i] = HttpContext.Request.Form[strName];
            }

            StringBuilder strRes = new StringBuilder();

            //重新将Plants配置存储到数据库中
            //先清空表格，重新写入
            string connStr1 = WebConStr.GetConnStr();
            string strSql1 = "TRUNCATE TABLE plants";
            using MySqlConnection conn1 = new MySqlConnection(connStr1);
            try
            {
                conn1.Open();
                MySqlCommand cmd = new MySqlCommand(strSql1, conn1);
                int iResult = cmd.ExecuteNonQuery();
                conn1.Close();
                cmd.Dispose();
                if (iResult >= 0)//空表成功
                {
                    StringBuilder strSb = new StringBuilder();
                    // For plantNumber 3 this yields "VALUES (@plant0), (@plant1), (@plant2)".
                    strSb.Append("INSERT INTO plants(plantname) VALUES ");
                    for (i = 0; i < plantNumber; i++)
                    {
                        strSb.Append("(@plant" + i + ")");
                        if (i != (plantNumber - 1)) strSb.Append(", ");
                    }
                    strSql1 = strSb.ToString();

                    conn1.Open();
                    MySqlCommand cmd1 = new MySqlCommand(strSql1, conn1);
                    for (i = 0; i < plantNumber; i++)
                    {
                        cmd1.Parameters.AddWithValue("@plant" + i, strConfig[i] ?? "");
                    }
                    iResult = cmd1.ExecuteNonQuery();            // 如果InsertInto成返回影响行数目，如果失败抛出Exp并返回-1
                    conn1.Close();
                    cmd1.Dispose();
                    // Any positive affected-row count counts as success and a zero count gives the
                    // error text, while a truncate that did not succeed leaves the body empty.
                    if (iResult > 0)
                    {
                        strRes.Append("工厂配置成功！");
                    }
                    else strRes.Append("工厂配置错误！");
                }
            }
            catch (Exception e)
            {
                strRes.Append(e.Message);
            }

            return strRes.ToString();
        }


    }
}

/*
 * Serves read-only HTTP GET endpoints that query the productlines and server tables in MySQL and
 * return the results as JSON text. Each action opens a connection built from WebConStr.GetConnStr,
 * fills a DataSet, closes the connection and turns the rows into an array of objects that map
 * column names to string values. An empty result yields the text "no Data" and an exception yields
 * its message instead of JSON, so callers must check the body before parsing it.
 */
using System;
using System.Collections.Generic;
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
    public class EntranceController : Controller
    {

        /// <summary>
        /// Returns every product line ordered by Id; for example, two rows become a JSON array of
        /// two objects keyed by the table's column names.
        /// </summary>
        [HttpGet]
        public string readProductLines()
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
                // Fill puts the query result in Tables[0], and the indexing below relies on that
                // single result set.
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
        /// Returns the lines whose plantname equals the argument, preceded by one object that
        /// describes the server; a plant with no lines returns "no Data" without reading the server
        /// table.
        /// </summary>
        [HttpGet]
        public string loadLinesOfPlant(string plantName)
        {
            StringBuilder strResult = new StringBuilder();

            string connStr = WebConStr.GetConnStr();
            string strSql = "SELECT * FROM productlines WHERE plantname=@plantName ORDER BY Id";          // 查询SQL
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter sda = new MySqlDataAdapter(strSql, conn);
                // A missing query value becomes an empty string, so it matches only lines stored
                // with an empty plantname instead of failing the bind.
                sda.SelectCommand.Parameters.AddWithValue("@plantName", plantName ?? "");
                DataSet myDataSet = new DataSet();
                sda.Fill(myDataSet);
                conn.Close();
                int iResult = myDataSet.Tables[0].Rows.Count;
                if (iResult <= 0) strResult.Append("no Data");
                else
                {
                    strSql = "SELECT * FROM server ORDER BY Id";          // 查询SQL
                    conn.Open();
                    MySqlDataAdapter sda2 = new MySqlDataAdapter(strSql, conn);
                    DataSet myDataSet2 = new DataSet();
                    sda2.Fill(myDataSet2);
                    conn.Close();
                    int iResult2 = myDataSet2.Tables[0].Rows.Count;

                    // The first array element always holds the server table's columns at positions
                    // 1 and 2, taken from its first row or set to empty strings when that table is
                    // empty; with two matching lines the array therefore has three objects, the
                    // server first and then the lines in Id order.
                    ArrayList arrayList = new ArrayList();
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    if (iResult2 <= 0)
                    {
                        dictionary.Add(myDataSet2.Tables[0].Columns[1].ColumnName, "");
                        dictionary.Add(myDataSet2.Tables[0].Columns[2].ColumnName, "");
                    }
                    else
                    {
                        dictionary.Add(myDataSet2.Tables[0].Columns[1].ColumnName, myDataSet2.Tables[0].Rows[0][1].ToString());
                        dictionary.Add(myDataSet2.Tables[0].Columns[2].ColumnName, myDataSet2.Tables[0].Rows[0][2].ToString());
                    }
                    arrayList.Add(dictionary);

                    foreach (DataRow dr in myDataSet.Tables[0].Rows)
                    {
                        dictionary = new Dictionary<string, object>();
                        foreach (DataColumn dc in myDataSet.Tables[0].Columns)
                        {
                            // Every value is stored as text, and database NULLs become empty
                            // strings through DBNull.ToString.
                            dictionary.Add(dc.ColumnName, dr[dc.ColumnName].ToString());
                        }
                        arrayList.Add(dictionary);
                    }
                    strResult.Append(JsonConvert.SerializeObject(arrayList));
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
            //实例化一个字典键值对..
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            //循环数据的每一行..
            foreach (DataRow dr in dt.Rows)
            {
                //清空.. 
                dictionary = new Dictionary<string, object>();
                //循环行中每一列的值..
                foreach (DataColumn dc in dt.Columns)
                {
                    // 将列名作为键，每一列的值作为键的值，添加到字典中..
                    dictionary.Add(dc.ColumnName, dr[dc.ColumnName].ToString());
                }
                // A fresh dictionary is created for each row, so each array element is
                // independent; reusing one instance would make every element refer to the last
                // row.
                arrayList.Add(dictionary);

            }
            // 序列化动态数组，返回Json数据(需要引用Newtonsoft.json.dll)...
            return JsonConvert.SerializeObject(arrayList);//如果返回的时候，出现问题(没有返回正确的json字符串),那么这里采用：return Newtonsoft.Json.JsonConvert.SerializeObject(arrayList);
        }

    }
}

/*
 * Exposes create, read, update and delete actions over HTTP GET for the MySQL table
 * usermanagement, each returning a plain-text message instead of a status code. Every action first
 * requires a "username" entry in the session and otherwise returns a login prompt. The write
 * actions run a parameterized SELECT into a DataSet to check for a duplicate name or an existing
 * Id, close the connection, then reopen it to run the write. Any exception's message is returned
 * as the response text.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace DraraTia.Controllers
{
    /// <summary>
    /// The [controller] token resolves to UserManagement and [action] to the method name, so each
    /// public method is reached at its own path. With [ApiController], the simple parameters are
    /// bound from the query string.
    /// </summary>
    [Route("[controller]/[action]")]  //定义成类属性
    [ApiController]
    public class UserManagementController : Controller
    {
        //查询数据
        [HttpGet]
        public string readUserInfoData()
        {
            // The session value is not compared to anything here. If the key is missing, the
            // method returns before any database work.
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            // Used only for the empty-table placeholder, which is six dashes joined by semicolons:
            // "-;-;-;-;-;-".
            int colNumber = 6;
            StringBuilder strInfo = new StringBuilder();
            String strSql = "SELECT Id, username, password, userrights, realname, phone " +
                    "FROM usermanagement ORDER BY Id ";
            String connStr = WebConStr.GetConnStr();
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter da = new MySqlDataAdapter(strSql, conn);
                DataSet ds = new DataSet();
                da.Fill(ds);
                conn.Close();

                int k, j;
                // Taken from the actual result, so data rows carry every selected column even
                // though the placeholder uses the fixed count.
                int colCount = ds.Tables[0].Columns.Count;
                int rowCount = ds.Tables[0].Rows.Count;
                if (rowCount == 0)
                {
                    for (k = 0; k < colNumber; k++)
                    {
                        strInfo.Append("-");
                        if (k != colNumber - 1)
                        {
                            strInfo.Append(";");
                        }
                    }
                }
                else
                {
                    for (k = 0; k < rowCount; k++)
                    {
                        // Each line starts with a 1-based position in Id order, not the Id itself,
                        // so a line has seven fields:
                        // "1;Id;username;password;userrights;realname;phone".
                        strInfo.Append((k + 1).ToString()).Append(";");
                        for (j = 0; j < colCount; j++)
                        {
                            // A NULL column becomes an empty field, because DBNull converts to an
                            // empty string.
                            strInfo.Append(ds.Tables[0].Rows[k][j].ToString());
                            if (j != colCount - 1)
                            {
                                strInfo.Append(";");
                            }
                        }
                        // Rows are joined with CRLF, with no trailing line break after the last
                        // row.
                        if (k != rowCount - 1)
                        {
                            strInfo.Append("\r\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to any text already built and returned with a
                // normal response.
                strInfo.Append(ex.Message);
            }
            return strInfo.ToString();
        }

        //创建账户
        [HttpGet]
        public string createUser(string username, string password, string userrights, string realname, string phone)
        {
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            StringBuilder strInfo = new StringBuilder();

            // Looks up the requested name to enforce uniqueness before inserting.
            String strSql = "SELECT * FROM usermanagement WHERE username=@username";
            String connStr = WebConStr.GetConnStr();
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter da = new MySqlDataAdapter(strSql, conn);
                // A missing query parameter is bound as an empty string rather than NULL.
                da.SelectCommand.Parameters.AddWithValue("@username", username ?? "");
                DataSet ds = new DataSet();
                da.Fill(ds);
                conn.Close();

                int rowCount = ds.Tables[0].Rows.Count;
                if (rowCount == 0)
                {
                    string sqlStr1 = "INSERT INTO usermanagement (username, password, userrights, realname, phone) " +
                                        "VALUES(@username, @password, @userrights, @realname, @phone)";
                    // The connection was closed after the Fill, so it must be reopened before the
                    // INSERT can run.
                    conn.Open();
                    MySqlCommand objCmd1 = new MySqlCommand(sqlStr1, conn);
                    objCmd1.Parameters.AddWithValue("@username", username ?? "");
                    objCmd1.Parameters.AddWithValue("@password", password ?? "");
                    objCmd1.Parameters.AddWithValue("@userrights", userrights ?? "");
                    objCmd1.Parameters.AddWithValue("@realname", realname ?? "");
                    objCmd1.Parameters.AddWithValue("@phone", phone ?? "");
                    int rint1 = objCmd1.ExecuteNonQuery();
                    conn.Close();
                    objCmd1.Dispose();
                    // If no row was affected, nothing is appended and the caller receives an empty
                    // string.
                    if (rint1 > 0)
                    {
                        strInfo.Append("添加新用户成功！");
                    }
                }
                else
                {
                    strInfo.Append("该用户名已经存在！");
                }
            }
            catch (Exception ex)
            {
                strInfo.Append(ex.Message);
            }
            return strInfo.ToString();
        }

        //修改账户信息
        [HttpGet]
        public string updateUser(string Id, string username, string password, string userrights, string realname, string phone)
        {
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            StringBuilder strInfo = new StringBuilder();
            // Excluding the row's own Id means that keeping the current name is not a conflict.
            // For example, updating Id 3 while leaving its name unchanged finds no rows and
            // proceeds.
            String strSql = "SELECT * FROM usermanagement WHERE username=@username AND Id<>@Id";
            String connStr = WebConStr.GetConnStr();
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter da = new MySqlDataAdapter(strSql, conn);
                da.SelectCommand.Parameters.AddWithValue("@username", username ?? "");
                da.SelectCommand.Parameters.AddWithValue("@Id", Id ?? "");
                DataSet ds = new DataSet();
                da.Fill(ds);
                conn.Close();

                int rowCount = ds.Tables[0].Rows.Count;
                if (rowCount == 0)
                {
                    // All five fields are overwritten, so any parameter left out of the request
                    // replaces the stored value with an empty string.
                    string sqlStr1 = "UPDATE usermanagement SET username = @username, password = @password, userrights=@userrights, realname=@realname,phone=@phone WHERE Id = @Id";
                    conn.Open();
                    MySqlCommand objCmd1 = new MySqlCommand(sqlStr1, conn);
                    objCmd1.Parameters.AddWithValue("@username", username ?? "");
                    objCmd1.Parameters.AddWithValue("@password", password ?? "");
                    objCmd1.Parameters.AddWithValue("@userrights", userrights ?? "");
                    objCmd1.Parameters.AddWithValue("@realname", realname ?? "");
                    objCmd1.Parameters.AddWithValue("@phone", phone ?? "");
                    objCmd1.Parameters.AddWithValue("@Id", Id ?? "");
                    int rint1 = objCmd1.ExecuteNonQuery();
                    conn.Close();
                    objCmd1.Dispose();
                    // An Id that matches no row gives zero affected rows and an empty response,
                    // not an error message.
                    if (rint1 > 0)
                    {
                        strInfo.Append("修改用户信息成功！");
                    }
                }
                else
                {
                    strInfo.Append("用户名冲突！");
                }
            }
            catch (Exception ex)
            {
                strInfo.Append(ex.Message);
            }
            return strInfo.ToString();
        }

        //删除账户
        [HttpGet]
        public string deleteUser(String Id)
        {
            if (HttpContext.Session.GetString("username") == null) return "请先登录！";
            // This quick check catches only the exact text "1". The stored-Id check after the
            // query covers other inputs that the query matches to that row.
            if (Id == "1")
            {
                return "无法删除默认管理员！";
            }

            StringBuilder strInfo = new StringBuilder();
            String strSql = "SELECT * FROM usermanagement WHERE Id=@Id";
            String connStr = WebConStr.GetConnStr();
            using MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                conn.Open();
                MySqlDataAdapter da = new MySqlDataAdapter(strSql, conn);
                da.SelectCommand.Parameters.AddWithValue("@Id", Id ?? "");
                DataSet ds = new DataSet();
                da.Fill(ds);
                conn.Close();

                int rowCount = ds.Tables[0].Rows.Count;
                // Compares the Id stored in the database rather than the raw input, so the
                // protected row is refused however its Id was written in the request.
                if (rowCount == 1 && ds.Tables[0].Rows[0]["Id"].ToString() == "1") return "无法删除默认管理员！";
                // Deletion proceeds only when exactly one row matches. Zero matches, including a
                // missing Id that is bound as an empty string, produce the "Id does not exist"
                // message.
                if (rowCount == 1)
                {
                    string sqlStr1 = "DELETE FROM usermanagement WHERE Id = @Id";
                    conn.Open();
                    MySqlCommand objCmd1 = new MySqlCommand(sqlStr1, conn);
                    objCmd1.Parameters.AddWithValue("@Id", Id ?? "");
                    int rint1 = objCmd1.ExecuteNonQuery();
                    conn.Close();
                    objCmd1.Dispose();
                    // A delete that affects no rows leaves the response empty.
                    if (rint1 > 0)
                    {
                        strInfo.Append("删除用户成功！");
                    }
                }
                else
                {
                    strInfo.Append("用户Id不存在！");
                }
            }
            catch (Exception ex)
            {
                // Connection and SQL failures are reported as message text in the same response
                // body as success messages.
                strInfo.Append(ex.Message);
            }
            return strInfo.ToString();
        }

    }
}

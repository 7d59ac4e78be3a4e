/*
 * Provides SOAP web methods on the DataService partial class: a staff lookup by user name and
 * password, an update of a staff member's four permission columns, a patient lookup by identifying
 * details, and a listing of configuration file names. Each method first calls InnerLogin, which
 * fills the server, user and password through its ref arguments; any nonzero result is returned to
 * the caller unchanged. The database methods then build a connection for the backend named by
 * DatabaseVersion (SQL_SERVER, ORACLE or SYBASE) and read strDb, strTable, res and
 * PasswordReadableType. Each method reports an integer status code and hands back its data through
 * a ref parameter.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.IO;
using System.Resources;
using System.Text;
using System.Security.Cryptography;

namespace GlobalService
{
    public partial class DataService : System.Web.Services.WebService
    {
        #region 用户身份验证 读取员工信息
       
        /// <summary>
        /// 读取用户信息
        /// </summary>
        /// <param name="strUserid">用户名</param>
        /// <param name="strPassword">密码</param>
        /// <param name="EmpInfo">返回的员工信息</param>
        /// <returns>returns: 0 成功;1连接服务器失败 2 执行数据库操作失败; 3 应用程序认证失败</returns>
        /// 
        [SoapHeader("secureCtx")]
        [WebMethod]
        public int GetEmpInfo(string strUserid, string strPassword,ref DataSet EmpInfo)
        {

            // These start empty; InnerLogin fills them through its ref arguments, and the values
            // it leaves become the server, user and password in the connection string.
            string strServer = "";
            string strUid = "";
            string strPwd = "";
            int nret;
            nret = InnerLogin(ref strServer, ref strUid, ref strPwd);
            if (nret != 0)
            { return nret;

			}

			//建立OLEDBConnection
			string strConn = "";
			// When DatabaseVersion matches none of the three names, strConn stays empty and no
			// backend is selected.
			if (DatabaseVersion == "SQL_SERVER")
			{
				strConn = "PROVIDER=SQLOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
			}
			else if (DatabaseVersion == "ORACLE")
			{
				strConn = "Provider=OraOLEDB.Oracle.1;User ID=" + strUid + ";Data Source=" + strServer + ";Password=" + strPwd + ";";
			}
			else if (DatabaseVersion == "SYBASE")
			{
				strConn = "PROVIDER=ASEOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
			}
	

            //建立OleDbCommand命令
            string strSql;
            // The password is passed through UHIDCoded unless PasswordReadableType is "TRUE" (in
            // any case), so the query compares against the coded form; the empty-password test
            // below runs on this possibly coded value.
            if (!(PasswordReadableType.ToUpper() == "TRUE"))
            { strPassword = UHIDCoded(strPassword); }
            //先验证应用程序
           string strInnerPassword = "INNER_PASSWORD_PLACEHOLDER";
            // The inner password from the service options replaces the default only when the
            // Security.InnerPassword attribute is present.
            XmlNode serverOption = ServiceOptions();
            if (serverOption.Attributes["Security.InnerPassword"] != null)
            {
                strInnerPassword = serverOption.Attributes["Security.InnerPassword"].Value;
            }
			// An empty password matches only rows whose stored PASSWORD is NULL or empty.
			// Otherwise a row matches when PASSWORD equals the given value, or when the given
			// value equals the inner password, which makes the user name alone select the row.
			if(strPassword =="")
                strSql = "SELECT * FROM MEDIC_BASE WHERE USERNAME=? and (PASSWORD IS NULL OR PASSWORD='')";
            else
                strSql = "SELECT * FROM MEDIC_BASE WHERE USERNAME=? and (PASSWORD=? or ?=?)";
            OleDbConnection Conn = null;
            OleDbCommand Cmd = null;
            try
            {
                if (DatabaseVersion == "SYBASE")
                    strSql = SetSybaseTextSize(strSql);
                Conn = new OleDbConnection(strConn);
                Cmd = new OleDbCommand(strSql, Conn);
                // OleDb binds ? placeholders by position, not by name, so the order of these
                // AddWithValue calls must follow the SQL: user name, stored-password test, then
                // the two sides of ?=? (given password, inner password).
                Cmd.Parameters.AddWithValue("@UserId", strUserid ?? "");
                // The empty-password query has a single placeholder, so the three password
                // parameters are added only when a password was given.
                if (strPassword != "")
                {
                    Cmd.Parameters.AddWithValue("@Password", strPassword ?? "");
                    Cmd.Parameters.AddWithValue("@PasswordCheck", strPassword ?? "");
                    Cmd.Parameters.AddWithValue("@InnerPassword", strInnerPassword ?? "");
                }
            }
            catch
            {
                if (Cmd != null) Cmd.Dispose();
                if (Conn != null)
                {
                    Conn.Close();
                    Conn.Dispose();
                }
                // Status 1 covers failures while building the connection or command; nothing has
                // been opened yet at this point.
                return 1;
            }

            // The connection is opened only inside this block, so an unreachable server is
            // reported here as 2, not 1.
            try
            {
                OleDbDataAdapter da = new OleDbDataAdapter();
                da.SelectCommand = Cmd;
                if (Conn.State == ConnectionState.Closed) Conn.Open();
                // Matching rows go into a table named "员工信息" in the caller's DataSet; a null
                // DataSet makes Fill throw and the method returns 2. No matching row still returns
                // 0 with an empty table.
                da.Fill(EmpInfo, "员工信息");
                if (Cmd != null) Cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
			}
            catch
            {
                if (Cmd != null) Cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
                return 2;
			}
			return 0;
		}
        #endregion

        #region 更改员工权限
        /// <summary>
        /// 更改员工的权限
        /// </summary>
        /// <param name="UMID">员工编号</param>
        /// <param name="MedicSettings">配置权限</param>
        /// <param name="MedicTools">基础数据维护权限</param>
        /// <param name="MedicCures">疗效维护权限</param>
        /// <param name="MedicAssistant">用户管理权限</param>
        /// <returns>returns: 0 成功;1连接服务器失败 2 执行数据库操作失败; 3 应用程序认证失败</returns>
        /// 
        [WebMethod]
        [SoapHeader("secureCtx")]
        public int UpdateEmp(string UMID,string MedicSettings, string MedicTools, string MedicCures, string MedicAssistant)
        {
            string strServer = "";
            string strUid = "";
            string strPwd = "";
            int nret;
            // Same InnerLogin gate as GetEmpInfo; its nonzero code is returned unchanged.
            nret = InnerLogin(ref strServer, ref strUid, ref strPwd);
            if (nret != 0)
            { 
                return nret; 
            }
             
            string strConn="";
            string strSql="";
            
              

            // Each backend has its own complete branch; when DatabaseVersion matches none of them,
            // nothing is written and the method still returns 0.
            if (DatabaseVersion == "SQL_SERVER")
            {
                strConn = "PROVIDER=SQLOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
                // Placeholder order is settings, tools, cures, assistant, then UMID, and the
                // AddWithValue calls below follow it. Null arguments are sent as empty strings.
                strSql = "UPDATE MEDIC_BASE SET MEDIC_SETTINGS =?,MEDIC_TOOLS =?,MEDIC_CURES =?,MEDIC_ASSISTANT = ? where  UMID=?";
                OleDbConnection Conn = null;
                OleDbCommand Cmd = null;
                
                try
                {
                    Conn = new OleDbConnection(strConn);
                    // Here the connection is opened in the first try, so a connection failure
                    // returns 1 rather than 2.
                    if (Conn.State == ConnectionState.Closed) Conn.Open();
                }
                catch
                {
                    if (Cmd != null) Cmd.Dispose();
                    if (Conn != null)
                    {
                        Conn.Close();
                        Conn.Dispose();
                    }
                    return 1;
                }
                try
                {
                    Cmd = new OleDbCommand(strSql, Conn);
                    Cmd.Parameters.AddWithValue("@MedicSettings", MedicSettings ?? "");
                    Cmd.Parameters.AddWithValue("@MedicTools", MedicTools ?? "");
                    Cmd.Parameters.AddWithValue("@MedicCures", MedicCures ?? "");
                    Cmd.Parameters.AddWithValue("@MedicAssistant", MedicAssistant ?? "");
                    Cmd.Parameters.AddWithValue("@UMID", UMID ?? "");
                    // The affected-row count is not checked, so an unknown UMID still ends with
                    // status 0 on SQL Server and Sybase.
                    Cmd.ExecuteNonQuery();
                   
                }
                catch
                {
                    if (Cmd != null) Cmd.Dispose();
                    Conn.Close();
                    Conn.Dispose();
                    return 2;
                }
                if (Cmd != null) Cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
            }
            
            else if (DatabaseVersion == "ORACLE")
            {
                // The Oracle branch uses System.Data.OracleClient instead of OleDb, so the
                // connection string carries no Provider entry and no catalog.
                strConn = "User ID=" + strUid + ";Data Source=" + strServer + ";Password=" + strPwd + ";";
                OracleConnection Conn = null;
                try
                {
                    Conn = new OracleConnection(strConn);
                    if (Conn.State == ConnectionState.Closed) Conn.Open();
                }
                catch
                {
                    if (Conn != null)
                    {
                        Conn.Close();
                        Conn.Dispose();
                    }
                    return 1;
                }
                OracleCommand comm = new OracleCommand("", Conn);
                OracleDataReader dr = null;
                try
                {
                    // The four permission columns are written as LOBs: the row is selected FOR
                    // UPDATE inside a transaction, which locks it, and the LOB contents are then
                    // replaced in place before Commit.
                    OracleTransaction txn = Conn.BeginTransaction();
                    comm.Transaction = txn;
                    // The column order in this SELECT fixes the indexes used below: 0 settings, 1
                    // tools, 2 cures, 3 assistant.
                    comm.CommandText = "SELECT MEDIC_SETTINGS, MEDIC_TOOLS, MEDIC_CURES, MEDIC_ASSISTANT FROM MEDIC_BASE WHERE UMID=:UMID FOR UPDATE";
                    comm.Parameters.Add("UMID", UMID ?? "");
                    dr = comm.ExecuteReader();
                    // Read moves to the first row; when no row has this UMID, HasRows is false and
                    // the method returns 10, a code used only by this branch.
                    dr.Read();
                    if (!dr.HasRows)
                    {
                        if (dr != null) dr.Close();
                        if (comm != null) comm.Dispose();
                        Conn.Close();
                        Conn.Dispose();
                        return 10;
                    }
                    // A non-null LOB is cut to length 0 before writing, so shorter new text leaves
                    // no trailing bytes from the old value.
                    OracleLob Lob = dr.GetOracleLob(0);
                    if (!Lob.IsNull)
                        Lob.SetLength(0);
                    // The text is turned into bytes by UnicodeConverter and written from offset 0
                    // over the whole array.
                    byte[] bsettings = UnicodeConverter.GetBytes(MedicSettings);
                    Lob.Write(bsettings, 0, bsettings.Length);

                    Lob = dr.GetOracleLob(1);
                    if (!Lob.IsNull)
                        Lob.SetLength(0);
                    byte[] btools = UnicodeConverter.GetBytes(MedicTools);
                    Lob.Write(btools, 0, btools.Length);

                    Lob = dr.GetOracleLob(2);
                    if (!Lob.IsNull)
                        Lob.SetLength(0);
                    byte[] bcures = UnicodeConverter.GetBytes(MedicCures);
                    Lob.Write(bcures, 0, bcures.Length);
                  

                    Lob = dr.GetOracleLob(3);
                    if (!Lob.IsNull)
                        Lob.SetLength(0);
                    byte[] bassistant = UnicodeConverter.GetBytes(MedicAssistant);
                    Lob.Write(bassistant, 0, bassistant.Length);
                    // The commit runs only after all four LOBs are written, so the four columns
                    // are saved together.
                    txn.Commit();
                }
                catch
                {
                    if (comm != null) comm.Dispose();
                    Conn.Close();
                    Conn.Dispose();
                    return 2;
                }
                if (dr != null) dr.Close();
                if (comm != null) comm.Dispose();
                Conn.Close();
                Conn.Dispose();
            }

            else if (DatabaseVersion == "SYBASE")
            {
                // Sybase uses the same UPDATE and parameter order as SQL Server, but the SQL first
                // passes through SetSybaseTextSize.
                strConn = "PROVIDER=ASEOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
                strSql = "UPDATE MEDIC_BASE SET MEDIC_SETTINGS =?,MEDIC_TOOLS =?,MEDIC_CURES =?,MEDIC_ASSISTANT = ? where  UMID=?";
                OleDbConnection Conn = null;
                OleDbCommand Cmd = null;
                
                try
                {
                    Conn = new OleDbConnection(strConn);
                    if (Conn.State == ConnectionState.Closed) Conn.Open();
                }
                catch
                {
                    if (Cmd != null) Cmd.Dispose();
                    if (Conn != null)
                    {
                        Conn.Close();
                        Conn.Dispose();
                    }
                    return 1;
                }
                try
                {
                    strSql = SetSybaseTextSize(strSql);
                    Cmd = new OleDbCommand(strSql, Conn);
                    Cmd.Parameters.AddWithValue("@MedicSettings", MedicSettings ?? "");
                    Cmd.Parameters.AddWithValue("@MedicTools", MedicTools ?? "");
                    Cmd.Parameters.AddWithValue("@MedicCures", MedicCures ?? "");
                    Cmd.Parameters.AddWithValue("@MedicAssistant", MedicAssistant ?? "");
                    Cmd.Parameters.AddWithValue("@UMID", UMID ?? "");
                    Cmd.ExecuteNonQuery();
                    
                }
                catch
                {
                    if (Cmd != null) Cmd.Dispose();
                    Conn.Close();
                    Conn.Dispose();
                    return 2;
                }
                if (Cmd != null) Cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
            }
           
            // Status 0 is returned for every branch that finished without an exception, including
            // when no backend matched.
            return 0;
        }
        #endregion

        #region 读取病人基本信息
        /// <summary>
        /// 读取病人基本信息
        /// </summary>
        /// <param name="strname">病人姓名</param>
        /// <param name="strsex">病人性别0女1男2未知</param>
        /// <param name="strbirth">病人生日</param>
        /// <param name="strnationcode">民族代码</param>
        /// <param name="Baseinfo">病人基本信息</param>
        /// <returns>returns: 0 成功;1连接服务器失败 2 执行数据库操作失败; 3 应用程序认证失败; 4 入参为空</returns>
        [WebMethod]
        [SoapHeader("secureCtx")]
        public int GetPatientBaseInfo(string strName, string strSex, string strBirth, string strNationCode, string BirthCode, ref DataSet Baseinfo)
        {
            // Any empty argument returns 4 before logging in. Only the empty string is tested;
            // null values pass this check and are bound as empty strings below.
            if (strName == "" || strSex == "" || strBirth == "" || strNationCode == "" || BirthCode == "")
            {
                return 4;
            }
            string strServer = "";
            string strUid = "";
            string strPwd = "";
            int nret;
            nret = InnerLogin(ref strServer, ref strUid, ref strPwd);
            if (nret != 0)
            { return nret; }
            string strConn;
            string strSql = "";
            try
            {
                //建立OLEDBConnection
                strConn = "";
                // The connection string is chosen the same way as in GetEmpInfo; unknown
                // DatabaseVersion values leave it empty.
                if (DatabaseVersion == "SQL_SERVER")
                {
                    strConn = "PROVIDER=SQLOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
                }
                else if (DatabaseVersion == "ORACLE")
                {
                    strConn = "Provider=OraOLEDB.Oracle.1;User ID=" + strUid + ";Data Source=" + strServer + ";Password=" + strPwd + ";";
                }
                else if (DatabaseVersion == "SYBASE")
                {
                    strConn = "PROVIDER=ASEOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUid + ";Password=" + strPwd + ";";
                }

              
                //建立OleDbCommand命令
                if (DatabaseVersion == "SQL_SERVER")
                {
                    // Each output column is aliased with the string that res returns for its own
                    // name, so the DataSet's column names come from the resources. The five
                    // placeholders filter on PNAME, SEX, BIRTHDAY, NATION and NATIVE in that
                    // order.
                    strSql = "select HOSP_ID as " + res.GetString("HOSP_ID") + ",UHID as " + res.GetString("UHID") + ",PNAME as " + res.GetString("PNAME") + ",SEX as " + res.GetString("SEX") + ",BIRTHDAY as " + res.GetString("BIRTHDAY") + ",CERTIFICATE_NO as " + res.GetString("CERTIFICATE_NO") + ",MARRIAGE as " + res.GetString("MARRIAGE") + ",NATION as " + res.GetString("NATION") + ",RACE as " + res.GetString("RACE") + ",COMPANY as " + res.GetString("COMPANY") + ",COMPANY_PHONE as " + res.GetString("COMPANY_PHONE") + ",REG_ADDRESS as " + res.GetString("REG_ADDRESS") + ",REG_MAIL as " + res.GetString("REG_MAIL") + ",IN_DATE as " + res.GetString("IN_DATE") + ",OUT_DATE as " + res.GetString("OUT_DATE") + ",OUT_DIAGNOSIS as " + res.GetString("OUT_DIAGNOSIS") + ",INHOS_DAYS as " + res.GetString("INHOS_DAYS") + " from " + strTable + " where PNAME=? and SEX=? and BIRTHDAY=? and NATION =? and NATIVE=?";
                }
                else if (DatabaseVersion == "ORACLE")
                {
                    // Oracle converts the birth parameter with TO_DATE, so strBirth must match
                    // 'YYYY-MM-DD HH24:MI:SS', for example "1980-05-01 00:00:00". The other
                    // backends compare the raw string.
                    strSql = "select HOSP_ID as " + res.GetString("HOSP_ID") + ",UHID as " + res.GetString("UHID") + ",PNAME as " + res.GetString("PNAME") + ",SEX as " + res.GetString("SEX") + ",BIRTHDAY as " + res.GetString("BIRTHDAY") + ",CERTIFICATE_NO as " + res.GetString("CERTIFICATE_NO") + ",MARRIAGE as " + res.GetString("MARRIAGE") + ",NATION as " + res.GetString("NATION") + ",RACE as " + res.GetString("RACE") + ",COMPANY as " + res.GetString("COMPANY") + ",COMPANY_PHONE as " + res.GetString("COMPANY_PHONE") + ",REG_ADDRESS as " + res.GetString("REG_ADDRESS") + ",REG_MAIL as " + res.GetString("REG_MAIL") + ",IN_DATE as " + res.GetString("IN_DATE") + ",OUT_DATE as " + res.GetString("OUT_DATE") + ",OUT_DIAGNOSIS as " + res.GetString("OUT_DIAGNOSIS") + ",INHOS_DAYS as " + res.GetString("INHOS_DAYS") + " from " + strTable + " where PNAME=? and SEX=? and BIRTHDAY=TO_DATE(?, 'YYYY-MM-DD HH24:MI:SS') and NATION =? and NATIVE=?";
                }
                else if (DatabaseVersion == "SYBASE")
                {
                    strSql = "select HOSP_ID as " + res.GetString("HOSP_ID") + ",UHID as " + res.GetString("UHID") + ",PNAME as " + res.GetString("PNAME") + ",SEX as " + res.GetString("SEX") + ",BIRTHDAY as " + res.GetString("BIRTHDAY") + ",CERTIFICATE_NO as " + res.GetString("CERTIFICATE_NO") + ",MARRIAGE as " + res.GetString("MARRIAGE") + ",NATION as " + res.GetString("NATION") + ",RACE as " + res.GetString("RACE") + ",COMPANY as " + res.GetString("COMPANY") + ",COMPANY_PHONE as " + res.GetString("COMPANY_PHONE") + ",REG_ADDRESS as " + res.GetString("REG_ADDRESS") + ",REG_MAIL as " + res.GetString("REG_MAIL") + ",IN_DATE as " + res.GetString("IN_DATE") + ",OUT_DATE as " + res.GetString("OUT_DATE") + ",OUT_DIAGNOSIS as " + res.GetString("OUT_DIAGNOSIS") + ",INHOS_DAYS as " + res.GetString("INHOS_DAYS") + " from " + strTable + " where PNAME=? and SEX=? and BIRTHDAY=? and NATION =? and NATIVE=?";
                }

                OleDbConnection Conn = null;
                OleDbCommand Cmd = null;
               
                try
                {
                    Conn = new OleDbConnection(strConn);
                    // Binding order follows the WHERE clause; BirthCode is the fifth value and is
                    // compared with the NATIVE column.
                    Cmd = new OleDbCommand(strSql, Conn);
                    Cmd.Parameters.AddWithValue("@Name", strName ?? "");
                    Cmd.Parameters.AddWithValue("@Sex", strSex ?? "");
                    Cmd.Parameters.AddWithValue("@Birth", strBirth ?? "");
                    Cmd.Parameters.AddWithValue("@NationCode", strNationCode ?? "");
                    Cmd.Parameters.AddWithValue("@BirthCode", BirthCode ?? "");
                }
                catch
                {
                    
                    return 1;
                }

              
                try
                {
                    OleDbDataAdapter da = new OleDbDataAdapter();
                    da.SelectCommand = Cmd;
                    // The connection is opened only just before Fill, and results land in a table
                    // named "病人基本信息" in the caller's DataSet.
                    if (Conn.State == ConnectionState.Closed) Conn.Open();
                    da.Fill(Baseinfo, "病人基本信息");
                }
                catch
                {
                    // On a failed open or query, the connection and command are handed to
                    // DbConnectionClose before status 2 is returned.
                    DbConnectionClose(Conn, Cmd, null);
                    return 2;
                }

               
               Conn.Close();
                
                
            }
            catch
            {
                // The outer catch returns 3 for exceptions not handled by the inner blocks, such
                // as a failing res.GetString call while the SQL is built.
                return 3;
            }
            return 0;
        }

        #endregion

        #region 获取定制所有文件名
        /// <summary>
        /// 获取定制所有文件名
        /// </summary>
        /// <param name="ConfigureNameList">定制文件名</param>
        /// <returns>returns: 0 成功;1 获取文件错误</returns>
        [WebMethod]
        [SoapHeader("secureCtx")]
        public int GetAllFileName(ref ArrayList ConfigureNameList)
        {
            string strServer = "";
            string strUid = "";
            string strPwd = "";
            int nret;
            // Even though no database is used here, the same InnerLogin check runs, and its
            // nonzero code is returned unchanged.
            nret = InnerLogin(ref strServer, ref strUid, ref strPwd);
            if (nret != 0)
            {
                return nret;
            }
            ArrayList fileNameList = new ArrayList();
            // The folder searched is "ConfigureFiles" under the application's base directory.
            string dir = AppDomain.CurrentDomain.BaseDirectory + "ConfigureFiles";//获取web服务程序文件夹名
            DirectoryInfo parentDir = new DirectoryInfo(dir);//对该文件夹创建实例
            if (parentDir.Exists)//判断该文件夹是否存在
            {
                // Both files and subfolders are listed.
                foreach (FileSystemInfo fileorDir in parentDir.GetFileSystemInfos())//遍历该文件夹中的所有文件或文件夹
                {
                    string name = fileorDir.Name;
                    // Only the text before the first dot is kept: "Report.xml" gives "Report" and
                    // "a.b.c" gives "a". "X.xml" and "X.bak" both add "X", so the list can contain
                    // duplicates.
                    string[] str = name.Split('.');              
                    fileNameList.Add(str[0]);//添加文件名到ArrayList
                }
            }    
            // A missing folder and an empty folder both return 1.
            if (fileNameList.Count == 0)//判断是否有文件
            {
                return 1;
            }
            // The caller's list is replaced only on success; on a return of 1 it is left as passed
            // in.
            ConfigureNameList = fileNameList;//认为扫描出的文件是定制内容
            return 0;
        }
        #endregion
    }
}

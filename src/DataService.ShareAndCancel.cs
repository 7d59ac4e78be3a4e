/*
 * Web service methods that each call InnerLogin first and pass any nonzero code straight back
 * before doing any work, then return an integer status code. ReplaceShareUser rewrites the
 * comma-separated SHARE column of one record, and GetOuterDriverResult_Linys runs a query
 * described by an XML configuration node against an external OLE DB source. CancelRecord moves one
 * record, keyed by UHID and DATE_VALIDATED, from a table whose name ends in the record's year into
 * a per-type _CANCELED table. CancelRecordRestore moves it back, and CancelRecordList reads the
 * _CANCELED table. The shared DatabaseVersion value picks the SQL dialect or OLE DB provider, and
 * the two move methods copy then delete inside one transaction so both steps take effect together.
 */
using System;
using System.Xml;
using System.Web.Services;
using System.Data;
using System.Data.OleDb;
using Rings;
using RecordType = Rings.Sam.RecordType;


namespace GlobalService
{
    public partial class DataService : System.Web.Services.WebService
    {
        /// <summary>
        /// 从指定单据的共享用户列表中移除某个用户
        /// </summary>
        /// <param name="DBNameString">表名</param>
        /// <param name="DDUHID">病人ID</param>
        /// <param name="DDValidated">单据日期</param>
        /// <param name="UserName">要移除的用户</param>
        /// <returns>返回执行结果</returns>
        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("secureCtx")]
        public int ReplaceShareUser(string DBNameString, string DDUHID,string DDValidated,string UserName)
        {
            string dbSource = "";
            string dbUid = "";
            string dbPwd = "";
            // InnerLogin also fills dbSource, dbUid and dbPwd, but only its return code is used
            // here; a nonzero code returns before the table name is even checked.
            int intReturn = InnerLogin(ref dbSource, ref dbUid, ref dbPwd);
            if (intReturn!=0) return intReturn;
            // DBNameString is spliced unquoted into the SQL text, so it is limited to the
            // characters IsTableName accepts; a rejected name throws rather than returning a code.
            if (!IsTableName(DBNameString)) throw new ArgumentException("Invalid table name.", "DBNameString");

            string strSql = "";
            string strSharer = "";
            DataSet ds = new DataSet();
            int sqlReturn = 0;
            // Single quotes are doubled so the UHID and date values can sit inside the quoted SQL
            // literals below, and null becomes an empty string; for example a'b becomes a''b.
            string strUHID = (DDUHID ?? "").Replace("'", "''");
            string strValidated = (DDValidated ?? "").Replace("'", "''");
            // The dialects differ only for ORACLE, where SHARE is quoted because it is a reserved
            // word there and DDValidated must match the 'YYYY-MM-DD HH24:MI:SS' pattern given to
            // TO_DATE.
            if (DatabaseVersion == "SQL_SERVER")
            {
                strSql = "SELECT SHARE FROM " + DBNameString + @" WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED='" + strValidated + @"'";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                strSql = "SELECT \"SHARE\" FROM " + DBNameString + @" WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED=TO_DATE('" + strValidated + @"', 'YYYY-MM-DD HH24:MI:SS')";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                strSql = "SELECT SHARE FROM " + DBNameString + @" WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED='" + strValidated + @"'";
            }
            // CommonSql fills ds with the query result; its return code is kept so it can be
            // passed back when no record matches.
            sqlReturn = CommonSql(strSql, ref ds);
            // No table or no row means there is no record to edit, so nothing is updated and the
            // select's code is returned.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count <= 0) return sqlReturn;
            // Only the first matching row is read; a database NULL turns into an empty string
            // through ToString.
            strSharer = ds.Tables[0].Rows[0][0].ToString();
            // Wrapping the list in commas lets a whole-entry match remove the user wherever it
            // sits without touching names that merely contain it. Example: SHARE a,b,c with
            // UserName b gives ,a,b,c, then ,a,c, and with UserName a gives ,b,c, while ab,b loses
            // only b. If the same name appears twice in a row only the first goes, because Replace
            // does not rescan the comma it just wrote.
            strSharer = ("," + strSharer + ",").Replace("," + UserName + ",", ",");
            // Collapses doubled commas, such as those left by an empty entry in the stored list,
            // in a single pass.
            strSharer = strSharer.Replace(",,", ",");
            // Strips the wrapping commas again; a list that held only the removed user, reduced to
            // a lone comma, ends up as an empty string.
            if (strSharer.StartsWith(",")) strSharer = strSharer.Substring(1);
            if (strSharer.EndsWith(",")) strSharer = strSharer.Substring(0, strSharer.Length - 1);
            // Quotes are doubled only now, after the comma matching, so UserName is compared
            // against the stored text as it is.
            strSharer = strSharer.Replace("'", "''");
            // Writes the new list back to the same row key used by the select, with the same
            // per-dialect quoting of SHARE and date conversion.
            if (DatabaseVersion == "SQL_SERVER")
            {
                strSql = "UPDATE " + DBNameString + @" SET SHARE='"+ strSharer +@"' WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED='" + strValidated + @"'";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                strSql = "UPDATE " + DBNameString + " SET \"SHARE\"='" + strSharer + @"' WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED=TO_DATE('" + strValidated + @"', 'YYYY-MM-DD HH24:MI:SS')";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                strSql = "UPDATE " + DBNameString + @" SET SHARE='" + strSharer + @"' WHERE UHID='" + strUHID + @"' AND DATE_VALIDATED='" + strValidated + @"'";
            }
            // The update's code from CommonSql becomes the method's result; ds is passed only
            // because CommonSql takes it by ref.
            return CommonSql(strSql, ref ds);

        }

        /// <summary>
        /// Accepts only non-empty names made of letters, digits and the characters _ . $ #, so a
        /// schema-qualified name like dbo.T1 passes while one containing a space, quote or
        /// semicolon fails. char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        private static bool IsTableName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '$' && c != '#') return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the connection string, server type, SQL text, command type and parameter list from
        /// nodeDriver, binds values picked out of keyword, and fills dsOuter with a table named
        /// Result. Codes: 4 when the configuration cannot be read, 2 when the connection cannot be
        /// opened, 1 when building or running the command fails, 3 when cleanup fails, 0 on
        /// success.
        /// </summary>
        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("secureCtx")]
        public int  GetOuterDriverResult_Linys(XmlNode nodeDriver, string itemName, string keyword, ref DataSet dsOuter)
        {
            string dbSource = "";
            string dbUid = "";
            string dbPwd = "";
            int intReturn=InnerLogin(ref dbSource, ref dbUid, ref dbPwd);
            if (intReturn!=0) return intReturn;

            string strConn = string.Empty;
            string strSql = string.Empty;
            string strSqlType = string.Empty;
            string strServerType = string.Empty;
            string strParameter = string.Empty;

            OleDbConnection DbCon = null;
            OleDbCommand MyDbCommand = null;
            OleDbDataAdapter MyDbAdapter = null;
            string[] argsArray;
            string[] arrayKeyword;
            string strParaSeq = string.Empty;
            OleDbParameter olePara = null;
            int i = 0;

            try
            {
                // A missing node or attribute makes SelectSingleNode return null, and the
                // resulting exception is caught below as code 4; a null itemName or keyword ends
                // the same way.
                strConn = nodeDriver.SelectSingleNode(".//Segment[@Name='连接串']").InnerText;
                strServerType = nodeDriver.SelectSingleNode(".//Segment[@Name='服务器类型']").InnerText;
                // itemName selects the Segment holding the query; the SQL Item may sit at any
                // depth under it, while the parameter Item read below must be a direct child.
                strSql = nodeDriver.SelectSingleNode(".//Segment[@Name='" + itemName.Trim() + "']//Item[@Name='SQL']").InnerText;
                strSqlType = nodeDriver.SelectSingleNode(".//Segment[@Name='" + itemName.Trim() + "']").Attributes["Type"].Value;
                strParameter = nodeDriver.SelectSingleNode(".//Segment[@Name='" + itemName.Trim() + "']/Item[@Name='参数']").InnerText;
                // The parameter text is a comma-separated list of indexes into the keyword pieces,
                // possibly wrapped in braces; for example {0},{2} becomes 0,2 and then the array 0
                // and 2.
                strParameter = strParameter.Replace("{", "");
                strParameter = strParameter.Replace("}", "");
                argsArray = strParameter.Split(',');
                // keyword carries the values separated by |, so keyword x|y|z with parameters 0,2
                // binds x and then z.
                arrayKeyword = keyword.Split('|');
            }
            catch
            {
                //参数读取不正确
                return 4;
            }

            try
            {
                try
                {
                    #region
                    // The server type is compared lower-cased, so its case in the configuration
                    // does not matter.
                    switch (strServerType.ToLower())
                    {
                        case "excel":
                            {

                                break;
                            }
                        default:
                            {
                                //数据库连接
                                DbCon = new OleDbConnection(strConn);
                                //SQL语句执行
                                MyDbCommand = new OleDbCommand();
                                MyDbCommand.Connection = DbCon;
                                // A trimmed, case-insensitive Type of sql runs the text as a plain
                                // statement; any other Type value runs it as a stored procedure
                                // name.
                                if (strSqlType.Trim().ToLower().Equals("sql")) MyDbCommand.CommandType = CommandType.Text;
                                else MyDbCommand.CommandType = CommandType.StoredProcedure;
                                MyDbCommand.CommandText = strSql;
                                //参数加入
                                for (i = 0; i < argsArray.Length; i++)
                                {
                                    // Blank entries, such as one from a trailing comma, add no
                                    // parameter but still use up an index i, so later parameter
                                    // names skip that number.
                                    if (argsArray[i].Trim() == "")
                                    {
                                        continue;
                                    }
                                    strParaSeq = argsArray[i].Trim();
                                    // OLE DB binds parameters by position, not by name, so the
                                    // order of entries in the parameter list is the order in which
                                    // the SQL placeholders receive them. Every value is bound as
                                    // VarChar.
                                    olePara = new OleDbParameter("@Param" + i.ToString(), OleDbType.VarChar);
                                    // A non-numeric entry or an index past the end of arrayKeyword
                                    // throws here and is reported as code 1.
                                    olePara.Value = arrayKeyword[int.Parse(strParaSeq)];
                                    MyDbCommand.Parameters.Add(olePara);
                                }

                                MyDbAdapter = new OleDbDataAdapter();
                                MyDbAdapter.SelectCommand = MyDbCommand;

                                try
                                {
                                    // Opening separately lets a connection failure return 2
                                    // instead of the generic 1; the finally below still runs on
                                    // that return.
                                    if (DbCon.State == System.Data.ConnectionState.Closed) DbCon.Open();
                                }
                                catch
                                {
                                    //数据库不能连接
                                    return 2;
                                }
                                // If dsOuter already holds a Result table, Fill adds the new rows
                                // to it; a null dsOuter throws and is reported as 1.
                                MyDbAdapter.Fill(dsOuter, "Result");
                                break;
                            }
                    }
                    #endregion
                }
                catch
                {
                    //执行出错
                    return 1;
                }
                finally
                {
                    // Runs on every exit from the inner try, including the return of 2; an
                    // exception thrown here is what the outer catch reports as 3.
                    if (MyDbCommand != null) MyDbCommand.Dispose();
                    if (DbCon.State == System.Data.ConnectionState.Open)
                    {
                        DbCon.Close();
                        DbCon.Dispose();
                    }
                }
            }
            catch
            {
                //释放连接出错
                return 3;
            }


            //一切正常
            return 0;
        }

        /// <summary>
        /// 将指定的单据纪录移到取消表中
        /// </summary>
        /// <param name="CancelUHID"></param>
        /// <param name="CancelValidated"></param>
        /// <param name="RecordClassific"></param>
        /// <returns></returns>
        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("secureCtx")]
        public int CancelRecord( string CancelUHID, string CancelValidated, string RecordClassific)
        {
            string dbSource = "";
            string dbUid = "";
            string dbPwd = "";
            // Moves the record identified by CancelUHID and CancelValidated out of its yearly
            // table into the matching _CANCELED table. Codes: InnerLogin's nonzero code, 3 when
            // CancelValidated is not a parseable date, 1 when the connection fails, 2 when the
            // canceled table cannot be prepared or the move fails, otherwise 0, including when no
            // row matched.
            int intReturn = InnerLogin(ref dbSource, ref dbUid, ref dbPwd);
            if (intReturn != 0) return intReturn;

            #region
            string strConn = "";
            // Unlike ReplaceShareUser, this method opens its own OLE DB connection from the
            // credentials InnerLogin returned plus strDb as the catalog; the Oracle string has no
            // catalog. An unrecognised DatabaseVersion leaves the string empty, so opening fails
            // and the method returns 1.
            if (DatabaseVersion == "SQL_SERVER")
            {
                strConn = @"PROVIDER=SQLOLEDB;Data Source=" + dbSource + "; Initial Catalog="+ strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                strConn = @"Provider=OraOLEDB.Oracle.1;User ID=" + dbUid + @";Data Source=" + dbSource + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                strConn = @"PROVIDER=ASEOLEDB;Data Source=" + dbSource + "; Initial Catalog=" + strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            #endregion
            OleDbConnection MyDbCon = null;
            OleDbCommand MyDbCom = null;
            string strYear = "";
            string strSqlCmd = "";
            string strTableName = "";
            string strCanceledTableName = "";
            OleDbParameter olePara = null;
            OleDbTransaction MyDbTrans = null;
            try
            {
                // Only the year is kept, because it names the yearly source table. DateTime.Parse
                // follows the server's current culture, and a null or unparseable value returns 3
                // before any connection is opened.
                strYear = DateTime.Parse(CancelValidated).Year.ToString();
            }
            catch
            {
                //日期不能解析
                return 3;
            }

            try
            {
                MyDbCon = new OleDbConnection(strConn);
                if (MyDbCon.State == ConnectionState.Closed) MyDbCon.Open();
            }
            catch
            {
                //数据库不能连接
                return 1;
            }

            //获得主表的名称，后缀为年份
            if (RecordClassific == RecordType.CLINIC.ToString())
            {
                // Each RecordType name maps to a yearly table, its prefix followed by the year
                // from CancelValidated, and to one _CANCELED table per type shared by all years;
                // the Nurse tables keep mixed case. A RecordClassific matching no type leaves both
                // names empty, so the SQL below fails and the method returns 2.
                strTableName = "CLINIC_" + strYear;
                strCanceledTableName = "CLINIC_CANCELED";
            }
            else if (RecordClassific == RecordType.EMERGENCY.ToString())
            {
                strTableName = "EMERGENCY_" + strYear;
                strCanceledTableName = "EMERGENCY_CANCELED";
            }
            else if (RecordClassific == RecordType.HOSPITAL.ToString())
            {
                strTableName = "HOSPITAL_" + strYear;
                strCanceledTableName = "HOSPITAL_CANCELED";
            }
            else if (RecordClassific == RecordType.HEALTH.ToString())
            {
                strTableName = "HEALTH_" + strYear;
                strCanceledTableName = "HEALTH_CANCELED";
            }
            else if (RecordClassific == RecordType.MISCELLANEOUS.ToString())
            {
                strTableName = "MISCELLANEOUS_" + strYear;
                strCanceledTableName = "MISCELLANEOUS_CANCELED";
            }
            else if (RecordClassific == RecordType.NURSE.ToString())
            {
                strTableName = "Nurse_" + strYear;
                strCanceledTableName = "Nurse_CANCELED";
            }

            //举例:DELETE FROM HOSPITAL_CANCELED WHERE (UHID = ?) AND (DATE_VALIDATED = ?)
            strSqlCmd = String.Format("DELETE FROM {0} WHERE (UHID = ?) AND (DATE_VALIDATED = ?)", strCanceledTableName);
            // Removes any earlier canceled copy with the same key before copying, so cancelling a
            // record again does not leave two rows. It runs outside the transaction, so it stays
            // done even if the move below fails, and any failure here is treated as the table not
            // existing yet.
            try
            {
                //删除被取消的单据
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                //参数UHID
                olePara = new OleDbParameter("ParamUHID", OleDbType.VarChar);
                olePara.Value = CancelUHID;
                MyDbCom.Parameters.Add(olePara);
                //创建参数DATE_VALIDATED
                olePara = new OleDbParameter("ParamDateValidated", OleDbType.VarChar);
                olePara.Value = CancelValidated;
                MyDbCom.Parameters.Add(olePara);
                //删除
                MyDbCom.ExecuteNonQuery();
            }
            catch
            {
                // The fixed schema holds every column the copy below writes, with DATE_VALIDATED
                // as a real date type per dialect. After the table is created, execution continues
                // on to the copy.
                if(DatabaseVersion=="SQL_SERVER")strSqlCmd = @"CREATE TABLE [" + strCanceledTableName + @"] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                else if(DatabaseVersion=="ORACLE") strSqlCmd = @"CREATE TABLE " + strCanceledTableName + @" (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, ""SHARE"" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                else if (DatabaseVersion == "SYBASE") strSqlCmd = @"CREATE TABLE [" + strCanceledTableName + @"] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                try
                {
                    MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                    MyDbCom.ExecuteNonQuery();
                }
                catch
                {
                    // If creating the table also fails, the method stops with code 2 before
                    // anything is copied.
                    DbConnectionClose(MyDbCon, MyDbCom, null);
                    return 2;
                }
            }

            //举例:INSERT INTO HOSPITAL_CANCELED(UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE) 
            //SELECT UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE 
            //FROM HOSPITAL_2006 WHERE (UHID = ?) AND (DATE_VALIDATED = ?)
            strSqlCmd = "INSERT INTO {0} (UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE) SELECT UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE FROM {1} WHERE (UHID = ?) AND (DATE_VALIDATED = ?)";
            // {0} is the canceled table and {1} the yearly source, so rows flow from the yearly
            // table into the canceled one; CancelRecordRestore formats the same text with the two
            // names swapped.
            strSqlCmd = String.Format(strSqlCmd, strCanceledTableName, strTableName);
            // The ? placeholders are bound by position, UHID first and then DATE_VALIDATED, each
            // passed as a VarChar string.
            try
            {
                //插入同表单据，与下面的删除一起提交；出错时关闭连接即回滚
                MyDbTrans = MyDbCon.BeginTransaction();
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                MyDbCom.Transaction = MyDbTrans;
                //参数UHID
                olePara = new OleDbParameter("ParamUHID", OleDbType.VarChar);
                olePara.Value = CancelUHID;
                MyDbCom.Parameters.Add(olePara);
                //创建参数DATE_VALIDATED
                olePara = new OleDbParameter("ParamDateValidated", OleDbType.VarChar);
                olePara.Value = CancelValidated;
                MyDbCom.Parameters.Add(olePara);
                // If no row matches, the copy and the delete below each affect zero rows and the
                // method still returns 0, since row counts are not checked.
                MyDbCom.ExecuteNonQuery();

                //举例:DELETE FROM HOSPITAL_2006 WHERE (UHID = ?) AND (DATE_VALIDATED = ?)
                strSqlCmd = "DELETE FROM {0} WHERE (UHID = ?) AND (DATE_VALIDATED = ?)";
                // The delete shares the transaction and the keys of the copy, so the record leaves
                // the yearly table only together with its copy being written.
                strSqlCmd = String.Format(strSqlCmd, strTableName);
                //创建执行命令
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                MyDbCom.Transaction = MyDbTrans;
                //参数UHID
                olePara = new OleDbParameter("ParamUHID", OleDbType.VarChar);
                olePara.Value = CancelUHID;
                MyDbCom.Parameters.Add(olePara);
                //创建参数DATE_VALIDATED
                olePara = new OleDbParameter("ParamDateValidated", OleDbType.VarChar);
                olePara.Value = CancelValidated;
                MyDbCom.Parameters.Add(olePara);
                MyDbCom.ExecuteNonQuery();
                // Nothing from the copy or the delete is kept unless this commit is reached.
                MyDbTrans.Commit();
            }
            catch
            {
                // A failure in the copy, the delete or the commit lands here without any commit,
                // and the method reports 2.
                if(MyDbCom != null) MyDbCom.Dispose();
                MyDbCon.Close();
                MyDbCon.Dispose();
                //删除单据不成功
                return 2;
            }
            //一切正常
            if (MyDbCom != null) MyDbCom.Dispose();
            MyDbCon.Close();
            MyDbCon.Dispose();
            return 0;

        }

        /// <summary>
        /// 列出指定类型的已取消单据
        /// </summary>
        /// <param name="RecordClassific"></param>
        /// <param name="SetCancel"></param>
        /// <returns></returns>
        [System.Web.Services.Protocols.SoapHeader("secureCtx")]
        [WebMethod]
        public int CancelRecordList(string RecordClassific, ref DataSet SetCancel)
        {
            string dbSource = "";
            string dbUid = "";
            string dbPwd = "";
            // Fills SetCancel with a summary of every record in the canceled table for
            // RecordClassific, newest DATE_VALIDATED first. Returns InnerLogin's nonzero code, 1
            // when the connection fails, 2 when neither the query nor creating the table succeeds,
            // otherwise 0.
            int intReturn = InnerLogin(ref dbSource, ref dbUid, ref dbPwd);
            if (intReturn != 0) return intReturn;

            #region
            string strConn = "";
            if (DatabaseVersion == "SQL_SERVER")
            {
                strConn = @"PROVIDER=SQLOLEDB;Data Source=" + dbSource + "; Initial Catalog=" + strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                strConn = @"Provider=OraOLEDB.Oracle.1;User ID=" + dbUid + @";Data Source=" + dbSource + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                strConn = @"PROVIDER=ASEOLEDB;Data Source=" + dbSource + "; Initial Catalog=" + strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            #endregion
            OleDbConnection MyDbCon = null;
            OleDbCommand MyDbCom = null;
            OleDbDataAdapter MyDbDa = new OleDbDataAdapter();
            // SetCancel is replaced by a new empty DataSet before the connection is tried, so on
            // an early return 1 the caller gets an empty set rather than what it passed in.
            SetCancel = new DataSet();

            string strSqlCmd = "";
            string strCanceledTableName = "";
            try
            {
                MyDbCon = new OleDbConnection(strConn);
                if (MyDbCon.State == ConnectionState.Closed) MyDbCon.Open();
            }
            catch
            {
                //数据库不能连接
                return 1;
            }

            // Only the _CANCELED name is needed, so no date is parsed; an unknown RecordClassific
            // leaves the name empty, the query and the table creation both fail, and the method
            // returns 2.
            if (RecordClassific == RecordType.CLINIC.ToString()) strCanceledTableName = "CLINIC_CANCELED";
            else if (RecordClassific == RecordType.EMERGENCY.ToString()) strCanceledTableName = "EMERGENCY_CANCELED";
            else if (RecordClassific == RecordType.HOSPITAL.ToString()) strCanceledTableName = "HOSPITAL_CANCELED";
            else if (RecordClassific == RecordType.HEALTH.ToString()) strCanceledTableName = "HEALTH_CANCELED";
            else if (RecordClassific == RecordType.MISCELLANEOUS.ToString()) strCanceledTableName = "MISCELLANEOUS_CANCELED";
            else if (RecordClassific == RecordType.NURSE.ToString()) strCanceledTableName = "Nurse_CANCELED";

            //Select UHID, DATE_VALIDATED, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DONE, DIAGNOSES FROM HOSPITAL_CANCELED
            strSqlCmd = String.Format("SELECT UHID, DATE_VALIDATED, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DONE, DIAGNOSES, TYPE AS FIRST FROM {0} ORDER BY DATE_VALIDATED DESC", strCanceledTableName);
            // TYPE is selected twice, the second time under the alias FIRST, while FORM, SCOPE,
            // SHARE and the other date columns are left out. Fill without a table name puts the
            // rows in a table named Table.
            try
            {
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                MyDbDa.SelectCommand = MyDbCom;
                MyDbDa.Fill(SetCancel);

            }
            catch
            {
                // Any failure of the query is handled by trying to create the canceled table; when
                // that succeeds the method returns 0 with no rows, the same as an existing table
                // with no records.
                if(DatabaseVersion=="SQL_SERVER") strSqlCmd = @"CREATE TABLE [" + strCanceledTableName + @"] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                else if(DatabaseVersion=="ORACLE") strSqlCmd = @"CREATE TABLE " + strCanceledTableName + @" (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, ""SHARE"" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                else if (DatabaseVersion == "SYBASE") strSqlCmd = @"CREATE TABLE [" + strCanceledTableName + @"] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                try
                {
                    MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                    MyDbCom.ExecuteNonQuery();
                }
                catch
                {
                    DbConnectionClose(MyDbCon, MyDbCom, null);
                    return 2;
                }
            }
            if (MyDbCom != null) MyDbCom.Dispose();
            MyDbCon.Close();
            MyDbCon.Dispose();
            return 0;
        }

        /// <summary>
        /// Reverses CancelRecord: copies the record from the _CANCELED table back into the yearly
        /// table named from its year, then deletes it from the canceled table, in one transaction.
        /// Codes match CancelRecord: 3 for an unparseable date, 1 for no connection, 2 for a failed
        /// move, otherwise 0. No table is created here, so a missing yearly or canceled table gives
        /// 2.
        /// </summary>
        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("secureCtx")]
        public int CancelRecordRestore(string CancelUHID, string CancelValidated, string RecordClassific)
        {
            string dbSource = "";
            string dbUid = "";
            string dbPwd = "";
            int intReturn = InnerLogin(ref dbSource, ref dbUid, ref dbPwd);
            if (intReturn != 0) return intReturn;

            #region
            string strConn = "";
            if (DatabaseVersion == "SQL_SERVER")
            {
                strConn = @"PROVIDER=SQLOLEDB;Data Source=" + dbSource + "; Initial Catalog=" + strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                strConn = @"Provider=OraOLEDB.Oracle.1;User ID=" + dbUid + @";Data Source=" + dbSource + @";Password=" + dbPwd + @";";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                strConn = @"PROVIDER=ASEOLEDB;Data Source=" + dbSource + "; Initial Catalog=" + strDb + @";User ID=" + dbUid + @";Password=" + dbPwd + @";";
            }
            #endregion
            OleDbConnection MyDbCon = null;
            OleDbCommand MyDbCom = null;
            string strYear = "";
            string strSqlCmd = "";
            string strTableName = "";
            string strCanceledTableName = "";
            OleDbParameter olePara = null;
            OleDbTransaction MyDbTrans = null;
            try
            {
                // The year picks the table the record returns to, so the destination follows the
                // record's own DATE_VALIDATED rather than the current date.
                strYear = DateTime.Parse(CancelValidated).Year.ToString();
            }
            catch
            {
                //日期不能解析
                return 3;
            }

            try
            {
                MyDbCon = new OleDbConnection(strConn);
                if (MyDbCon.State == ConnectionState.Closed) MyDbCon.Open();
            }
            catch
            {
                //数据库不能连接
                return 1;
            }

            //获得主表的名称，后缀为年份
            if (RecordClassific == RecordType.CLINIC.ToString())
            {
                // Same type-to-table mapping as CancelRecord; the two lists have to stay in step
                // for a cancelled record to return to the table it came from.
                strTableName = "CLINIC_" + strYear;
                strCanceledTableName = "CLINIC_CANCELED";
            }
            else if (RecordClassific == RecordType.EMERGENCY.ToString())
            {
                strTableName = "EMERGENCY_" + strYear;
                strCanceledTableName = "EMERGENCY_CANCELED";
            }
            else if (RecordClassific == RecordType.HOSPITAL.ToString())
            {
                strTableName = "HOSPITAL_" + strYear;
                strCanceledTableName = "HOSPITAL_CANCELED";
            }
            else if (RecordClassific == RecordType.HEALTH.ToString())
            {
                strTableName = "HEALTH_" + strYear;
                strCanceledTableName = "HEALTH_CANCELED";
            }
            else if (RecordClassific == RecordType.MISCELLANEOUS.ToString())
            {
                strTableName = "MISCELLANEOUS_" + strYear;
                strCanceledTableName = "MISCELLANEOUS_CANCELED";
            }
            else if (RecordClassific == RecordType.NURSE.ToString())
            {
                strTableName = "Nurse_" + strYear;
                strCanceledTableName = "Nurse_CANCELED";
            }

            //insert from到相应的单据账户
            strSqlCmd = "INSERT INTO {0} (UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE) SELECT UHID,DATE_VALIDATED,FORM,TITLE_TEXT,TITLE_SEX,TITLE_AGE,TITLE_BEDNO,IDS,DONE,DIAGNOSES,SCOPE,SHARE,DATE_REGISTER,DATE_ARRIVE,DATE_SAVE FROM {1} WHERE (UHID = ?) AND (DATE_VALIDATED = ?)";
            // Here {0} is the yearly destination and {1} the canceled source, the reverse of the
            // order used when cancelling.
            strSqlCmd = String.Format(strSqlCmd, strTableName, strCanceledTableName);
            // Copy first, then delete, with one commit at the end; a failure at either step means
            // neither is committed.
            try
            {
                //插入同表单据，与下面的删除一起提交；出错时关闭连接即回滚
                MyDbTrans = MyDbCon.BeginTransaction();
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                MyDbCom.Transaction = MyDbTrans;
                //参数UHID
                olePara = new OleDbParameter("ParamUHID", OleDbType.VarChar);
                olePara.Value = CancelUHID;
                MyDbCom.Parameters.Add(olePara);
                //创建参数DATE_VALIDATED
                olePara = new OleDbParameter("ParamDateValidated", OleDbType.VarChar);
                olePara.Value = CancelValidated;
                MyDbCom.Parameters.Add(olePara);
                MyDbCom.ExecuteNonQuery();

                //删除取消账户中的相关单据
                strSqlCmd = "DELETE FROM {0} WHERE (UHID = ?) AND (DATE_VALIDATED = ?)";
                // The delete uses the same keys as the copy, so it removes the same canceled rows
                // that were just copied back.
                strSqlCmd = String.Format(strSqlCmd, strCanceledTableName);
                //创建执行命令
                MyDbCom = new OleDbCommand(strSqlCmd, MyDbCon);
                MyDbCom.Transaction = MyDbTrans;
                //参数UHID
                olePara = new OleDbParameter("ParamUHID", OleDbType.VarChar);
                olePara.Value = CancelUHID;
                MyDbCom.Parameters.Add(olePara);
                //创建参数DATE_VALIDATED
                olePara = new OleDbParameter("ParamDateValidated", OleDbType.VarChar);
                olePara.Value = CancelValidated;
                MyDbCom.Parameters.Add(olePara);
                MyDbCom.ExecuteNonQuery();
                MyDbTrans.Commit();
            }
            catch
            {
                // Any failure in the copy, the delete or the commit returns 2 without committing,
                // so the record stays in the canceled table.
                if (MyDbCom != null) MyDbCom.Dispose();
                MyDbCon.Close();
                MyDbCon.Dispose();
                //删除单据不成功
                return 2;
            }
            //一切正常
            if (MyDbCom != null) MyDbCom.Dispose();
            MyDbCon.Close();
            MyDbCon.Dispose();
            return 0;

        }

    }
}

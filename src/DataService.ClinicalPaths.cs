/*
 * Stores and reads clinical path records through OLE DB on SQL Server, Oracle or Sybase, with
 * DatabaseVersion picking the SQL dialect. PathsInit is the only method here that fills the static
 * connection string strConn when it is still empty, while SavePaths, PathsSaveAdvice and
 * PathsSaveResean return 15 until it has been set, so a PathsInit call must come first in the
 * process. SavePaths updates or inserts one record in a per-year or ONLINE table, creating that
 * table when its lookup fails, and PathsInit returns the fields and parsed XML of the first record
 * whose IDS list holds a given id. Advice rows are inserted into CLINICAL_ADVICE, which is created
 * when probing it fails, and PathsSaveResean later fills in their RESEANTYPE and RESEAN columns.
 * Each method reports its outcome as an int code and logs exceptions with WriteError.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.OracleClient;
using Rings;
using Towers;

namespace GlobalService
{
    public partial class DataService : WebService
    {
        /// <summary>
        /// Static, so one value is shared by every request the process serves; empty means not
        /// built yet. PathsInit builds it once from InnerLogin, and the saving methods refuse with
        /// 15 while it is still empty.
        /// </summary>
        public static string strConn = "";

        #region 病志保存
        /// <summary>
        /// 保存病志
        /// </summary>
        [SoapHeader("secureCtx")]
        [WebMethod]
        public int SavePaths(string preTblName, string[] Titles,
                           string FormatString, string FormString_N, string SaveUHID, string SaveValidated,
                           string SaveIds, string SaveRegister,
                           string SaveOrdinal, string SaveArrive, bool isOnline)
        {
            #region SavePaths
            // Code 15 means the SOAP header carries no user or the connection string is not built
            // yet. The other results are 0 when saved, 1 when the connection cannot open, 2 when
            // creating the table or writing fails, and 3 for an unparsable validation date or a
            // rejected table name.
            if (secureCtx.userId == null || strConn.Equals(string.Empty))
                return 15;

            OleDbConnection DbConnection = null;
            OleDbCommand DbCommand = null;
            string SaveYear = "";
            string SqlString = "";
            DataTable tempTable = new DataTable();

            try
            {
                // Picks the table suffix: "ONLINE" for online records, otherwise the year of
                // SaveValidated, so preTblName "CLINICAL_" gives CLINICAL_ONLINE or CLINICAL_
                // followed by the year digits. A bad SaveValidated only fails here when isOnline
                // is false, and then the method returns 3.
                if (isOnline)
                    SaveYear = "ONLINE";

                else
                    SaveYear = DateTime.Parse(SaveValidated).Year.ToString();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("SavePaths-->" + ex.ToString());
                return 3;
            }

            // The table name is concatenated into the SQL text rather than bound, so it is limited
            // to letters, digits, '_', '$' and '#' before any connection opens. SaveYear is not
            // checked because it is either "ONLINE" or the digits of a year.
            if (!IsTableNamePart(preTblName))
            {
                WriteError("SavePaths-->invalid table name: " + preTblName);
                return 3;
            }

            try
            {
                DbConnection = new OleDbConnection(strConn);
                if (DbConnection.State == System.Data.ConnectionState.Closed)
                    DbConnection.Open();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("SavePaths-->" + ex.ToString());
                return 1;
            }
            // This lookup decides between UPDATE and INSERT. A row matches on either key pair
            // (UHID and validation date, or IDS and registration date), together with the
            // ORDINAL and the arrival date.
            SqlString = "SELECT ORDINAL FROM " + preTblName + SaveYear + " WHERE ((UHID = ? AND DATE_VALIDATED = ?) OR (IDS = ? AND DATE_REGISTER = ?)) " +
                "AND (ORDINAL = ? AND DATE_ARRIVE = ?) ";
            try
            {
                // On Sybase the statement passes through SetSybaseTextSize before the command is
                // built; the write below does the same.
                if (DatabaseVersion == "SYBASE")
                    SqlString = SetSybaseTextSize(SqlString);
                DbCommand = new OleDbCommand(SqlString, DbConnection);
                // OLE DB binds ? markers by position, not by these names, so the six key
                // parameters must be added in WHERE order: UHID, DATE_VALIDATED, IDS,
                // DATE_REGISTER, ORDINAL, DATE_ARRIVE. The "@Para..." names are labels only.
                OleDbParameter param = new OleDbParameter("@ParaUHID", OleDbType.VarWChar);
                param.Value = SaveUHID;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaValidated", OleDbType.DBTimeStamp);
                // Any exception in this block, including a date string that fails DateTime.Parse,
                // moves control to the catch below, which issues CREATE TABLE.
                param.Value = DateTime.Parse(SaveValidated);
                DbCommand.Parameters.Add(param);

                param = new OleDbParameter("@ParaIDS", OleDbType.VarWChar);
                param.Value = SaveIds;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaRegistr", OleDbType.DBTimeStamp);
                param.Value = DateTime.Parse(SaveRegister);
                DbCommand.Parameters.Add(param);

                #region oracle do not have executestore so i only to do it this
                param = new OleDbParameter("@ParaOrdinal", OleDbType.VarWChar);
                // ORDINAL matches whole: "3" does not find a stored "3-1" or "30".
                param.Value = SaveOrdinal;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaArrive", OleDbType.DBTimeStamp);
                param.Value = DateTime.Parse(SaveArrive);
                DbCommand.Parameters.Add(param);

                // Fill runs the lookup; afterwards tempTable.Rows.Count chooses UPDATE when at
                // least one row matched and INSERT when none did.
                OleDbDataAdapter myAdapter = new OleDbDataAdapter(DbCommand);
                myAdapter.Fill(tempTable);
                #endregion
            }
            catch
            {
                //创建病历数据表
                if (DatabaseVersion == "SQL_SERVER")
                {
                    // Reached on any failure of the lookup, typically the first save into a year
                    // whose table does not exist yet. Each engine gets its own DDL with the same
                    // column names but different types and sizes, e.g. UHID is varchar(500) on SQL
                    // Server and Sybase but varchar2(200) on Oracle. After the table is created
                    // tempTable is still empty, so the record is inserted.
                    SqlString = "CREATE TABLE [" + preTblName + SaveYear + "] ([UHID] [varchar] (500) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [IDS] [varchar] (200) NOT NULL, [CATALOG] [varchar] (20),[FORM] [ntext] NULL,[FORM_N] [ntext]";
                    SqlString = SqlString + " NULL,[DEPOT] [ntext] NULL,[VARIATION_TMP] [varchar](4000) NULL,[AUDITING] [varchar](2000) NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL";
                    SqlString = SqlString + ", [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (4000) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] datetime NOT NULL, [DATE_ARRIVE] datetime NULL, [DATE_SAVE] [varchar] (50) NULL";
                    SqlString = SqlString + ",[DATE_SAVE_N] [varchar](50) NULL,[DATE_OPEN_N] [varchar](50) NULL, [DATE_OPEN] [varchar] (50) NULL, [ORDINAL] [varchar] (500) NULL, [TIME_POINT] [varchar] (50) NULL, [BATCH_DATA] [varchar] (1000) NULL";
                    SqlString = SqlString + ", [DATE_GET] [datetime] NULL, [GUID] [varchar] (100) NOT NULL, [ADVICE_GROUPID] [varchar] (100) NULL" +
                    ",[ADVICE_ID] [varchar] (300) NULL,[AUTHOR_ID] [varchar] (100) NULL,[AUTHOR] [varchar] (50) NULL" +
                    ",[PRINT_COUNT] [varchar] (10) NULL,[PRINTER] [varchar](50) NULL" +
                    ",\t[PRINT_TIME] [varchar] (50) NULL)";
                }

                // Oracle stores FORM and FORM_N as clob, DEPOT as varchar2(2000), and quotes the
                // SHARE column name.
                if (DatabaseVersion == "ORACLE")
                    SqlString = "CREATE TABLE " + preTblName + SaveYear + " (UHID varchar2 (200)  NOT NULL, DATE_VALIDATED date NOT NULL, IDS varchar2 (200) NOT "
                       + " NULL, CATALOG varchar2 (20), FORM clob NULL,FORM_N clob NULL,DEPOT varchar2(2000) NULL,VARIATION_TMP varchar2(500) NULL,AUDITING varchar2(500) NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, DONE number NULL, "
                       + "DIAGNOSES varchar2(500)  NULL, "
                       + "SCOPE varchar2 (500)  NULL, \"SHARE\" varchar2 (500)  NULL, DATE_REGISTER date NOT "
                       + " NULL, DATE_ARRIVE date  NULL, DATE_SAVE varchar2 (50)  NULL,DATE_SAVE_N varchar(50) NULL,DATE_OPEN_N varchar2(50) NULL, DATE_OPEN varchar2 (50)  NULL, "
                       + "ORDINAL varchar2 (500)  NULL, TIME_POINT varchar2 (50)  NULL, BATCH_DATA varchar2 (500)  NULL,DATE_GET date NULL, GUID varchar2 (100) NOT NULL, ADVICE_GROUPID varchar2 (100) NULL" +
                       ",ADVICE_ID varchar2 (300) NULL,AUTHOR_ID varchar2 (100) NULL,AUTHOR varchar2 (50) NULL" +
                       ",PRINT_COUNT varchar2 (10) NULL,PRINTER varchar2 (50) NULL" +
                       ",PRINT_TIME varchar2 (50) NULL)";

                if (DatabaseVersion == "SYBASE")
                    SqlString = "CREATE TABLE [" + preTblName + SaveYear + "] ([UHID] [varchar] (500) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [IDS] [varchar] (200) NOT NULL, [CATALOG] [varchar] (20), [FORM] [text] NULL,[FORM_N] [text] NULL,[DEPOT] [ntext] NULL,[VARIATION_TMP] [varchar](4000) NULL,[AUDITING] [varchar](2000) NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (4000) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] datetime NOT NULL, [DATE_ARRIVE] datetime NULL, [DATE_SAVE] [varchar] (50) NULL,[DATE_SAVE_N] [varchar](50) NULL,[DATE_OPEN_N] [varchar](50) NULL, [DATE_OPEN] [varchar] (50) NULL, [ORDINAL] [varchar] (500) NULL, [TIME_POINT] [varchar] (50) NULL, [BATCH_DATA] [varchar] (1000) NULL, [DATE_GET] [datetime] NULL,[GUID] [varchar] (100) NOT NULL, [ADVICE_GROUPID] [varchar] (100) NULL" +
                    ",[ADVICE_ID] [varchar] (300) NULL,[AUTHOR_ID] [varchar] (100) NULL,[AUTHOR] [varchar] (50) NULL" +
                    ",[PRINT_COUNT] [varchar] (10) NULL,[PRINTER] [varchar](50) NULL" +
                    ",[PRINT_TIME] [varchar] (50) NULL)";

                // A failed CREATE returns 2 and nothing is written.
                try
                {
                    DbCommand = new OleDbCommand(SqlString, DbConnection);
                    DbCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    DbConnectionClose(DbConnection, DbCommand, null);
                    WriteError("SavePaths-->" + ex.ToString());
                    return 2;
                }
            }

            // Only these three engines reach a write; for any other DatabaseVersion the method
            // returns 0 without an UPDATE or INSERT.
            if (DatabaseVersion == "SQL_SERVER" || DatabaseVersion == "SYBASE" || DatabaseVersion == "ORACLE")
            {
                // UPDATE rewrites the six key columns with their own values plus the content
                // columns, but leaves FORM_N, TYPE and GUID as the insert set them. Every row the
                // lookup could match is updated, so several rows with the same keys all receive
                // the new content.
                if (tempTable.Rows.Count > 0)//存在病历,则更新病历内容
                    SqlString = "UPDATE " + preTblName + SaveYear + " SET UHID = ?, DATE_VALIDATED = ?, IDS = ?, DATE_REGISTER=?, ORDINAL=?, DATE_ARRIVE=?, "
                           + "FORM = ?, TITLE_TEXT = ?, TITLE_SEX = ?, TITLE_AGE = ?, TITLE_BEDNO = ?, "
                           + " DONE = ?,  DATE_SAVE=?, CATALOG=?, "
                           + " ADVICE_GROUPID = ? , ADVICE_ID = ?, "
                           + " AUTHOR_ID = ?,AUTHOR = ?,DIAGNOSES = ?,BATCH_DATA = ?, "
                           + " DEPOT = ? "
                           + " WHERE ((UHID = ? AND DATE_VALIDATED = ?) OR (IDS = ? AND DATE_REGISTER = ?)) "
                           + "AND (ORDINAL = ? AND DATE_ARRIVE = ?)";
                else
                    SqlString = "INSERT INTO " + preTblName + SaveYear + " (UHID, DATE_VALIDATED, IDS, DATE_REGISTER, ORDINAL, DATE_ARRIVE, "
                    + "FORM, FORM_N, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, DONE,  DATE_SAVE, CATALOG, GUID, ADVICE_GROUPID, ADVICE_ID,"
                    + "AUTHOR_ID,AUTHOR,DIAGNOSES,BATCH_DATA ,DEPOT) "
                    + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                try
                {
                    if (DatabaseVersion == "SYBASE")
                        SqlString = SetSybaseTextSize(SqlString);
                    DbCommand = new OleDbCommand(SqlString, DbConnection);
                    // One parameter list serves both statements and must follow the ? markers of
                    // the chosen one: 27 for UPDATE (21 SET, then 6 WHERE) and 24 for INSERT. The
                    // blocks guarded by tempTable.Rows.Count add the parameters only one statement
                    // has, so moving any block shifts every later value into the wrong column.
                    OleDbParameter param = new OleDbParameter("@ParaUHID", OleDbType.VarWChar);
                    param.Value = SaveUHID;
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaValidated", OleDbType.DBTimeStamp);
                    param.Value = DateTime.Parse(SaveValidated);
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaIDS", OleDbType.VarWChar);
                    param.Value = SaveIds;
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaRegistr", OleDbType.DBTimeStamp);
                    param.Value = DateTime.Parse(SaveRegister);
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaOrdinal", OleDbType.VarWChar);
                    param.Value = SaveOrdinal;
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaArrive", OleDbType.DBTimeStamp);
                    param.Value = DateTime.Parse(SaveArrive);
                    DbCommand.Parameters.Add(param);

                    // FORM receives FormatString, bound as LongVarWChar so long XML text fits the
                    // ntext, text or clob column.
                    param = new OleDbParameter("@ParaFormat", OleDbType.LongVarWChar);
                    param.Value = FormatString;
                    DbCommand.Parameters.Add(param);

                    // FORM_N and TYPE (Titles[0]) appear only in the INSERT column list, so they
                    // are bound only for a new record and keep their first values afterwards.
                    if (tempTable.Rows.Count == 0)
                    {
                        param = new OleDbParameter("@ParaFormat_N", OleDbType.LongVarWChar);
                        param.Value = FormString_N;
                        DbCommand.Parameters.Add(param);
                        param = new OleDbParameter("@ParaType", OleDbType.VarWChar);
                        param.Value = Titles[0];
                        DbCommand.Parameters.Add(param);
                    }

                    // Titles is read by fixed index from 0 to 14, so it needs at least 15 entries;
                    // a shorter array throws inside this try and the method returns 2.
                    param = new OleDbParameter("@ParaTitle", OleDbType.VarWChar);
                    param.Value = Titles[1];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaSex", OleDbType.VarWChar);
                    param.Value = Titles[2];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaAge", OleDbType.VarWChar);
                    param.Value = Titles[3];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaBedNo", OleDbType.VarWChar);
                    param.Value = Titles[4];
                    DbCommand.Parameters.Add(param);

                    //如果病历的完成标记为空
                    if (DatabaseVersion == "SYBASE")
                    {
                        // On Sybase DONE is bound as Decimal and a blank value becomes "0": "  "
                        // gives "0", "1" stays "1". A null Titles[5] throws on Trim and the method
                        // returns 2. Other engines pass the text unchanged.
                        param = new OleDbParameter("@ParaDone", OleDbType.Decimal);
                        param.Value = Titles[5].Trim().Equals(string.Empty) ? "0" : Titles[5];
                        DbCommand.Parameters.Add(param);
                    }
                    else
                    {
                        param = new OleDbParameter("@ParaDone", OleDbType.VarWChar);
                        param.Value = Titles[5];
                        DbCommand.Parameters.Add(param);
                    }

                    param = new OleDbParameter("@ParaSave", OleDbType.VarWChar);
                    // DATE_SAVE is the server's local time as text, year-month-day then 24-hour
                    // time, written on every insert and every update.
                    param.Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaCatalog", OleDbType.VarWChar);
                    param.Value = Titles[6];
                    DbCommand.Parameters.Add(param);

                    // GUID is bound only on insert, so an updated record keeps the GUID of its
                    // first save.
                    if (tempTable.Rows.Count == 0)
                    {
                        param = new OleDbParameter("@ParaGuid", OleDbType.VarWChar);
                        param.Value = Titles[7];
                        DbCommand.Parameters.Add(param);
                    }

                    param = new OleDbParameter("@ParaGroupId", OleDbType.VarWChar);
                    param.Value = Titles[8];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaId", OleDbType.VarWChar);
                    param.Value = Titles[9];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaAuthorId", OleDbType.VarWChar);
                    param.Value = Titles[10];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaAuthor", OleDbType.VarWChar);
                    // Setting Value after Add still binds Titles[11], because the collection holds
                    // this same parameter object.
                    DbCommand.Parameters.Add(param);
                    param.Value = Titles[11];

                    param = new OleDbParameter("@ParaDiag", OleDbType.VarWChar);
                    param.Value = Titles[12];
                    DbCommand.Parameters.Add(param);

                    param = new OleDbParameter("@ParaBatch", OleDbType.VarWChar);
                    param.Value = Titles[13];
                    DbCommand.Parameters.Add(param);
                    param = new OleDbParameter("@ParaDepot", OleDbType.VarWChar);
                    param.Value = Titles[14];
                    DbCommand.Parameters.Add(param);

                    // These repeat the lookup keys for the UPDATE's WHERE clause, so the update
                    // changes the rows the lookup matched.
                    if (tempTable.Rows.Count > 0)
                    {
                        param = new OleDbParameter("@ParaUHID2", OleDbType.VarWChar);
                        param.Value = SaveUHID;
                        DbCommand.Parameters.Add(param);

                        param = new OleDbParameter("@ParaValidated2", OleDbType.DBTimeStamp);
                        param.Value = DateTime.Parse(SaveValidated);
                        DbCommand.Parameters.Add(param);

                        param = new OleDbParameter("@ParaIDS2", OleDbType.VarWChar);
                        param.Value = SaveIds;
                        DbCommand.Parameters.Add(param);

                        param = new OleDbParameter("@ParaRegistr2", OleDbType.DBTimeStamp);
                        param.Value = DateTime.Parse(SaveRegister);
                        DbCommand.Parameters.Add(param);

                        param = new OleDbParameter("@ParaOrdinal2", OleDbType.VarWChar);
                        param.Value = SaveOrdinal;
                        DbCommand.Parameters.Add(param);

                        param = new OleDbParameter("@ParaArrive2", OleDbType.DBTimeStamp);
                        param.Value = DateTime.Parse(SaveArrive);
                        DbCommand.Parameters.Add(param);
                    }

                    // The affected-row count is not checked; reaching the end of this try leads to
                    // 0.
                    DbCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    DbConnectionClose(DbConnection, DbCommand, null);
                    WriteError("SavePaths-->" + ex.ToString());
                    return 2;
                }

                // The connection is closed here only on the write path; error paths close it in
                // their own catch blocks.
                DbConnectionClose(DbConnection, DbCommand, null);
            }

            return 0;
            #endregion
        }

        #endregion

        /// <summary>
        /// Accepts letters and digits as char.IsLetterOrDigit defines them, which includes
        /// non-Latin letters, plus '_', '$' and '#'; null or empty gives false. "CLINICAL_" passes,
        /// while "CLINICAL X" fails on the space.
        /// </summary>
        private static bool IsTableNamePart(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '#')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 有效性验证
        /// </summary>
        [WebMethod(EnableSession = true)]
        [SoapHeader("secureCtx")]
        public int PathsValidated(XmlNode context, XmlNode ruler, ref XmlNode cnt)
        {
            #region PathsValidated
            if (context.Equals(string.Empty))
                return 0;

            // Clone makes a deep copy of context, children included, which the caller receives
            // through cnt; the XML is then logged and 1 is returned.
            cnt = context.Clone();
            WriteError(context.OuterXml);
            return 1;
            #endregion
        }

        /// <summary>
        /// 打开整份路径
        /// </summary>
        [SoapHeader("secureCtx")]
        [WebMethod(EnableSession = true)]
        public int PathsInit(string ids, string dateReg, ref string uhid,
                               ref string dateValidated, ref string pathName, ref string createDate,
                               ref XmlNode pathsRuler, ref XmlNode depot, ref XmlNode resean)
        {
            #region PathsInit
            // Logs ids and dateReg for every call, before the user check.
            WriteError("测试调用:" + ids + "|" + dateReg + "|");

            // Results: 15 for no user, 2 when the connection cannot open, 3 for an unparsable
            // dateReg or stored XML that does not load, 4 when the query fails, 1 when a record is
            // found and 0 when none is. An InnerLogin failure returns InnerLogin's own code.
            if (secureCtx.userId == null)
                return 15;

            // The first call in the process builds strConn from InnerLogin's server, user and
            // password. SQL Server and Sybase use strDb as the catalog and Oracle does not; if
            // DatabaseVersion matches none of the three, strConn stays empty.
            if (strConn.Equals(string.Empty))
            {
                string serverName = "";
                string userName = "";
                string passWord = "";
                int i = InnerLogin(ref serverName, ref userName, ref passWord);
                if (i != 0)
                    return i;

                if (DatabaseVersion == "SQL_SERVER")
                    strConn = "PROVIDER=SQLOLEDB;Data Source=" + serverName + "; Initial Catalog=" + strDb + ";User ID=" + userName + ";Password=" + passWord + ";";
                else if (DatabaseVersion == "ORACLE")
                    strConn = "Provider=OraOLEDB.Oracle.1;User ID=" + userName + ";Data Source=" + serverName + ";Password=" + passWord + ";";
                else if (DatabaseVersion == "SYBASE")
                    strConn = "PROVIDER=ASEOLEDB;Data Source=" + serverName + "; Initial Catalog=" + strDb + ";User ID=" + userName + ";Password=" + passWord + ";";
            }

            string preTblName = "CLINICAL_";

            // isOnline is always true, so the query always reads CLINICAL_ONLINE. The dateReg
            // year branch is never taken.
            bool isOnline = true;

            XmlDocument xmlDoc = new XmlDocument();
            XmlDocument xmlDocD = new XmlDocument();
            XmlDocument xmlDocV = new XmlDocument();

            OleDbConnection DbConnection = null;
            OleDbCommand DbCommand = null;

            string SqlString = "";
            string PathYear = "";

            try
            {
                if (isOnline)
                    PathYear = "ONLINE";
                else
                    PathYear = DateTime.Parse(dateReg).Year.ToString();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsInit-->" + ex.ToString());
                return 3;
            }

            // Matches rows whose IDS holds ids between commas and whose DATE_VALIDATED is on or
            // after dateReg. There is no ORDER BY, so which matching row comes first depends on
            // the database.
            SqlString = "SELECT UHID, DATE_VALIDATED, ORDINAL, FORM,"
            + "	FORM_N,"
            + "	DEPOT,"
            + "	VARIATION_TMP,"
            + "	AUDITING, DATE_ARRIVE, IDS, DATE_REGISTER, DATE_OPEN, BATCH_DATA, "
            + " TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, DONE, "
            + " DATE_SAVE, CATALOG, GUID, ADVICE_GROUPID, ADVICE_ID "
            + " FROM " + preTblName + PathYear +
            " WHERE ((IDS LIKE ? AND DATE_VALIDATED >= ?))";

            DbConnection = new OleDbConnection(strConn);
            try
            {
                DbConnection.Open();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsInit-->" + ex.ToString());
                return 2;
            }
            if (DatabaseVersion == "SYBASE")
                SqlString = SetSybaseTextSize(SqlString);
            DbCommand = new OleDbCommand(SqlString, DbConnection);

            DataTable dataTable = new DataTable();

            OleDbParameter param = new OleDbParameter("@ParaUHID", OleDbType.VarWChar);
            // The commas make the match exact within a comma-separated list: ids "42" gives
            // "%,42,%", which matches ",7,42,9," but not ",142," or a bare "42". A '%' or '_'
            // inside ids acts as a LIKE wildcard.
            param.Value = "%," + ids + ",%";
            DbCommand.Parameters.Add(param);

            param = new OleDbParameter("@ParaValidated", OleDbType.DBTimeStamp);
            try
            {
                // dateReg is the lower bound for DATE_VALIDATED; if it does not parse, the method
                // returns 3.
                param.Value = DateTime.Parse(dateReg);
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsInit-->" + ex.ToString());
                return 3;
            }
            DbCommand.Parameters.Add(param);

            OleDbDataAdapter myAdapter = new OleDbDataAdapter(DbCommand);
            try
            {
                myAdapter.Fill(dataTable);
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsInit-->" + ex.ToString());
                return 4;
            }

            // The connection is closed before the rows are read, since dataTable already holds
            // them in memory.
            DbConnectionClose(DbConnection, DbCommand, null);

            try
            {
                // The loop returns 1 during its first pass, so only the first row reaches the
                // caller. With no rows, every ref argument keeps the value it was passed.
                for (int k = 0; k < dataTable.Rows.Count; k++)
                {
                    string strForm = string.Empty;
                    string strDepot = string.Empty;

                    // Values come from DataRow ToString, so date columns arrive as text in the
                    // server's current culture format.
                    uhid = dataTable.Rows[k]["UHID"].ToString();
                    dateValidated = dataTable.Rows[k]["DATE_VALIDATED"].ToString();
                    pathName = dataTable.Rows[k]["ORDINAL"].ToString();

                    createDate = dataTable.Rows[k]["DATE_ARRIVE"].ToString();

                    strForm = dataTable.Rows[k]["FORM"].ToString();
                    strDepot = dataTable.Rows[k]["DEPOT"].ToString();
                    string strVariation = dataTable.Rows[k]["VARIATION_TMP"].ToString();


                    // pathsRuler, depot and resean are assigned only when the stored text is
                    // non-blank. pathsRuler and depot are null if the document root is not
                    // ClinicalPaths or Depot, respectively.
                    if (!strForm.Trim().Equals(string.Empty))
                    {
                        // If the stored text is not well-formed XML, LoadXml throws and the method
                        // returns 3, but uhid, dateValidated, pathName and createDate have already
                        // been assigned by then.
                        xmlDoc.LoadXml(strForm);
                        pathsRuler = xmlDoc.SelectSingleNode("./ClinicalPaths");
                    }



                    if (!strDepot.Trim().Equals(string.Empty))
                    {
                        xmlDocD.LoadXml(strDepot);
                        depot = xmlDocD.SelectSingleNode("./Depot");

                    }

                    if (!strVariation.Trim().Equals(string.Empty))
                    {
                        xmlDocV.LoadXml(strVariation);
                        resean = xmlDocV.DocumentElement;
                    }

                    return 1;
                }

            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsInit-->" + ex.ToString());
                return 3;
            }
            // Only reached when the query returned no rows.
            WriteError("未找到相关病历:" + ids + "|" + dateReg);
            return 0;
            #endregion
        }


        [WebMethod(EnableSession = true)]
        [SoapHeader("secureCtx")]
        public int PathsSaveAdvice(string uhid, string dateValidated, string pathName, string createDate, string context)
        {
            #region LOGAdvice
            // Same 15 rule as SavePaths; the other results are 0 after a successful insert and 2
            // for any failure.
            if (secureCtx.userId == null || strConn.Equals(string.Empty))
                return 15;

            string preTblName = "CLINICAL_";

            XmlDocument xmlDocA = new XmlDocument();

            OleDbConnection DbConnection = null;
            OleDbCommand DbCommand = null;

            string SqlString = "";

            string newtable = "ADVICE";
            // This SELECT only checks whether CLINICAL_ADVICE can be queried; its rows are not
            // used. Any failure of the probe, whatever the cause, leads to CREATE TABLE.
            SqlString = "SELECT UHID, DATE_VALIDATED  FROM " + preTblName + newtable +
               " WHERE (UHID LIKE ? AND DATE_VALIDATED >= ?)";

            DbConnection = new OleDbConnection(strConn);
            try
            {
                DbConnection.Open();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsSaveAdvice-->" + ex.ToString());
                return 2;
            }
            if (DatabaseVersion == "SYBASE")
                SqlString = SetSybaseTextSize(SqlString);
            DbCommand = new OleDbCommand(SqlString, DbConnection);

            DataTable dataTable = new DataTable();

            OleDbParameter param = new OleDbParameter("@ParaUHID", OleDbType.VarWChar);
            param.Value = uhid;
            DbCommand.Parameters.Add(param);

            param = new OleDbParameter("@ParaValidated", OleDbType.DBTimeStamp);
            param.Value = dateValidated;
            DbCommand.Parameters.Add(param);

            OleDbDataAdapter myAdapter = new OleDbDataAdapter(DbCommand);
            try
            {
                myAdapter.Fill(dataTable);
            }
            catch
            {
                // In this table every text column is varchar(50) except RESEANTYPE and RESEAN, the
                // time columns are datetime, and DATE_VALIDATED is stored as text, unlike the
                // datetime column of the CLINICAL_ tables.
                SqlString = "CREATE TABLE CLINICAL_ADVICE(UHID varchar(50) not null,DATE_VALIDATED varchar(50) not null "
                          + ",IDS varchar(50) not null,DATEREG varchar(50) not null,V_FLAG varchar(50),CATEGORY varchar(50) "
                          + ",ITEM_ID varchar(50),GROUP_ID varchar(50),BEGINTIME datetime,CODE varchar(50),NAME varchar(50) "
                          + ",TYPE varchar(50),TOTALDOSAGE varchar(50),TOTALDOSAGEUNIT varchar(50),TOTALDOSAGEUNIT_ID varchar(50) "
                          + ",ONEDOSAGE varchar(50),ONEDOSAGEUNIT varchar(50),ONEDOSAGEUNIT_ID varchar(50),FREQUENCY varchar(50) "
                          + ",FREQ_DESC varchar(50),USAGE varchar(50),USAGE_DESC varchar(50),LASTTIME datetime "
                          + ",LASTTIMEUNIT varchar(50),REMARK varchar(50),ENDTIME datetime,EXECUTOR_ID varchar(50) "
                          + ",EXECUTOR varchar(50),EXECUTETIME datetime,RESEANTYPE varchar(200),RESEAN varchar(500) " +
                          " )";

                try
                {
                    DbCommand = new OleDbCommand(SqlString, DbConnection);

                    DbCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    DbConnectionClose(DbConnection, DbCommand, null);
                    WriteError("PathsSaveAdvice-->" + ex.ToString());
                    return 2;
                }
            }

            // The probe connection is closed here and opened again below, inside the try that does
            // the insert.
            if (DbConnection.State == ConnectionState.Open)
                DbConnection.Close();

            SqlString = "INSERT INTO CLINICAL_ADVICE(UHID,DATE_VALIDATED,IDS,DATEREG,V_FLAG,CATEGORY,ITEM_ID "
                      + " ,GROUP_ID,BEGINTIME,CODE,NAME,TYPE,TOTALDOSAGE,TOTALDOSAGEUNIT,TOTALDOSAGEUNIT_ID "
                      + " ,ONEDOSAGE,ONEDOSAGEUNIT,ONEDOSAGEUNIT_ID,FREQUENCY,FREQ_DESC,USAGE,USAGE_DESC,LASTTIME "
                      + " ,LASTTIMEUNIT,REMARK,ENDTIME,EXECUTOR_ID,EXECUTOR,EXECUTETIME,RESEANTYPE,RESEAN) "
                      + " VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            dataTable = new DataTable();
            // UHID and DATE_VALIDATED come from the arguments, every other column from the
            // attribute of the same name on the root element of context (DBNull when absent),
            // in the order of the INSERT column list.
            string[] columns = SqlString.Substring(SqlString.IndexOf('(') + 1, SqlString.IndexOf(')') - SqlString.IndexOf('(') - 1).Split(',');
            try
            {
                // Malformed context XML throws here, before the connection opens, and the method
                // returns 2.
                xmlDocA.LoadXml(context);
                DbConnection.Open();
                DbCommand = new OleDbCommand(SqlString, DbConnection);
                foreach (string column in columns)
                {
                    string name = column.Trim();
                    XmlAttribute attribute = xmlDocA.DocumentElement.Attributes[name];
                    // Every column, the datetime ones included, is bound as VarWChar, so times are
                    // passed as text.
                    param = new OleDbParameter("@Para" + name, OleDbType.VarWChar);
                    if (name == "UHID")
                        param.Value = uhid;
                    else if (name == "DATE_VALIDATED")
                        param.Value = dateValidated;
                    else if (attribute != null)
                        param.Value = attribute.Value;
                    else
                        param.Value = DBNull.Value;
                    DbCommand.Parameters.Add(param);
                }
                DbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsSaveAdvice-->" + ex.ToString());
                return 2;
            }
            DbConnectionClose(DbConnection, DbCommand, null);
            return 0;
            #endregion
        }

        [SoapHeader("secureCtx")]
        [WebMethod(EnableSession = true)]
        public int PathsSaveResean(string uhid, string dateValidated, string pathName, string createDate, string context)
        {
            // An empty context returns 0 before the user check. The other results are 15 for no
            // user or connection string, 2 on failure, and 1 on success, even when no row matched,
            // because the affected count is not checked.
            if (context.Equals(string.Empty))
                return 0;
            if (secureCtx.userId == null || strConn.Equals(string.Empty))
                return 15;

            // RESEANTYPE and RESEAN of the advice rows of uhid and dateValidated take the
            // attributes of those names on the root element of context.
            OleDbConnection DbConnection = null;
            OleDbCommand DbCommand = null;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(context);
                DbConnection = new OleDbConnection(strConn);
                DbConnection.Open();
                // Every advice row with this UHID and DATE_VALIDATED is updated, whatever its
                // other columns hold.
                DbCommand = new OleDbCommand("UPDATE CLINICAL_ADVICE SET RESEANTYPE = ?, RESEAN = ? WHERE (UHID = ?) AND (DATE_VALIDATED = ?)", DbConnection);
                XmlAttributeCollection attributes = xmlDoc.DocumentElement.Attributes;
                OleDbParameter param = new OleDbParameter("@ParaReseanType", OleDbType.VarWChar);
                // A missing attribute binds DBNull, which sets the column to NULL rather than
                // leaving it unchanged; the (object) cast gives both branches of the conditional
                // one type.
                param.Value = attributes["RESEANTYPE"] == null ? (object)DBNull.Value : attributes["RESEANTYPE"].Value;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaResean", OleDbType.VarWChar);
                param.Value = attributes["RESEAN"] == null ? (object)DBNull.Value : attributes["RESEAN"].Value;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaUHID", OleDbType.VarWChar);
                param.Value = uhid;
                DbCommand.Parameters.Add(param);
                param = new OleDbParameter("@ParaValidated", OleDbType.VarWChar);
                param.Value = dateValidated;
                DbCommand.Parameters.Add(param);
                DbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                DbConnectionClose(DbConnection, DbCommand, null);
                WriteError("PathsSaveResean-->" + ex.ToString());
                return 2;
            }
            DbConnectionClose(DbConnection, DbCommand, null);
            return 1;
        }

    }
}

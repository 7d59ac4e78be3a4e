/*
 * Stores one HTML record body, keyed by UHID and DATE_VALIDATED, through a SOAP web method on SQL
 * Server, Oracle or Sybase, in a table chosen by record type and by the year of DATE_VALIDATED.
 * Control runs in a fixed order: InnerLogin supplies server and credentials, the scope and type
 * strings are split, the body must contain HTML and BODY open and close tags, text values get
 * their single quotes doubled, and an OLE DB connection is opened. A lookup by UHID and
 * DATE_VALIDATED then decides between UPDATE and INSERT, and a failed lookup first triggers
 * creation of that year's table. SQL Server and Sybase put the converted body directly into the
 * statement, while Oracle writes the row with a placeholder and then fills FORM through a locked
 * LOB on a second OracleConnection. Every exit returns an ErrorCode value as an int, and Hospital
 * records are also handed to HospitalStatisticGathering on the still-open connection.
 */
namespace GlobalService
{
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Services;
    using System.Runtime.Serialization.Formatters.Binary;

    using Rings;
    using WebPlugIn;


    using System.Web.Services.Protocols;

    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;

    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.Data.OracleClient;

    using RecordType = Rings.Sam.RecordType;

    public partial class DataService : System.Web.Services.WebService
    {
        /// <summary>
        /// The SoapHeader attribute makes ASP.NET fill the member named secureCtx from the incoming
        /// SOAP header before the body runs, so it is in place by the time InnerLogin is called.
        /// The result is NoError only when execution reaches the end; otherwise the first failing
        /// step decides the code. Once a statement is built, Titles must carry at least ten
        /// entries: type, UHID, DATE_VALIDATED, title text, sex, age, bed number, IDS, register
        /// date and arrive date, in that order.
        /// </summary>
        [SoapHeader("secureCtx")]
        [WebMethod]
        public int SaveMedicalRecord(string[] Titles, string FormatString, string strDiagnoses, string strScope)
        {
            //先行确认工作组服务器域名、用户名和密码全都正确
            string Server = "";
            string LoginName = "";
            string LoginPw = "";
            // InnerLogin fills Server, LoginName and LoginPw through the ref parameters, and these
            // three values build every connection string below, including the separate Oracle
            // connection. Any code other than NoError goes straight back to the caller before any
            // input is examined or any connection is opened.
            int SaveMedicalRecordResult = this.InnerLogin(ref Server, ref LoginName, ref LoginPw);
            if (SaveMedicalRecordResult != (int)ErrorCode.NoError)
            {
                return SaveMedicalRecordResult;
            }

            // Both array entries are the same character, so this splits on every '§'. The scope is
            // rewritten only when there are exactly two parts: for "A§D01" the scope becomes "A"
            // and the doctor code "D01". With no '§', or with two or more, the whole string stays
            // the scope and the doctor code stays empty.
            string[] DiviScope = strScope.Split(new char[] { '§', '§' });
            string strDoctorCode = "";
            if (DiviScope.Length == 2)
            {
                strDoctorCode = DiviScope[1];
                if (strDoctorCode.EndsWith("↓")) //如果包含下载标记则不计入定期保存
                {
                    // For "A§D01↓" the doctor code becomes empty, and that empty value is what a
                    // new row stores in SHARE.
                    strDoctorCode = "";
                    DiviScope[1] = DiviScope[1].Replace("↓", "");
                }
                strScope = DiviScope[0];
            }
            // Every occurrence of this literal marker in the scope becomes "~" before escaping and
            // storage in SCOPE. Because this runs after the '§' split, it touches only the scope
            // part and never the doctor code.
            strScope = strScope.Replace("o=]#######>", "~"); // UPDATE 20120216 北美版直接保存实际值
            //验证电子病历的有效性
            if (FormatString.Trim() == "" ||

              (FormatString.IndexOf("<HTML") < 0 && FormatString.IndexOf("<html") < 0) ||

              (FormatString.IndexOf("<BODY") < 0 && FormatString.IndexOf("<body") < 0) ||

              (FormatString.IndexOf("</BODY>") < 0 && FormatString.IndexOf("</body>") < 0) ||

              (FormatString.IndexOf("</HTML>") < 0 && FormatString.IndexOf("</html>") < 0))
            {
                // Each tag is accepted only in all upper case or all lower case, so a body whose
                // only opening tag is "<Html" fails. The tags only need to appear somewhere, in
                // any order. A blank or whitespace-only body also ends here with ContentError,
                // before the database is touched.
                return (int)ErrorCode.ContentError;
            }

            // connstr stays empty when DatabaseVersion is none of the three supported names.
            // Opening a connection with an empty string then fails, and the method returns
            // ConnectionError.
            string connstr = "";
            string strDivi = "";
            // A first title such as "Hospital~Surgery" carries a subtype after the '~'. Titles[0]
            // is cut back to "Hospital", and strDivi becomes "~Surgery" once that prefix is
            // removed, then "Surgery" once the leading '~' is dropped. IndexOf > 0 skips a title
            // that starts with '~', and a one-element array is never split. Titles[0] is rewritten
            // in place, so later type tests and HospitalStatisticGathering see only the bare type.
            // strDivi reaches the TYPE column only when a new row is inserted.
            if (Titles.Length > 1 && Titles[0].IndexOf("~") > 0)
            {
                strDivi = Titles[0];
                Titles[0] = Titles[0].Substring(0, Titles[0].IndexOf("~"));
                strDivi = strDivi.Replace(Titles[0], "");
                strDivi = strDivi.Substring(1, strDivi.Length - 1);
            }
            //拼入SQL的字符串值先转义单引号
            string[] SqlTitles = new string[Titles.Length];
            // Doubling single quotes lets each value sit inside a '...' literal in the hand-built
            // statements; for example, it's becomes it''s. SqlTitles is a separate copy, so the
            // raw Titles still serve for the type comparisons and the date parse, and only
            // SqlTitles values are spliced into SQL. Null entries stay null and concatenate as
            // empty text.
            for (int i = 0; i < Titles.Length; i++)
            {
                SqlTitles[i] = Titles[i] == null ? null : Titles[i].Replace("'", "''");
            }
            // A null diagnosis stays null, and C# string concatenation turns it into empty text,
            // so DIAGNOSES is stored as ''. By this point strScope, strDoctorCode and strDivi are
            // non-null strings, because Split, the "" defaults and the earlier Replace calls all
            // yield strings.
            if (strDiagnoses != null) strDiagnoses = strDiagnoses.Replace("'", "''");
            strScope = strScope.Replace("'", "''");
            strDoctorCode = strDoctorCode.Replace("'", "''");
            strDivi = strDivi.Replace("'", "''");
            // The SQL Server and Sybase strings take their catalog from the strDb member. The
            // Oracle string names no catalog and uses Server as its data source, so the
            // unqualified table names below resolve in the login's own schema.
            if (DatabaseVersion == "SQL_SERVER")
            {
                connstr = "PROVIDER=SQLOLEDB" + ";Data Source=" + Server + "; Initial Catalog=" + strDb + ";User ID=" + LoginName + ";Password=" + LoginPw + ";";
            }
            else if (DatabaseVersion == "ORACLE")
            {
                connstr = "Provider=OraOLEDB.Oracle.1;User ID=" + LoginName + ";Data Source=" + Server + ";Password=" + LoginPw + ";";
            }
            else if (DatabaseVersion == "SYBASE")
            {
                connstr = "PROVIDER=ASEOLEDB" + ";Data Source=" + Server + "; Initial Catalog=" + strDb + ";User ID=" + LoginName + ";Password=" + LoginPw + ";";
            }

            // dt receives the existence lookup. It stays empty when the lookup fails or finds
            // nothing, and either case later sends the code down the INSERT path.
            OleDbDataAdapter da = new OleDbDataAdapter();
            OleDbCommand cmd = null;
            string strYear = "";
            string sqlstr = "";
            DataTable dt = new DataTable();
            string strImage = "";
            // imageBytes is filled only on the Oracle path; strImage is filled only on the SQL
            // Server and Sybase paths.
            byte[] imageBytes = new byte[0];
            try
            {
                // The year of DATE_VALIDATED, parsed with the server's current culture, picks the
                // table: a value whose year is N addresses CLINIC_N, EMERGENCY_N, HOSPITAL_N or
                // HEALTH_N. A parse failure, or a Titles array with fewer than three entries,
                // returns YearError before any connection exists.
                strYear = DateTime.Parse(Titles[2]).Year.ToString();
            }
            catch
            {
                return (int)ErrorCode.YearError;
            }
            OleDbConnection conn;
            try
            {
                // The connection opened here stays open for the rest of the method and is the one
                // HospitalStatisticGathering receives. Every later return either closes it
                // directly or hands it to DbConnectionClose.
                conn = new OleDbConnection(connstr);
                if (conn.State == System.Data.ConnectionState.Closed) conn.Open();
            }
            catch
            {
                return (int)ErrorCode.ConnectionError;
            }
            // The lookup only needs to know whether a row with this UHID and DATE_VALIDATED
            // exists, so one row is enough: TOP 1 for SQL Server and Sybase, ROWNUM = 1 for
            // Oracle. A Titles[0] that matches none of the four types leaves sqlstr empty here.
            if (DatabaseVersion == "SQL_SERVER")
            {
                if (Titles[0] == RecordType.Clinic.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM CLINIC_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Emergency.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM EMERGENCY_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Hospital.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM HOSPITAL_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Health.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM HEALTH_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
            }
            else if (DatabaseVersion == "ORACLE")
            {
                if (Titles[0] == RecordType.Clinic.ToString())
                {
                    // Oracle converts the date with TO_DATE and the mask 'YYYY-MM-DD HH24:MI:SS',
                    // so on Oracle Titles[2], and later Titles[8] and Titles[9], must follow that
                    // layout. The other two databases compare the value as a plain string literal.
                    sqlstr = "SELECT UHID, DATE_VALIDATED FROM CLINIC_" + strYear + " WHERE (ROWNUM = 1) AND (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
                else if (Titles[0] == RecordType.Emergency.ToString())
                {
                    sqlstr = "SELECT UHID, DATE_VALIDATED FROM EMERGENCY_" + strYear + " WHERE (ROWNUM = 1) AND (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
                else if (Titles[0] == RecordType.Hospital.ToString())
                {
                    sqlstr = "SELECT UHID, DATE_VALIDATED FROM HOSPITAL_" + strYear + " WHERE (ROWNUM = 1) AND (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
                else if (Titles[0] == RecordType.Health.ToString())
                {
                    sqlstr = "SELECT UHID, DATE_VALIDATED FROM HEALTH_" + strYear + " WHERE (ROWNUM = 1) AND (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
            }
            else if (DatabaseVersion == "SYBASE")
            {
                // Sybase uses the same TOP 1 form and plain string date comparison as SQL Server.
                if (Titles[0] == RecordType.Clinic.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM CLINIC_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Emergency.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM EMERGENCY_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Hospital.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM HOSPITAL_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else if (Titles[0] == RecordType.Health.ToString())
                {
                    sqlstr = "SELECT TOP 1 UHID, DATE_VALIDATED FROM HEALTH_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
            }

            try
            {
                // conn is already open, and Fill leaves an open connection open, so the later
                // statements reuse it.
                cmd = new OleDbCommand(sqlstr, conn);
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch
            {
                // Any exception from the lookup, not only a missing table, is taken to mean the
                // year table does not exist yet, so the catch tries to create it. If the table
                // does exist, or sqlstr was empty because Titles[0] matched no type, the CREATE
                // also fails and the method returns SaveError. All three schemas have the same
                // sixteen columns. UHID and DATE_VALIDATED are the only NOT NULL ones and are the
                // pair the lookup and UPDATE match on. DONE is created but never written by this
                // method.
                if (DatabaseVersion == "SQL_SERVER")
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "CREATE TABLE [CLINIC_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "CREATE TABLE [EMERGENCY_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "CREATE TABLE [HOSPITAL_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "CREATE TABLE [HEALTH_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                }
                else if (DatabaseVersion == "ORACLE")
                {
                    // SHARE is a reserved word in Oracle, so it is quoted here and in the Oracle
                    // INSERT. Oracle uses date for every datetime column, blob for FORM and number
                    // for DONE.
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "CREATE TABLE CLINIC_" + strYear + " (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, \"SHARE\" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "CREATE TABLE EMERGENCY_" + strYear + " (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, \"SHARE\" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "CREATE TABLE HOSPITAL_" + strYear + " (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, \"SHARE\" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "CREATE TABLE HEALTH_" + strYear + " (UHID varchar2 (50)  NOT NULL, DATE_VALIDATED date NOT NULL, FORM blob NULL, TYPE varchar2 (50)  NULL, TITLE_TEXT varchar2 (50)  NULL, TITLE_SEX varchar2 (10)  NULL, TITLE_AGE varchar2 (10)  NULL, TITLE_BEDNO varchar2 (100)  NULL, IDS varchar2 (200)  NULL, DONE number NULL, DIAGNOSES varchar2 (200)  NULL, SCOPE varchar2 (500)  NULL, \"SHARE\" varchar2 (500)  NULL, DATE_REGISTER date NULL, DATE_ARRIVE date NULL, DATE_SAVE date NULL)";
                }
                else if (DatabaseVersion == "SYBASE")
                {
                    // Sybase gets the same bracketed DDL as SQL Server, with image for FORM and
                    // tinyint for DONE.
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "CREATE TABLE [CLINIC_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "CREATE TABLE [EMERGENCY_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "CREATE TABLE [HOSPITAL_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "CREATE TABLE [HEALTH_" + strYear + "] ([UHID] [varchar] (50) NOT NULL, [DATE_VALIDATED] [datetime] NOT NULL, [FORM] [image] NULL, [TYPE] [varchar] (50) NULL, [TITLE_TEXT] [varchar] (50) NULL, [TITLE_SEX] [varchar] (10) NULL, [TITLE_AGE] [varchar] (10) NULL, [TITLE_BEDNO] [varchar] (100) NULL, [IDS] [varchar] (200) NULL, [DONE] [tinyint] NULL, [DIAGNOSES] [varchar] (200) NULL, [SCOPE] [varchar] (500) NULL, [SHARE] [varchar] (500) NULL, [DATE_REGISTER] [datetime] NULL, [DATE_ARRIVE] [datetime] NULL, [DATE_SAVE] [datetime] NULL)";
                }
                // After a successful CREATE, dt is still empty, so the code goes on to INSERT the
                // first row of the new year table.
                try
                {
                    cmd = new OleDbCommand(sqlstr, conn);
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    // Nothing has been written yet at this point, so returning SaveError leaves no
                    // partial row behind.
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.SaveError;
                }
            }

            if (DatabaseVersion == "SQL_SERVER")
            {
                //将Base64编码的String转成Image再存入DB
                strImage = StringToImage(FormatString);
                // The result of StringToImage is spliced into the statement unquoted as the FORM
                // value, so it must form a complete SQL value on its own. An empty result returns
                // ContentError with no row written, even if the year table was just created.
                if (strImage == "")
                {
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.ContentError;
                }
                // An existing row is updated in place. The UPDATE leaves TYPE, SHARE and DONE
                // alone, so the subtype and doctor code are kept only from the first save for that
                // UHID and DATE_VALIDATED. UHID and DATE_VALIDATED are set to the same values the
                // WHERE clause matches, so they do not change.
                if (dt.Rows.Count > 0)
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "UPDATE CLINIC_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "UPDATE EMERGENCY_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "UPDATE HOSPITAL_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "UPDATE HEALTH_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else
                {
                    // A new row gets fifteen columns written, with TYPE taken from strDivi and
                    // SHARE from strDoctorCode. DATE_SAVE comes from the web server's local clock;
                    // the colons in the format are escaped, so the separator is ':' whatever the
                    // culture's time separator is.
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "INSERT INTO CLINIC_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "INSERT INTO EMERGENCY_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "INSERT INTO HOSPITAL_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "INSERT INTO HEALTH_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                }
                // Titles[0] is one of the four types here, because an unmatched type already
                // returned SaveError at the CREATE step. So sqlstr always holds one of the UPDATE
                // or INSERT statements above.
                try
                {
                    cmd = new OleDbCommand(sqlstr, conn);
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    if (cmd != null) cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return (int)ErrorCode.SaveError;
                }
            }
            else if (DatabaseVersion == "ORACLE")
            {
                //Image直接转成byte[]传入数据库
                imageBytes = StringToImageByte(FormatString);
                // An empty byte array counts as bad content. This check runs before any row is
                // written, so a rejected body leaves no placeholder row.
                if (imageBytes.Length == 0)
                {
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.ContentError;
                }
                // The Oracle row is written in two steps. This statement stores every text and
                // date column and puts the placeholder literal '1' in FORM, and the real bytes
                // replace it afterwards through the LOB returned by the locked SELECT below. TYPE,
                // SHARE and DONE follow the same UPDATE and INSERT rules as on SQL Server.
                if (dt.Rows.Count > 0)
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "UPDATE CLINIC_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), FORM = '1', TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER = TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_ARRIVE = TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_SAVE = TO_DATE('" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS') WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "UPDATE EMERGENCY_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), FORM = '1', TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER = TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_ARRIVE = TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_SAVE = TO_DATE('" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS') WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "UPDATE HOSPITAL_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), FORM = '1', TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER = TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_ARRIVE = TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_SAVE = TO_DATE('" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS') WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "UPDATE HEALTH_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), FORM = '1', TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER = TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_ARRIVE = TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), DATE_SAVE = TO_DATE('" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS') WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
                else
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "INSERT INTO CLINIC_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, \"SHARE\", DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), '1', '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "INSERT INTO EMERGENCY_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, \"SHARE\", DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), '1', '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "INSERT INTO HOSPITAL_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, \"SHARE\", DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), '1', '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS'))";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "INSERT INTO HEALTH_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, \"SHARE\", DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS'), '1', '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', TO_DATE('" + SqlTitles[8] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + SqlTitles[9] + "', 'YYYY-MM-DD HH24:MI:SS'), TO_DATE('" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "', 'YYYY-MM-DD HH24:MI:SS'))";
                }
                // This statement runs on the OLE DB connection and is not part of the transaction
                // opened later on conn2. The SELECT below finds the row only once it is visible to
                // that second connection.
                try
                {
                    cmd = new OleDbCommand(sqlstr, conn);
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    if (cmd != null) cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return (int)ErrorCode.SaveError;
                }
                // FOR UPDATE locks the matched row inside the transaction and returns FORM as a
                // writable LOB. GetOracleLob needs an OracleDataReader, so this query runs on a
                // separate OracleConnection rather than on conn.
                if (Titles[0] == RecordType.Clinic.ToString())
                    sqlstr = "SELECT FORM FROM CLINIC_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS')) FOR UPDATE";
                else if (Titles[0] == RecordType.Emergency.ToString())
                    sqlstr = "SELECT FORM FROM EMERGENCY_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS')) FOR UPDATE";
                else if (Titles[0] == RecordType.Hospital.ToString())
                    sqlstr = "SELECT FORM FROM HOSPITAL_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS')) FOR UPDATE";
                else if (Titles[0] == RecordType.Health.ToString())
                    sqlstr = "SELECT FORM FROM HEALTH_" + strYear + " WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = TO_DATE('" + SqlTitles[2] + "', 'YYYY-MM-DD HH24:MI:SS')) FOR UPDATE";
                //先行确认工作组服务器连接可以打开
                OracleConnection conn2 = null;
                try
                {
                    // The second connection uses the same Server, LoginName and LoginPw but no OLE
                    // DB provider. If it cannot be opened, both connections are released and
                    // ConnectionError is returned, after the row with the placeholder FORM has
                    // already been written.
                    conn2 = new OracleConnection("User ID=" + LoginName + ";Data Source=" + Server + ";Password=" + LoginPw + ";");
                    if (conn2.State == System.Data.ConnectionState.Closed) conn2.Open();
                }
                catch
                {
                    if (conn2 != null)
                    {
                        conn2.Close();
                        conn2.Dispose();
                    }
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.ConnectionError;
                }
                OracleCommand cmd2 = new OracleCommand("", conn2);
                OracleTransaction txn;
                OracleDataReader odr = null;
                try
                {
                    // The reader, the LOB write and Commit all run inside txn, so the lock taken
                    // by FOR UPDATE lasts until Commit.
                    txn = conn2.BeginTransaction();
                    cmd2.Transaction = txn;
                    cmd2.CommandText = sqlstr;
                    odr = cmd2.ExecuteReader();
                    //检查是否存在该记录
                    odr.Read();
                    // HasRows is false when this connection cannot see the row written above. Both
                    // connections are then released and GetError is returned.
                    if (!odr.HasRows)
                    {
                        if (odr != null) odr.Close();
                        if (cmd2 != null) cmd2.Dispose();
                        conn2.Close();
                        conn2.Dispose();
                        DbConnectionClose(conn, cmd, null);
                        return (int)ErrorCode.GetError;
                    }
                    OracleLob oLob = odr.GetOracleLob(0);
                    // Truncating first means a new body shorter than the stored one leaves no old
                    // bytes behind. For example, with 10 bytes stored and 4 new ones, writing
                    // without SetLength(0) would replace only the first 4 and keep the other 6.
                    // Write then stores all of imageBytes from its first byte.
                    if (!oLob.IsNull) oLob.SetLength(0);
                    oLob.Write(imageBytes, 0, imageBytes.Length);
                    txn.Commit();
                }
                catch
                {
                    // A failure in the reader, the LOB write or Commit lands here. The transaction
                    // has not been committed, and both connections are released before SaveError
                    // is returned.
                    if (odr != null) odr.Close();
                    if (cmd2 != null) cmd2.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.SaveError;
                }
                // On success only the Oracle objects are released; conn stays open for the
                // statistics step below.
                if (odr != null) odr.Close();
                if (cmd2 != null) cmd2.Dispose();
                conn2.Close();
                conn2.Dispose();
            }
            else if (DatabaseVersion == "SYBASE")
            {
                //将Base64转成Image再入库
                strImage = StringToImage(FormatString);
                // The same conversion and ContentError rule as on the SQL Server path applies.
                if (strImage == "")
                {
                    DbConnectionClose(conn, cmd, null);
                    return (int)ErrorCode.ContentError;
                }
                // The Sybase UPDATE and INSERT statements match the SQL Server ones, including the
                // unquoted strImage value and the columns the UPDATE leaves alone.
                if (dt.Rows.Count > 0)
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "UPDATE CLINIC_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "UPDATE EMERGENCY_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "UPDATE HOSPITAL_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "UPDATE HEALTH_" + strYear + " SET UHID = '" + SqlTitles[1] + "', DATE_VALIDATED = '" + SqlTitles[2] + "', FORM = " + strImage + ", TITLE_TEXT = '" + SqlTitles[3] + "', TITLE_SEX = '" + SqlTitles[4] + "', TITLE_AGE = '" + SqlTitles[5] + "', TITLE_BEDNO = '" + SqlTitles[6] + "', IDS = '" + SqlTitles[7] + "', DIAGNOSES = '" + strDiagnoses + "', SCOPE = '" + strScope + "', DATE_REGISTER='" + SqlTitles[8] + "', DATE_ARRIVE='" + SqlTitles[9] + "', DATE_SAVE='" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "' WHERE (UHID = '" + SqlTitles[1] + "') AND (DATE_VALIDATED = '" + SqlTitles[2] + "')";
                }
                else
                {
                    if (Titles[0] == RecordType.Clinic.ToString())
                        sqlstr = "INSERT INTO CLINIC_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Emergency.ToString())
                        sqlstr = "INSERT INTO EMERGENCY_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Hospital.ToString())
                        sqlstr = "INSERT INTO HOSPITAL_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                    else if (Titles[0] == RecordType.Health.ToString())
                        sqlstr = "INSERT INTO HEALTH_" + strYear + " (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, IDS, DIAGNOSES, SCOPE, SHARE, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE) VALUES ('" + SqlTitles[1] + "', '" + SqlTitles[2] + "', " + strImage + ", '" + strDivi + "', '" + SqlTitles[3] + "', '" + SqlTitles[4] + "', '" + SqlTitles[5] + "', '" + SqlTitles[6] + "', '" + SqlTitles[7] + "', '" + strDiagnoses + "', '" + strScope + "', '" + strDoctorCode + "', '" + SqlTitles[8] + "', '" + SqlTitles[9] + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss") + "')";
                }
                // Only the Sybase statement goes through SetSybaseTextSize. Its return value
                // replaces sqlstr, so whatever that method produces is exactly what gets executed.
                sqlstr = SetSybaseTextSize(sqlstr);
                try
                {
                    cmd = new OleDbCommand(sqlstr, conn);
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    if (cmd != null) cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                    return (int)ErrorCode.SaveError;
                }
            }

            // Only Hospital records go on to HospitalStatisticGathering. It receives the
            // type-stripped Titles, the original FormatString, the still-open OLE DB connection
            // and the last command, so it must run before the close below. Nothing it returns is
            // used, so the method reports NoError unless the call throws.
            if (Titles[0] == RecordType.Hospital.ToString())
            {
                HospitalStatisticGathering(Titles, FormatString, conn, cmd);
            }

            // The command and connection are released only after all database work, the statistics
            // step included, has finished.
            if (cmd != null) cmd.Dispose();
            conn.Close();
            conn.Dispose();
            return (int)ErrorCode.NoError;
        }
    }
}

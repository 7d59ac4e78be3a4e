/*
 * Exposes three SOAP methods that read and write per-year EXTENSIVE_ and INTENSIVE_ tables through
 * OLE DB, reporting results as integer codes with 0 for success. Each method first calls
 * InnerLogin for the data source and credentials and returns its code unchanged when nonzero. It
 * then builds a connection string for the provider chosen by DatabaseVersion (SQL Server, Oracle
 * or Sybase) and picks the table from the year of the validation date. GetExtensiveView lists
 * stored ordinals and GetExtensiveExist tests whether an ordinal prefix is already taken.
 * SaveExtensive looks up an existing row by UHID, date and ordinal prefix, then updates it or
 * inserts a new one, creating the year's EXTENSIVE table when its lookup throws.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data.OleDb;
using System.Drawing.Imaging;
using System.Xml.Serialization;


namespace GlobalService
{
	/// <summary>
	/// DataService 的摘要描述。
	/// </summary>

	public partial class DataService : System.Web.Services.WebService
	{
	///	/// GetExtensiveView : 取得檢視記錄 
		/// <summary>
		/// 取得檢視記錄
		/// </summary>
		[WebMethod]
		[SoapHeader("secureCtx")]
		public int GetExtensiveView(
			string UHID, 
			string Validated,
			ref DataSet dsView
			)
		{
			// Returns two tables through dsView: the EXTENSIVE ordinals for the UHID and date
			// first, then the '$'-prefixed INTENSIVE ordinals. The result is the InnerLogin code
			// when nonzero, 2 if the connection can't open, otherwise 0.
			string DbSource="";
			string DbUID="";
			string DbPWD="";

			// InnerLogin fills the data source, user and password through the ref arguments; any
			// nonzero result is handed back unchanged and nothing is queried.
			int intRev=InnerLogin(ref DbSource,ref DbUID,ref DbPWD);

			if(intRev!=0) return intRev;

			string DataBaseConnect="";
			string SQLCMD="";

			// Only the year of Validated picks the table, so a date in year Y reads EXTENSIVE_Y
			// and INTENSIVE_Y. Validated is parsed outside any try here, so text that
			// DateTime.Parse rejects throws instead of giving a return code.
			string strYear=DateTime.Parse(Validated).Year.ToString();

			// Each branch builds the OLE DB string for one provider; SQL Server and Sybase also
			// name the catalog from strDb, while the Oracle string has none. An unmatched
			// DatabaseVersion leaves the string empty, so Open below fails and the method returns
			// 2.
			if(DatabaseVersion=="SQL_SERVER")
			{
				DataBaseConnect="PROVIDER=SQLOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			else if(DatabaseVersion=="ORACLE")
			{
				DataBaseConnect="Provider=OraOLEDB.Oracle.1;User ID="+DbUID+";Data Source="+DbSource+";Password="+
					DbPWD+";";
			}
			else if(DatabaseVersion=="SYBASE")
			{
				DataBaseConnect="PROVIDER=ASEOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			// OLE DB parameters are positional, so they must be added in the order of the '?'
			// marks: the UHID, then the validation date.
			SQLCMD="SELECT ORDINAL FROM EXTENSIVE_"+strYear+" WHERE (UHID=?) AND (DATE_VALIDATED=?)";

			OleDbConnection OleConnect=new OleDbConnection(DataBaseConnect);
			try
			{
				OleConnect.Open();
			}
			catch
			{
				// dsView has not been assigned yet, so on this code the caller's DataSet is left
				// exactly as it was passed in.
				return 2;
			}

			// On Sybase the command text is passed through SetSybaseTextSize before the command is
			// built; every query in this file does the same.
			if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);

			OleDbCommand cm=new OleDbCommand(SQLCMD,OleConnect);
			// dsView is replaced with a new DataSet, discarding whatever the caller passed; from
			// here on both tables are always added.
			dsView=new DataSet();
			DataTable dt=new DataTable();
			OleDbParameter para;
			para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
			para.Value=UHID;
			cm.Parameters.Add(para); 
			para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
			para.Value=DateTime.Parse(Validated);
			cm.Parameters.Add(para); 
			OleDbDataAdapter da=new OleDbDataAdapter(cm);
			try
			{
				// A failed fill is swallowed and dt is added as it stands, usually empty, so a
				// missing year table shows up as an empty first table rather than an error code.
				da.Fill(dt);
			}
			catch
			{
			}
			// The copy becomes the first table of dsView, holding the EXTENSIVE result.
			dsView.Tables.Add(dt.Copy());

			// The second query reuses the open connection but needs a fresh command, table and
			// parameter list. Only ordinals starting with '$' are returned, the same prefix that
			// makes SaveExtensive look in INTENSIVE.
			SQLCMD="SELECT ORDINAL FROM INTENSIVE_"+strYear+" WHERE (UHID=?) AND (DATE_VALIDATED=?) AND (ORDINAL LIKE '$%')";
			if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);
			cm=new OleDbCommand(SQLCMD,OleConnect);
			dt=new DataTable();
			para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
			para.Value=UHID;
			cm.Parameters.Add(para); 
			para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
			para.Value=DateTime.Parse(Validated);
			cm.Parameters.Add(para); 
			da=new OleDbDataAdapter(cm);
			try
			{
				da.Fill(dt);
			}
			catch
			{
			}
			// The connection is closed after both fills; the DataTable copies added to dsView
			// don't need it.
			if(OleConnect.State==ConnectionState.Open) OleConnect.Close();

			// The second table holds the INTENSIVE ordinals, empty if that query failed, so a 0
			// result always comes with exactly two tables.
			dsView.Tables.Add(dt.Copy());

			return 0;
		}

		/// GetExtensiveExist : 查詢此UHID及validated之此檢視評值個數
		/// <summary>
		/// 查詢此UHID及validated之此檢視評值個數
		/// </summary>
		[WebMethod]
		[SoapHeader("secureCtx")]
		public int GetExtensiveExist(
			string UHID, 
			string Validated,
			string ViewFilter
			)
		{
			// Checks whether any EXTENSIVE row for the UHID and date has an ordinal starting with
			// ViewFilter. Returns 10 if one does, 0 if none, 4 if the query fails, 2 if the
			// connection can't open, or the nonzero InnerLogin code.
			string DbSource="";
			string DbUID="";
			string DbPWD="";

			int intRev=InnerLogin(ref DbSource,ref DbUID,ref DbPWD);

			if(intRev!=0) return intRev;

			string DataBaseConnect="";
			string SQLCMD="";

			// As in GetExtensiveView, the year of Validated alone picks EXTENSIVE_Y, and an
			// unparsable Validated throws.
			string strYear=DateTime.Parse(Validated).Year.ToString();

			if(DatabaseVersion=="SQL_SERVER")
			{
				DataBaseConnect="PROVIDER=SQLOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			else if(DatabaseVersion=="ORACLE")
			{
				DataBaseConnect="Provider=OraOLEDB.Oracle.1;User ID="+DbUID+";Data Source="+DbSource+";Password="+
					DbPWD+";";
			}
			else if(DatabaseVersion=="SYBASE")
			{
				DataBaseConnect="PROVIDER=ASEOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			// Only the EXTENSIVE table is searched; INTENSIVE rows are not part of this check.
			SQLCMD="SELECT ORDINAL FROM EXTENSIVE_"+strYear+" WHERE (UHID=?) AND (DATE_VALIDATED=?) AND (ORDINAL LIKE ?)";

			OleDbConnection OleConnect=new OleDbConnection(DataBaseConnect);
			try
			{
				OleConnect.Open();
			}
			catch
			{
				return 2;
			}

			if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);

			OleDbCommand cm=new OleDbCommand(SQLCMD,OleConnect);
			DataTable dt=new DataTable();
			OleDbParameter para;
			// Parameters go in the order UHID, date, filter to match the three '?' marks.
			para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
			para.Value=UHID;
			cm.Parameters.Add(para); 
			para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
			para.Value=DateTime.Parse(Validated);
			cm.Parameters.Add(para); 
			para=new OleDbParameter("@ParaFilter",System.Data.OleDb.OleDbType.VarWChar);
			// This is a prefix match: a filter of "A" becomes "A%" and matches "A1" and "AB". An
			// empty filter matches every ordinal for the UHID and date.
			para.Value=ViewFilter+"%";
			cm.Parameters.Add(para); 

			OleDbDataAdapter da=new OleDbDataAdapter(cm);
			try
			{
				da.Fill(dt);
			}
			catch
			{
				// A failed query is reported rather than swallowed: the connection is closed first
				// and 4 returned, so a missing year table gives 4 rather than 0.
				if(OleConnect.State==ConnectionState.Open) OleConnect.Close();

				return 4;
			}
			if(OleConnect.State==ConnectionState.Open) OleConnect.Close();

			// Any matching row yields 10, whatever the number of matches. With filter "A", stored
			// ordinals "A1" and "A2" return 10, while only "B1" returns 0.
			if(dt.Rows.Count>0) 

				return 10;

			return 0;
		}

		/// SaveExtensive : 存檔
		/// <summary>
		/// 存檔
		/// </summary>
		[WebMethod]
		[SoapHeader("secureCtx")]
		public int SaveExtensive(
			string[] Titles,
			string FormatString,
			string SaveUHID,
			string SaveValidated,
			string SaveGenre,
			string SaveIndexes
			)
		{
			// Saves one form, choosing the table and the statement from what already exists. A
			// SaveGenre starting with '$' is looked up in INTENSIVE first; if that finds nothing,
			// the lookup moves to EXTENSIVE. Codes are 3 for a bad date, 1 for no connection, 7
			// for an empty FormatString, 2 for a failed create or write and 0 on success.
			string DbSource="";
			string DbUID="";
			string DbPWD="";

			int intRev=InnerLogin(ref DbSource,ref DbUID,ref DbPWD);

			if(intRev!=0) return intRev;

			string DataBaseConnect="";
			string SQLCMD="";
			OleDbConnection OleConnect=null;
			OleDbCommand cm=null;
			OleDbDataAdapter da=null;
			OleDbParameter para=null;
			string strYear="";
			// dtCheck carries the lookup result between steps: its row count decides which table
			// is written and whether an UPDATE or an INSERT is built.
			DataTable dtCheck=new DataTable();

			if(DatabaseVersion=="SQL_SERVER")
			{
				DataBaseConnect="PROVIDER=SQLOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			else if(DatabaseVersion=="ORACLE")
			{
				DataBaseConnect="Provider=OraOLEDB.Oracle.1;User ID="+DbUID+";Data Source="+DbSource+";Password="+
					DbPWD+";";
			}
			else if(DatabaseVersion=="SYBASE")
			{
				DataBaseConnect="PROVIDER=ASEOLEDB;Data Source="+DbSource+"; Initial Catalog="+strDb+";User ID="+
					DbUID+";Password="+DbPWD+";";
			}
			try
			{
				// Unlike the read methods, an unparsable SaveValidated is caught here and reported
				// as 3 before any connection is made.
				strYear=DateTime.Parse(SaveValidated).Year.ToString();
			}
			catch
			{
				return 3;
			}

			try
			{
				OleConnect=new OleDbConnection(DataBaseConnect);
				// Construction and Open share one try, so an empty or bad connection string and an
				// unreachable server both give 1, not the 2 the read methods use.
				if(OleConnect.State==ConnectionState.Closed) OleConnect.Open();
			}
			catch
			{
				return 1;
			}

			// Only '$' genres are looked for in INTENSIVE, and the three dialect branches build
			// the same text. Lookup errors are swallowed, leaving dtCheck empty, which sends the
			// save on to EXTENSIVE.
			if(SaveGenre.StartsWith("$"))
			{
				if(DatabaseVersion=="SQL_SERVER")
				{
					SQLCMD="SELECT ORDINAL FROM INTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				else if(DatabaseVersion=="ORACLE")
				{
					SQLCMD="SELECT ORDINAL FROM INTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				else if(DatabaseVersion=="SYBASE")
				{
					SQLCMD="SELECT ORDINAL FROM INTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				try
				{
					if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);
					cm=new OleDbCommand(SQLCMD,OleConnect);
					para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = SaveUHID;
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
					para.Value=DateTime.Parse(SaveValidated);
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaFilter",System.Data.OleDb.OleDbType.VarWChar);
					// The filter is the genre plus "%", so genre "$A" finds any stored ordinal
					// beginning "$A", such as "$A3".
					para.Value = SaveGenre+"%";
					cm.Parameters.Add(para);
					da=new OleDbDataAdapter(cm);
					da.Fill(dtCheck);
				}
				catch
				{
				}
			}

			// Reached both for genres without '$' and for '$' genres that matched nothing in
			// INTENSIVE; in either case the form goes to EXTENSIVE.
			if(dtCheck.Rows.Count==0)
			{
				// A fresh table ensures the EXTENSIVE query's rows alone decide UPDATE versus
				// INSERT.
				dtCheck=new DataTable();
				if(DatabaseVersion=="SQL_SERVER")
				{
					SQLCMD="SELECT ORDINAL FROM EXTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				else if(DatabaseVersion=="ORACLE")
				{
					SQLCMD="SELECT ORDINAL FROM EXTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				else if(DatabaseVersion=="SYBASE")
				{
					SQLCMD="SELECT ORDINAL FROM EXTENSIVE_"+strYear+" WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				}
				try
				{
					if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);
					cm=new OleDbCommand(SQLCMD,OleConnect);
					para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
					para.Value=SaveUHID;
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
					para.Value=DateTime.Parse(SaveValidated);
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaFilter",System.Data.OleDb.OleDbType.VarWChar);
					para.Value=SaveGenre+"%";
					cm.Parameters.Add(para);
					da=new OleDbDataAdapter(cm);
					da.Fill(dtCheck);
				}
				catch
				{
					// Any exception from the EXTENSIVE lookup leads to creating the year table in
					// the current dialect. FORM differs by engine: ntext on SQL Server, text on
					// Sybase and blob on Oracle, which is why Oracle later receives the form as
					// bytes.
					if(DatabaseVersion=="SQL_SERVER")
					{
						SQLCMD="CREATE TABLE [EXTENSIVE_"+strYear+"] ([UHID] [varchar] (500) NOT NULL, "+
							"[DATE_VALIDATED] [datetime] NOT NULL, "+
							"[FORM] [ntext] NULL, "+
							"[TYPE] [varchar] (50) NULL, "+
							"[TITLE_TEXT] [varchar] (50) NULL, "+
							"[TITLE_SEX] [varchar] (10) NULL, "+
							"[TITLE_AGE] [varchar] (10) NULL, "+
							"[TITLE_BEDNO] [varchar] (100) NULL, "+
							"[IDS] [varchar] (200) NULL, "+
							"[DONE] [tinyint] NULL, "+
							"[DIAGNOSES] [varchar] (200) NULL, "+
							"[SCOPE] [varchar] (500) NULL, "+
							"[SHARE] [varchar] (500) NULL, "+
							"[DATE_REGISTER] [varchar] (50) NULL, "+
							"[DATE_ARRIVE] [varchar] (50) NULL, "+
							"[DATE_SAVE] [varchar] (50) NULL, "+
							"[DATE_OPEN] [varchar] (50) NULL, "+
							"[ORDINAL] [varchar] (500) NULL, "+
							"[TIME_POINT] [varchar] (50) NULL, "+
							"[BATCH_DATA] [varchar] (1000) NULL"+
							")";
					}
					else if(DatabaseVersion=="ORACLE")
					{
						SQLCMD="CREATE TABLE EXTENSIVE_"+strYear+" (UHID varchar2 (500)  NOT NULL, "+
							"DATE_VALIDATED date NOT NULL, "+
							"FORM blob NULL, "+
							"TYPE varchar2 (50)  NULL, "+
							"TITLE_TEXT varchar2 (50)  NULL, "+
							"TITLE_SEX varchar2 (10)  NULL, "+
							"TITLE_AGE varchar2 (100)  NULL, "+
							"TITLE_BEDNO varchar2 (100)  NULL, "+
							"IDS varchar2 (200)  NULL, "+
							"DONE number NULL, "+
							"DIAGNOSES varchar2 (200)  NULL, "+
							"SCOPE varchar2 (500)  NULL, "+
							"\"SHARE\" varchar2 (500)  NULL, "+
							"DATE_REGISTER varchar2 (50)  NULL, "+
							"DATE_ARRIVE varchar2 (50)  NULL, "+
							"DATE_SAVE varchar2 (50)  NULL, "+
							"DATE_OPEN varchar2 (50)  NULL, "+
							"ORDINAL varchar2 (500)  NULL, "+
							"TIME_POINT varchar2 (50)  NULL, "+
							"BATCH_DATA varchar2 (1000)  NULL"+
							")";
					}
					else if(DatabaseVersion=="SYBASE")
					{
						SQLCMD="CREATE TABLE [EXTENSIVE_"+strYear+"] ([UHID] [varchar] (500) NOT NULL, "+
							"[DATE_VALIDATED] [datetime] NOT NULL, "+
							"[FORM] [text] NULL, "+
							"[TYPE] [varchar] (50) NULL, "+
							"[TITLE_TEXT] [varchar] (50) NULL, "+
							"[TITLE_SEX] [varchar] (10) NULL, "+
							"[TITLE_AGE] [varchar] (10) NULL, "+
							"[TITLE_BEDNO] [varchar] (100) NULL, "+
							"[IDS] [varchar] (200) NULL, "+
							"[DONE] [tinyint] NULL, "+
							"[DIAGNOSES] [varchar] (200) NULL, "+
							"[SCOPE] [varchar] (500) NULL, "+
							"[SHARE] [varchar] (500) NULL, "+
							"[DATE_REGISTER] [varchar] (50) NULL, "+
							"[DATE_ARRIVE] [varchar] (50) NULL, "+
							"[DATE_SAVE] [varchar] (50) NULL, "+
							"[DATE_OPEN] [varchar] (50) NULL, "+
							"[ORDINAL] [varchar] (500) NULL, "+
							"[TIME_POINT] [varchar] (50) NULL, "+
							"[BATCH_DATA] [varchar] (1000) NULL"+
							")";
					}
					// If CREATE fails too, the form can't be written.
					try
					{
						cm=new OleDbCommand(SQLCMD,OleConnect);
						cm.ExecuteNonQuery();
					}
					catch
					{
						// A failed CREATE closes through DbConnectionClose and returns 2. After a
						// successful CREATE, dtCheck is still empty, so the row is inserted.
						DbConnectionClose(OleConnect, cm, null);
						return 2;
					}
				}
				if(DatabaseVersion=="SQL_SERVER" || DatabaseVersion=="SYBASE" || DatabaseVersion=="ORACLE")
				{
					// An empty FormatString stops the save with 7 and nothing is written, though
					// the year table may already have been created above.
					if(FormatString=="")
					{
						DbConnectionClose(OleConnect, cm, null);
						return 7;
					}
					// The UPDATE rewrites every row for this UHID and date whose ordinal starts
					// with SaveGenre, including ORDINAL itself, and leaves TYPE alone. The INSERT
					// fills TYPE and leaves DIAGNOSES, SCOPE, SHARE, DATE_OPEN, TIME_POINT and
					// BATCH_DATA unset.
					if(dtCheck.Rows.Count>0)
						SQLCMD="UPDATE EXTENSIVE_"+strYear+" SET UHID = ?, DATE_VALIDATED = ?, FORM = ?, TITLE_TEXT = ?, TITLE_SEX = ?, TITLE_AGE = ?, TITLE_BEDNO = ?, DONE = ?, IDS = ?, DATE_REGISTER=?, DATE_ARRIVE=?, DATE_SAVE=?, ORDINAL=? WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
					else
						SQLCMD="INSERT INTO EXTENSIVE_"+strYear+" (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, DONE, IDS, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE, ORDINAL) "+
							"VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
					try
					{
						if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);

						// Parameters are bound by position, so this sequence must follow the '?'
						// order of whichever statement was built. That is 16 values for UPDATE (13
						// SET values, then UHID, date and prefix for WHERE) and 14 for INSERT.
						cm=new OleDbCommand(SQLCMD,OleConnect);
						para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = SaveUHID;
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
						para.Value=DateTime.Parse(SaveValidated);
						cm.Parameters.Add(para);
						// Oracle's FORM is a blob, so the text is converted by StringToImageByte
						// and sent as Binary; the other engines take it as long Unicode text.
						if(DatabaseVersion=="ORACLE")
						{
							para=new OleDbParameter("@ParaFormat",System.Data.OleDb.OleDbType.Binary);
							para.Value=StringToImageByte(FormatString);
							cm.Parameters.Add(para);
						}
						else
						{
							para=new OleDbParameter("@ParaFormat",System.Data.OleDb.OleDbType.LongVarWChar);
							para.Value = FormatString;
							cm.Parameters.Add(para);
						}
						// TYPE appears only in the INSERT column list, so this fourth parameter is
						// added just for INSERT, keeping later positions aligned in both
						// statements.
						if(dtCheck.Rows.Count==0)
						{
							para=new OleDbParameter("@ParaType",System.Data.OleDb.OleDbType.VarWChar);
							para.Value="?~?";
							cm.Parameters.Add(para);
						}
						para=new OleDbParameter("@ParaTitle",System.Data.OleDb.OleDbType.VarWChar);
						// Titles is read at indexes 0 to 7, in column order from TITLE_TEXT to
						// DATE_ARRIVE. A null or shorter array throws inside this try, and the
						// save returns 2.
						para.Value=Titles[0];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaSex",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = Titles[1];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaAge",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = Titles[2];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaBedNo",System.Data.OleDb.OleDbType.VarWChar);
						para.Value=Titles[3];
						cm.Parameters.Add(para);
						// On Sybase DONE is sent as Decimal, with a blank or all-space value
						// replaced by "0"; the other engines send the text as given.
						if(DatabaseVersion=="SYBASE") 
						{
							para=new OleDbParameter("@ParaDone",System.Data.OleDb.OleDbType.Decimal);
							para.Value=Titles[4].Trim().Equals(string.Empty)?"0":Titles[4];
							cm.Parameters.Add(para);
						}
						else
						{
							para=new OleDbParameter("@ParaDone",System.Data.OleDb.OleDbType.VarWChar);
							para.Value=Titles[4];
							cm.Parameters.Add(para);
						}
						para=new OleDbParameter("@ParaIDs",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = Titles[5];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaRegister",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = Titles[6];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaArrive",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = Titles[7];
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaSave",System.Data.OleDb.OleDbType.VarWChar);
						// DATE_SAVE is the server's local time stored as text. The escaped colons
						// stay literal colons whatever time separator the current culture defines.
						para.Value = DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss");
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaOrdinal",System.Data.OleDb.OleDbType.VarWChar);
						// The stored ordinal is genre plus indexes: "A" and "12" give "A12", which
						// a later lookup with genre "A" matches through "A%".
						para.Value = SaveGenre+SaveIndexes;
						cm.Parameters.Add(para);
						if(dtCheck.Rows.Count>0)
						{
							// These three fill the UPDATE's WHERE clause and are added only when a
							// row was found.
							para=new OleDbParameter("@ParaUHID2",System.Data.OleDb.OleDbType.VarWChar);
							para.Value = SaveUHID;
							cm.Parameters.Add(para);
							para=new OleDbParameter("@ParaValidated2",System.Data.OleDb.OleDbType.DBDate);
							para.Value=DateTime.Parse(SaveValidated);
							cm.Parameters.Add(para);
							para=new OleDbParameter("@ParaFilter",System.Data.OleDb.OleDbType.VarWChar);
							para.Value = SaveGenre+"%";
							cm.Parameters.Add(para);
						}
						cm.ExecuteNonQuery();
					}
					catch
					{
						// On a failed write the command and connection are released here and 2 is
						// returned.
						if (cm != null) cm.Dispose();
						OleConnect.Close();
						OleConnect.Dispose();
						return 2;
					}
				}
			}
			else
				if(DatabaseVersion=="SQL_SERVER" || DatabaseVersion=="SYBASE" || DatabaseVersion=="ORACLE")
			{
				// Runs only when the INTENSIVE lookup found rows for a '$' genre. It writes
				// INTENSIVE_Y with the same empty-form check, parameter order and codes as the
				// EXTENSIVE write above.
				if(FormatString=="")
				{
					DbConnectionClose(OleConnect, cm, null);
					return 7;
				}
				// dtCheck holds the INTENSIVE rows here, so the UPDATE text is built, matching
				// rows by UHID, date and the '$' prefix.
				if(dtCheck.Rows.Count>0)
					SQLCMD="UPDATE INTENSIVE_"+strYear+" SET UHID = ?, DATE_VALIDATED = ?, FORM = ?, TITLE_TEXT = ?, TITLE_SEX = ?, TITLE_AGE = ?, TITLE_BEDNO = ?, DONE = ?, IDS = ?, DATE_REGISTER=?, DATE_ARRIVE=?, DATE_SAVE=?, ORDINAL=? WHERE (UHID = ?) AND (DATE_VALIDATED = ?) AND (ORDINAL LIKE ?)";
				else
					SQLCMD="INSERT INTO INTENSIVE_"+strYear+" (UHID, DATE_VALIDATED, FORM, TYPE, TITLE_TEXT, TITLE_SEX, TITLE_AGE, TITLE_BEDNO, DONE, IDS, DATE_REGISTER, DATE_ARRIVE, DATE_SAVE, ORDINAL) "+
						"VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
				try
				{
					if(DatabaseVersion=="SYBASE") SQLCMD=SetSybaseTextSize(SQLCMD);
					cm=new OleDbCommand(SQLCMD,OleConnect);
					para=new OleDbParameter("@ParaUHID",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = SaveUHID;
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaValidated",System.Data.OleDb.OleDbType.DBDate);
					para.Value=DateTime.Parse(SaveValidated);
					cm.Parameters.Add(para);
					if(DatabaseVersion=="ORACLE")
					{
						para=new OleDbParameter("@ParaFormat",System.Data.OleDb.OleDbType.Binary);
						para.Value=StringToImageByte(FormatString);
						cm.Parameters.Add(para);
					}
					else
					{
						para=new OleDbParameter("@ParaFormat",System.Data.OleDb.OleDbType.LongVarWChar);
						para.Value = FormatString;
						cm.Parameters.Add(para);
					}
					if(dtCheck.Rows.Count==0)
					{
						para=new OleDbParameter("@ParaType",System.Data.OleDb.OleDbType.VarWChar);
						para.Value="?~?";
						cm.Parameters.Add(para);
					}
					para=new OleDbParameter("@ParaTitle",System.Data.OleDb.OleDbType.VarWChar);
					para.Value=Titles[0];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaSex",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = Titles[1];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaAge",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = Titles[2];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaBedNo",System.Data.OleDb.OleDbType.VarWChar);
					para.Value=Titles[3];
					cm.Parameters.Add(para);
					if(DatabaseVersion=="SYBASE") 
					{
						para=new OleDbParameter("@ParaDone",System.Data.OleDb.OleDbType.Decimal);
						para.Value=Titles[4].Trim().Equals(string.Empty)?"0":Titles[4];
						cm.Parameters.Add(para);
					}
					else
					{
						para=new OleDbParameter("@ParaDone",System.Data.OleDb.OleDbType.VarWChar);
						para.Value=Titles[4];
						cm.Parameters.Add(para);
					}
					para=new OleDbParameter("@ParaIDs",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = Titles[5];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaRegister",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = Titles[6];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaArrive",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = Titles[7];
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaSave",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss");
					cm.Parameters.Add(para);
					para=new OleDbParameter("@ParaOrdinal",System.Data.OleDb.OleDbType.VarWChar);
					para.Value = SaveGenre+SaveIndexes;
					cm.Parameters.Add(para);
					if(dtCheck.Rows.Count>0)
					{
						para=new OleDbParameter("@ParaUHID2",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = SaveUHID;
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaValidated2",System.Data.OleDb.OleDbType.DBDate);
						para.Value=DateTime.Parse(SaveValidated);
						cm.Parameters.Add(para);
						para=new OleDbParameter("@ParaFilter",System.Data.OleDb.OleDbType.VarWChar);
						para.Value = SaveGenre+"%";
						cm.Parameters.Add(para);
					}
					cm.ExecuteNonQuery();
				}
				catch
				{
					if (cm != null) cm.Dispose();
					OleConnect.Close();
					OleConnect.Dispose();
					return 2;
				}
			}
			// On the normal exit the last command and the connection are disposed and 0 is
			// returned, whichever table was written.
			if (cm != null) cm.Dispose();

			OleConnect.Close();
			OleConnect.Dispose();
			return 0;
		}
	}
}

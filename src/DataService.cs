/*
 * Implements an ASMX web service over an OLE DB database whose kind (SQL Server, Oracle or Sybase)
 * comes from ServiceOptions.xml. The constructor loads that file into fields. Each database call
 * rebuilds a connection string from the same options: GetUserAndPsw supplies server, user and
 * password, and falls back to the local server, user sa and an empty password. MyLogin checks the
 * SOAP header credentials against MEDIC_BASE and returns a numeric status code, and InnerLogin
 * wraps it for other methods. The remaining helpers run SQL, convert text to and from hex binary
 * literals, rank signer titles, check drug rows against a stock table and log errors to Error.log.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Xml;
using WebPlugIn;
using GlobalService.MiddleServer;

namespace GlobalService
{
	public partial class DataService  : System.Web.Services.WebService
	{
		/// <summary>
		/// Shared by every instance, since it is static; OnDatabaseException calls it only when
		/// something has been assigned.
		/// </summary>
		public static DatabaseExceptionDelegate DatabaseExceptionHandler;
		// Required designer variable.
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Looks up resources under the base name "DataService" in the assembly that contains this
		/// code.
		/// </summary>
		private System.Resources.ResourceManager res = new System.Resources.ResourceManager("DataService",System.Reflection.Assembly.GetExecutingAssembly());


		private WebPlugIn.ClassPlugIn webPlugIn = new WebPlugIn.ClassPlugIn();
		/// <summary>
		/// Chooses both the provider in each connection string and the DDL or procedure text to
		/// use; the constructor replaces the default with Database.Version when that attribute is
		/// present.
		/// </summary>
		private string DatabaseVersion = "SQL_SERVER";

		/// <summary>
		/// Empty template for a single-drug order row; CheckCycle expects the Code and Result
		/// children it defines on every drug node.
		/// </summary>
		private const string MODEL_NAMED = "<NAMED Name=\"\" TotalDosage=\"\" TotalDosageUnit=\"1\" AssemblyCount=\"\" AssemblyPack=\"\" SingleDosage=\"\" SingleDosageUnit=\"\" Usage=\"\" Frequency=\"\" LastTime=\"\" LastTimeUnit=\"\" ExecuteTime=\"\" Executor=\"\" StopDoctor=\"\" StopTime=\"\" StopUMID=\"\" CancelDoctor=\"\" CancelTime=\"\" CancelUMID=\"\"><Mark></Mark><MarkTime></MarkTime><MarkTimeUnit></MarkTimeUnit><Advert></Advert><Result></Result><Name></Name><Office></Office><Manufacturer></Manufacturer><Location></Location><Code></Code></NAMED>";
		/// <summary>
		/// Empty template for a multi-drug order row; each drug is a SUBITEM with its own Code and
		/// Result, and the dosage attributes belong to the ITEM.
		/// </summary>
		private const string MODEL_ITEM = "<ITEM Name=\"\" TotalDosage=\"\" TotalDosageUnit=\"1\" AssemblyCount=\"\" AssemblyPack=\"\" SingleDosage=\"\" SingleDosageUnit=\"\" Usage=\"\" Frequency=\"\" LastTime=\"\" LastTimeUnit=\"\" ExecuteTime=\"\" Executor=\"\" StopDoctor=\"\" StopTime=\"\" StopUMID=\"\" CancelDoctor=\"\" CancelTime=\"\" CancelUMID=\"\"><SUBITEM><Mark></Mark><MarkTime></MarkTime><MarkTimeUnit></MarkTimeUnit><Advert></Advert><Result></Result><Name></Name><PackDosage></PackDosage><PackUnit></PackUnit><OneDosage></OneDosage><OneDosageUnit></OneDosageUnit><Office></Office><Manufacturer></Manufacturer><Location></Location><Code></Code></SUBITEM></ITEM>";
		/// <summary>
		/// One extra SUBITEM, in the same shape as the one inside MODEL_ITEM, for adding drugs to
		/// an ITEM row.
		/// </summary>
		private const string MODEL_ITEM_SUBITEM = "<SUBITEM><Mark></Mark><MarkTime></MarkTime><MarkTimeUnit></MarkTimeUnit><Advert></Advert><Result></Result><Name></Name><PackDosage></PackDosage><PackUnit></PackUnit><OneDosage></OneDosage><OneDosageUnit></OneDosageUnit><Office></Office><Manufacturer></Manufacturer><Location></Location><Code></Code></SUBITEM>";
		/// <summary>
		/// Signature block with exactly five empty SIGNER slots, each holding a name, a time and a
		/// UMID.
		/// </summary>
		private const string MODEL_SIGNATURE = "<SIGNATURE><SIGNER><SignerName></SignerName><SignTime></SignTime><SignerUMID></SignerUMID></SIGNER><SIGNER><SignerName></SignerName><SignTime></SignTime><SignerUMID></SignerUMID></SIGNER><SIGNER><SignerName></SignerName><SignTime></SignTime><SignerUMID></SignerUMID></SIGNER><SIGNER><SignerName></SignerName><SignTime></SignTime><SignerUMID></SignerUMID></SIGNER><SIGNER><SignerName></SignerName><SignTime></SignTime><SignerUMID></SignerUMID></SIGNER></SIGNATURE>";
		/// <summary>
		/// DDL for the MANUAL_UHID table; the Oracle variant uses varchar2 and clob, and the Sybase
		/// text is the same as this one.
		/// </summary>
		private const string UHID_CREATE_SQL = "CREATE TABLE [MANUAL_UHID] ([UHID] [varchar] (500) NOT NULL ,[APPELLATION] [varchar] (100) NOT NULL ,[HOROSCOPY] [varchar] (10) NULL ,[TERRITORY] [varchar] (10) NULL ,[IDIOM] [varchar] (10) NULL ,[MATER] [varchar] (100) NULL ,[MEMORY] [varchar] (100) NULL ,[REMAIN] [varchar] (100) NULL ,[OFFICIAL1] [varchar] (100) NULL ,[OFFICIAL2] [varchar] (100) NULL ,[OFFICIAL3] [varchar] (100) NULL ,[OFFICIAL4] [varchar] (100) NULL ,[OFFICIAL5] [varchar] (100) NULL ,[REMARK] [varchar] (500) NULL ,[HISTORY] [varchar] (500) NULL ,[MANUAL] [varchar] (1) NULL ,[IDENTIFIERS] [text] NULL ,[ROUTERS] [text] NULL ,[SNICK] [varchar] (50) NULL )";
		private const string UHID_CREATE_ORACLE = "CREATE TABLE \"MANUAL_UHID\" (UHID varchar2 (500) NOT NULL ,APPELLATION varchar2 (100) NOT NULL ,HOROSCOPY varchar2 (10) NULL ,TERRITORY varchar2 (10) NULL ,IDIOM varchar2 (10) NULL ,MATER varchar2 (100) NULL ,MEMORY varchar2 (100) NULL ,REMAIN varchar2 (100) NULL ,OFFICIAL1 varchar2 (100) NULL ,OFFICIAL2 varchar2 (100) NULL ,OFFICIAL3 varchar2 (100) NULL ,OFFICIAL4 varchar2 (100) NULL ,OFFICIAL5 varchar2 (100) NULL ,REMARK varchar2 (500) NULL ,HISTORY varchar2 (500) NULL ,MANUAL varchar2 (1) NULL ,IDENTIFIERS clob NULL ,ROUTERS clob NULL ,SNICK varchar2 (50) NULL )";
		private const string UHID_CREATE_SYBASE = "CREATE TABLE [MANUAL_UHID] ([UHID] [varchar] (500) NOT NULL ,[APPELLATION] [varchar] (100) NOT NULL ,[HOROSCOPY] [varchar] (10) NULL ,[TERRITORY] [varchar] (10) NULL ,[IDIOM] [varchar] (10) NULL ,[MATER] [varchar] (100) NULL ,[MEMORY] [varchar] (100) NULL ,[REMAIN] [varchar] (100) NULL ,[OFFICIAL1] [varchar] (100) NULL ,[OFFICIAL2] [varchar] (100) NULL ,[OFFICIAL3] [varchar] (100) NULL ,[OFFICIAL4] [varchar] (100) NULL ,[OFFICIAL5] [varchar] (100) NULL ,[REMARK] [varchar] (500) NULL ,[HISTORY] [varchar] (500) NULL ,[MANUAL] [varchar] (1) NULL ,[IDENTIFIERS] [text] NULL ,[ROUTERS] [text] NULL ,[SNICK] [varchar] (50) NULL )";
		private const string Pagination_gb_sql = "create procedure   [PUB_PAGINATION_GB] \r\n                        (\r\n\t                        --利用SQL 2005中的Row_number() \r\n\t                        @TableNames VARCHAR(200),     --表名，可以是多个表，但不能用别名\r\n\t                        @PrimaryKey VARCHAR(100)='',     --主键可以为空，但@Order为空时该值不能为空\r\n\t                        @Fields     VARCHAR(4000)='',         --要取出的字段，可以是多个表的字段，可以为空，为空表示select *\r\n\t                        @PageSize\tINT=10,             --每页记录数\r\n\t                        @PageIndex  INT=1,         --当前页,从1页开始\r\n\t                        @Filter\t\tVARCHAR(400) = '',     --条件，可以为空，不用填 where\r\n\t                        @Group\t\tVARCHAR(400) = '',     --分组依据，可以为空，不用填 group by ，有分组时主键空，order不准空\r\n\t                        @Order\t\tVARCHAR(400) = '',     --排序，可以为空，为空默认按主键升序排列，不用填 order by,有分组的时候这里不空，主键空\r\n\t                        @Count\t\tINT  OUTPUT --总记录数 \r\n                        )\r\n                         as\r\n                             declare @timediff datetime\r\n                             Declare @intResult Int\r\n                             DECLARE @SortColumn VARCHAR(200),@sql nvarchar(4000)\r\n                             DECLARE @Operator CHAR(2)\r\n                             DECLARE @SortTable VARCHAR(200)\r\n                             DECLARE @SortName VARCHAR(200)\r\n                         begin\r\n\t                        set nocount on;\r\n                            select @timediff=getdate()\r\n                           IF @Fields = ''\r\n                                 SET @Fields = '*'\r\n                             IF @Filter = ''\r\n                                 SET @Filter = 'WHERE 1=1'\r\n                             ELSE\r\n                                 SET @Filter = 'WHERE ' +   @Filter\r\n                             IF @Group <>''\r\n                                 SET @Group = 'GROUP BY ' + @Group\r\n                          IF @Group <>''\r\n                              begin\r\n                                      SET @sql='Select COUNT(*) s into #ttts FROM '+@TableNames+  ' ' + @Filter + ' ' + @Group  +'; select @intResult=@@rowcount; drop table #ttts'\r\n                                      EXEC sp_executesql @sql,N'@intResult int OUTPUT',@intResult OUTPUT--计算总记录数\r\n                              end\r\n                           else\r\n                           begin\r\n                                       SET @sql='Select @intResult=COUNT(*) FROM '+@TableNames+  ' ' + @Filter + ' ' + @Group \r\n                             EXEC sp_executesql @sql,N'@intResult int OUTPUT',@intResult OUTPUT--计算总记录数\r\n                           end\r\n   \r\n                          print @intResult\r\n                          print  datediff(ms,@timediff,getdate()) --耗时\r\n                             Select @Count=@intResult       --计算总页数\r\n \r\n\r\n                             IF @Order = ''\r\n                             BEGIN\r\n                               set @Order=@PrimaryKey \r\n                             END\r\n     \r\n                           SET @sql='select * from (select '+@Fields+',Row_number() over(order by '+@Order +') as IDRank from '+@TableNames+' ' + @Filter + ' ' + @Group +' '+') as\r\n                            IDWithRowNumber where IDRank>'+cast(@PageSize*(@PageIndex-1) as varchar)+' and IDRank<='+cast(@PageSize*@PageIndex as varchar)\r\n                          -- select @sql\r\n                           --print @sql\r\n                          EXEC sp_executesql @sql \r\n                           print  datediff(ms,@timediff,getdate()) --耗时\r\n\t                        set nocount off;\r\n                        end";
		/// <summary>
		/// Oracle form of the paging procedure. It returns the count in counts and the page through
		/// the results cursor, using nested rownum filters. For example, PageSize 10 and PageIndex
		/// 2 keep rownum up to 20 and then r above 10.
		/// </summary>
		private const string Pagination_gb_oracle = "CREATE PROCEDURE PUB_PAGINATION_GB\r\n                        (\r\n                            TableNames      in  varchar2,           -- 表名\r\n                            PrimaryKey      in  varchar2,           -- 主键,的字段名\r\n                            Fields          in  varchar2  := '*',     -- 需要返回的列\r\n                            PageSize        in  number    := 10,    -- 页尺寸\r\n                            PageIndex       in  number    := 1,     -- 页码\r\n                            Filter          in  varchar2  := '',     -- 查询条件 (注意: 不要加 where)\r\n                            Groups          in  varchar2,         --  group条件：不要加group by\r\n                            Orders          in  varchar2,          --  order by \r\n                            counts          out number ,             --返回记录条数\r\n                            results         out  sys_refcursor --返回结果\r\n                        )\r\n                        IS\r\n                            tmpFields  varchar2(1000);\r\n                            tmpFilter  varchar2(500);\r\n                            tmpGroups  varchar2(500);\r\n                            tmpOrders  varchar2(500);\r\n\r\n                            strSQL   varchar2(5000);       -- 主语句\r\n\r\n                        Begin\r\n                                IF nvl(Fields,' ') = ' ' THEN\r\n                                    tmpFields := '*';\r\n                                ELSE\r\n                                    tmpFields :=Fields;\r\n                                END IF;\r\n\r\n                                IF nvl(Filter,' ') = ' ' THEN\r\n                                    tmpFilter := 'WHERE 1=1';\r\n                                ELSE\r\n                                    tmpFilter := 'WHERE ('|| Filter ||')';\r\n                                END IF;\r\n\r\n                                IF nvl(Groups,' ') <>' ' THEN\r\n                                    tmpGroups := 'GROUP BY '|| Groups;\r\n                                END IF;\r\n\r\n                            IF nvl(Groups,' ') <>' ' THEN\r\n                                    strSQL := 'select count(*) from ( select '||tmpFields||' from ' || TableNames||' '||tmpFilter||' '||tmpGroups||')';\r\n                                    execute immediate strSQL into counts;\r\n                            ELSE\r\n                                    strSQL := 'select count(*)  from ' || TableNames ||' '|| tmpFilter;\r\n                                    execute immediate strSQL into  counts;\r\n                                END IF;\r\n\r\n                                IF nvl(Orders,' ') <> ' ' THEN\r\n                                IF nvl(PrimaryKey,' ')<>' ' THEN\r\n                                    tmpOrders :=' ORDER BY '|| PrimaryKey ;\r\n                                END IF;\r\n                                END IF;\r\n\r\n                            strSQL := ' select *  from '\r\n                                        ||' (select rownum r,A.* from (select '||tmpFields||' from '\r\n                                        ||TableNames||' '|| tmpFilter ||' '|| tmpGroups ||' '\r\n                                        ||tmpOrders||') A where rownum <='||to_char((PageIndex)*PageSize)\r\n                                                ||') B Where B.r >'||to_char((PageIndex-1)*PageSize);\r\n\r\n                                Open results for strSQL;\r\n                        End;\r\n                        ";

		
		/// <summary>
		/// Win32 call that writes the system directory into strPath, up to nSize characters, and
		/// returns the length written.
		/// </summary>
		[DllImport("Kernel32.dll",CharSet=CharSet.Auto)]
		public static extern int GetSystemDirectory(StringBuilder strPath, int nSize);

		/// <summary>
		/// Win32 INI reader that copies the value of key in section into retVal, or def when the
		/// key is absent, and returns the number of characters copied.
		/// </summary>
		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(string section,string key, 
			string def, StringBuilder retVal, int size, string filePath);



		/// <summary>
		/// Convenience overload for failures that have no command attached.
		/// </summary>
		public static void OnDatabaseException(System.Data.OleDb.OleDbException ex)
		{
			OnDatabaseException(ex, null);
		}
		
		/// <summary>
		/// Does nothing when no handler is registered, so callers can report unconditionally.
		/// </summary>
		public static void OnDatabaseException(System.Data.OleDb.OleDbException ex, System.Data.OleDb.OleDbCommand command)
		{
			if(DataService.DatabaseExceptionHandler != null)
				DataService.DatabaseExceptionHandler(ex, command);
		}


		/// <summary>
		/// Initial Catalog for SQL Server and Sybase connections; the Oracle connection string does
		/// not use it.
		/// </summary>
		private string strDb = "";
		private string strTable = "";
		private string AllowUniqueEditorType = "";
		/// <summary>
		/// When "TRUE" in any letter case, MyLogin compares the stored password as plain text
		/// instead of decrypting it.
		/// </summary>
		private string PasswordReadableType = "";
		/// <summary>
		/// The value "全部" makes the login lock apply to every department; any other value limits it
		/// to UniqueClientDivisions.
		/// </summary>
		private string UniqueClientType = "";
		/// <summary>
		/// Raw LogIn.LockInterval text; "X" turns the lock off, and any other value has been parsed
		/// into LogInLockSpan.
		/// </summary>
		private string LogInLockIntervalType = "";
		private string KillLordBeforeStartType = "";
		private string IntegratedGlobalServiceType = "";
		/// <summary>
		/// Stays null when LogIn.UniqueClientDivisions is missing, and MyLogin then skips the lock
		/// check entirely.
		/// </summary>
		private string[] UniqueClientDivisions;
		/// <summary>
		/// Keeps its default of zero when LogIn.LockInterval is absent or "X".
		/// </summary>
		private TimeSpan LogInLockSpan;
		private XmlNode DepartmentOptions;
		private const int DefaultIDCount = 6;

		/// <summary>
		/// Cipher behind UHIDCoded and UHIDDecoded, which are used for stored passwords.
		/// </summary>
		private Rings.ClassEncrypt encrypt = new Rings.ClassEncrypt("CHANGEME");
		/// <summary>
		/// Set only after the KEYADMIN login passes the protection-key check; until then MyLogin
		/// answers other users with 8.
		/// </summary>
		private bool KeySuccessful = false;

		/// <summary>
		/// UTF-16 little-endian encoder shared by the text-to-binary conversions, so stored bytes
		/// are two per character.
		/// </summary>
		UnicodeEncoding UnicodeConverter=new UnicodeEncoding();


		private bool SealedQueryChecking = false;
		private int SealedQueryHours = -1;
		private string SealedQueryServerType = "";
		private string SealedQueryConnectionString = "";
		private string SealedQuerySQL = "";
		private string[] DepartmentInfo;
		private string[] DepartmentNurseInfo;

		/// <summary>
		/// The constructor fills the DrugStorage group from options; Checking is true only for the
		/// text "true" in any case.
		/// </summary>
		private bool DrugStorageChecking = false;
		private string DrugStorageServerType = "";
		private string DrugStorageConnectionString = "";
		private string DrugStorageSQL = "";

		/// <summary>
		/// Read by HospitalStatisticGathering; the constructor sets Checking and SQL from options.
		/// </summary>
		private bool FeeGatheringChecking = false;
		private string FeeGatheringServerType = "";
		private string FeeGatheringConnectionString = "";
		private string FeeGatheringSQL = "";

		private string RefreshDivisionPatientsServerType = "";
		private string RefreshDivisionPatientsConnectionString = "";
		private string RefreshDivisionPatientsSQL = "";


		private string RefreshDoctorsPatientsServerType = "";
		private string RefreshDoctorsPatientsConnectionString = "";
		private string RefreshDoctorsPatientsSQL = "";

		private string DiseaseServerType = "";
		private string DiseaseConnectionString = "";
		private string DiseaseSQL = "";

		private string FirstDBType = "";
		private string FirstConnectionString = "";
		private string FirstSQL = "";
		private string FirstStringParameter = "";

		private string SecondDBType = "";
		private string SecondConnectionString = "";
		private string SecondSQL = "";
		private string SecondStringParameter = "";

		private string ThirdDBType = "";
		private string ThirdConnectionString = "";
		private string ThirdSQL = "";
		private string ThirdStringParameter = "";

		private string FinalDBType = "";
		private string FinalConnectionString = "";
		private string FinalSQL = "";
		private string FinalStringParameter = "";

		private string[] OutsideSQLServerType;
		private string[] OutsideSQLConnectionString;
		private string[] OutsideSQLSQL;
		private string[] OutsideSQLParameters;



		private XmlDocumentFragment LisFrag;
		private string IntegratedLISError = "";
		private DateTime dateStart;
		private DateTime dateEnd;
		private XmlDocument domIntegrated;
		private XmlDocumentFragment fragmentDoctor;


		private string GeneralNamespace;
		private string GeneralTemplate;
		private string GeneralScript;


		/// <summary>
		/// Filled by ASMX from the SOAP header named in [SoapHeader("secureCtx")]; MyLogin reads
		/// userId and password from it.
		/// </summary>
		public  SecurityContext secureCtx;
		private GlobalService.MiddleServer.Service middleServer;
		private string strHisIP ;
		private string HISQueryInterfaceVersion ;
		private string HISQueryWebIP ;

		private string _strMsg;



		string RelayServiceAddress;

		Towers.DataService RelayService = new Towers.DataService();

		public DataService()
		{
			// Attributes missing from ServiceOptions.xml leave the field initializers in place,
			// and an absent file acts as an empty element.
			InitializeComponent();
			//读取ServiceOptions.xml的设置，缺少的属性保留初始值
			XmlNode opt = this.ServiceOptions();
			if(opt.Attributes["Database.Version"]!=null)
				DatabaseVersion = opt.Attributes["Database.Version"].Value;
			if(opt.Attributes["Database.Name"]!=null)
				strDb = opt.Attributes["Database.Name"].Value;
			if(opt.Attributes["Database.PatientTable"]!=null)
				strTable = opt.Attributes["Database.PatientTable"].Value;
			if(opt.Attributes["Security.PasswordReadable"]!=null)
				PasswordReadableType = opt.Attributes["Security.PasswordReadable"].Value;
			if(opt.Attributes["LogIn.LockInterval"]!=null)
			{
				//"X"不锁定，否则为锁定的分钟数
				LogInLockIntervalType = opt.Attributes["LogIn.LockInterval"].Value;
				// Any value other than "X" is parsed with the invariant culture as a number of
				// minutes, so "1.5" gives 90 seconds; text that is not a number makes double.Parse
				// throw, and the service cannot be constructed.
				if(LogInLockIntervalType!="X")
					LogInLockSpan = TimeSpan.FromMinutes(double.Parse(LogInLockIntervalType, System.Globalization.CultureInfo.InvariantCulture));
			}
			if(opt.Attributes["LogIn.UniqueClient"]!=null)
				UniqueClientType = opt.Attributes["LogIn.UniqueClient"].Value;
			if(opt.Attributes["LogIn.UniqueClientDivisions"]!=null)
				UniqueClientDivisions = opt.Attributes["LogIn.UniqueClientDivisions"].Value.Split(',');
			if(opt.Attributes["DrugStorage.Checking"]!=null)
				DrugStorageChecking = opt.Attributes["DrugStorage.Checking"].Value.ToUpper()=="TRUE";
			if(opt.Attributes["DrugStorage.ServerType"]!=null)
				DrugStorageServerType = opt.Attributes["DrugStorage.ServerType"].Value;
			if(opt.Attributes["DrugStorage.ConnectionString"]!=null)
				DrugStorageConnectionString = opt.Attributes["DrugStorage.ConnectionString"].Value;
			if(opt.Attributes["DrugStorage.SQL"]!=null)
				DrugStorageSQL = opt.Attributes["DrugStorage.SQL"].Value;
			if(opt.Attributes["FeeGathering.Checking"]!=null)
				FeeGatheringChecking = opt.Attributes["FeeGathering.Checking"].Value.ToUpper()=="TRUE";
			if(opt.Attributes["FeeGathering.SQL"]!=null)
				FeeGatheringSQL = opt.Attributes["FeeGathering.SQL"].Value;
		}

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}


		#region Utilities
		//------------------------------------------------------------
		[WebMethod]
		public string HelloWorld()
		{

		
			// Echoes DatabaseVersion when it is one of the five known names; any other value is
			// reported as SQL_SERVER.
			switch (DatabaseVersion) 
			{
				case "SQL_SERVER":
					return "SQL_SERVER";
				case "ORACLE":
					return "ORACLE";
				case "SYBASE":
					return "SYBASE";
				case "MICROSOFT_JET":
					return "MICROSOFT_JET";
				case "FOXPRO":
					return "FOXPRO";
				default:
					return "SQL_SERVER";
			}
		}


		/// <summary>
		/// Return codes are 0 success, 1 connection failed, 2 query failed, 8 key login required, 9
		/// key verified, 10 wrong password or wrong argument, 12 locked, 13 unknown user.
		/// </summary>
		[WebMethod]
		[SoapHeader("secureCtx")]
		public int MyLogin(string Joker)
		{
			//返回值意义 0成功1连接失败2查询权限失败10密码不正确12锁定13用户名不存在
			if (Joker!="It's a joke!") return 10;
			// Until the key check has passed on this instance, only KEYADMIN (any case) with the
			// fixed key password can proceed, and every other caller gets 8.
			if (KeySuccessful ==false)
				if ((secureCtx.userId.ToUpper()=="KEYADMIN")&&(secureCtx.password=="CHANGE_ME_KEY_PASSWORD"))
				{
					// When the protection key does not verify, this returns nothing here and the
					// KEYADMIN credentials go on to the normal database check.
					if (VerifyPassword()==true)
					{
						KeySuccessful = true;
						return 9;
					}
					
				}
				else
					return 8;
		
			
			bool ispwok = false;

			string strServer = null;
			string strUser = null;
			string strPswd = null;

			// Without Database.Server the connection targets the local server as sa with an empty
			// password.
			if (!GetUserAndPsw(ref strServer,ref strUser,ref strPswd))
			{
				strServer = ".";
				strUser = "sa";
				strPswd = "";
			}

			string connectionString = null;
			// No string is built for MICROSOFT_JET or FOXPRO, so opening the connection throws and
			// the method returns 1.
			if (DatabaseVersion == "SQL_SERVER")
			{
				connectionString =
					string.Format("PROVIDER=SQLOLEDB;Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
				strServer, strDb, strUser, strPswd);
			}
			else if(DatabaseVersion == "ORACLE")
			{
				connectionString=
					string.Format("Provider=OraOLEDB.Oracle.1;User ID={0};Data Source={1};Password={2};",
					strUser, strServer, strPswd);
			}
			else if(DatabaseVersion == "SYBASE")
			{
				connectionString =
					string.Format("PROVIDER=ASEOLEDB;Data Source={0}; Initial Catalog={1};User ID={2};Password={3};",
					strServer, strDb, strUser, strPswd);
			}
			string sqlCmdString = "SELECT PASSWORD,MEDIC_DUTY,MEDIC_DIVISION FROM MEDIC_BASE WHERE USERNAME=?";
			
			OleDbConnection connection=null;
			OleDbCommand command=null;
			try
			{
				connection=new OleDbConnection(connectionString);
				if (connection.State==ConnectionState.Closed)
					connection.Open();
			}
			catch(Exception ex)
			{
				WriteError(string.Format("消息:{0}{1}{0}跟踪:{0}{2}",Environment.NewLine,ex.Message,ex.StackTrace));
				// Logs the message and stack trace to Error.log before releasing the connection,
				// then reports 1.
				if( connection!=null)
				{
					if(command!=null)
						command.Dispose();
					connection.Close();
					connection.Dispose();
				}
				return 1;
			}
			OleDbDataReader reader=null;
			try
			{
				command=new OleDbCommand(sqlCmdString,connection);
				// OLE DB binds parameters by position to the ? marks, so the parameter name does
				// not matter.
				OleDbParameter userParameter = new OleDbParameter("@ParaUsername", OleDbType.VarWChar);
				userParameter.Value = secureCtx.userId ?? "";
				command.Parameters.Add(userParameter);
				reader=command.ExecuteReader();
			}
			catch
			{
				if(reader!=null)reader.Close();
                
					if(connection!=null)
					{
						if(command!=null)
							command.Dispose();
						connection.Close();
						connection.Dispose();
					}
				return 2;
			}

			// The user name matched no row, so the method returns 13.
			if(reader.HasRows==false) 
			{
                if(reader!=null)
                    reader.Close();


					if(connection!=null)
					{
						if(command!=null)
							command.Dispose();
						connection.Close();
						connection.Dispose();
					}
				return 13;
			}
			string logInTime = "";
			string strDepartment;
			bool checkDepartment;
			int loci;
			DateTime ldt;
			string strInnerPass;
			XmlNode opt;
			//		个人设定的密码与管理员设定的统一密码 任一正确均可登录成功
			while(reader.Read())
			{
				// The lock check runs only when division options exist, the interval is not "X"
				// and the row's second column is non-blank.
				if(UniqueClientDivisions!=null)
				{
					if(UniqueClientDivisions.Length>0)
					{
						if(LogInLockIntervalType!="X")
						{
							if(reader.GetValue(1)!=null)
							{
								if(reader.GetValue(1).ToString().Trim()!="")
								{
									strDepartment = reader.GetValue(2).ToString().Trim();
									checkDepartment=false;
									// "全部" applies the lock to every department; otherwise the
									// row's department must equal one of the trimmed entries.
									if(UniqueClientType.Trim()=="全部")
										checkDepartment = true;
									else
									{
										for(loci = 0;loci<UniqueClientDivisions.Length;loci++)
											if(UniqueClientDivisions[loci].Trim()==strDepartment)
										{
											checkDepartment=true;
											break;
										}
									}
									if(checkDepartment)
									{
										// The second selected column is read as a time stamp here,
										// and text that does not parse as a date makes
										// DateTime.Parse throw.
										ldt = DateTime.Parse(reader.GetValue(1).ToString().Trim());
										// For example, a 30-minute interval with a stamp 10
										// minutes old gives 10 < 30, so the method returns 12.
										if(DateTime.Now.Subtract(ldt)<LogInLockSpan)
										{
                                            if(reader!=null)
                                                reader.Close();



												if(connection!=null)
												{
													if(command!=null)
														command.Dispose();
													connection.Close();
													connection.Dispose();
												}
											return 12;
										}
									}
								}
							}
						}
					}
				}

				// The first column is the stored password, as plain text or encrypted according to
				// PasswordReadableType.
				logInTime = reader.GetValue(0).ToString();
				// Options are reloaded for each row, and Security.InnerPassword, when present,
				// replaces the fixed fallback.
				strInnerPass="CHANGE_ME_INNER_PASSWORD";
				opt = this.ServiceOptions();
				if(opt.Attributes["Security.InnerPassword"]!=null)
					strInnerPass = opt.Attributes["Security.InnerPassword"].Value;
				// The shared inner password always works. Otherwise exactly one comparison runs:
				// plain text when readable is TRUE, or else against the decrypted stored value.
				if(secureCtx.password==strInnerPass)
				{
					ispwok = true;
				}
				else if(PasswordReadableType.ToUpper()=="TRUE")
				{
					if(secureCtx.password==logInTime)
						ispwok = true;
				}
				else if(secureCtx.password==UHIDDecoded(logInTime))
				{
					ispwok = true;
				}

			}

			// With several rows for the same user name, one matching row is enough, because ispwok
			// is never reset to false.
			if(ispwok)
			{
                if(reader!=null)
                    reader.Close();


					if(connection!=null)
					{
						if(command!=null)
							command.Dispose();
						connection.Close();
						connection.Dispose();
					}
				return 0;
			}
			else
			{
				reader.Close();
				command.Dispose();
				connection.Close();
				connection.Dispose();
				return 10;
			}
			
		}

		/// <summary>
		/// 服务设置：应用程序目录下ServiceOptions.xml的根元素，文件不存在时为空元素。
		/// </summary>
		private XmlNode ServiceOptions()
		{
			// Reads the file from disk on every call; nothing is cached between calls.
			XmlDocument doc = new XmlDocument();
			string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceOptions.xml");
			if (!System.IO.File.Exists(file))
				return doc.CreateElement("ServiceOptions");
			doc.Load(file);
			return doc.DocumentElement;
		}

		/// <summary>
		/// 数据库服务器、用户名和密码，设置中没有Database.Server时返回false。
		/// </summary>
		private bool GetUserAndPsw(ref string strServer, ref string strUser, ref string strPswd)
		{
			XmlNode opt = this.ServiceOptions();
			// Returns false without touching the ref arguments, so callers apply their own
			// defaults. User and password default to sa and empty.
			if (opt.Attributes["Database.Server"] == null)
				return false;
			strServer = opt.Attributes["Database.Server"].Value;
			strUser = "sa";
			strPswd = "";
			if (opt.Attributes["Database.User"] != null)
				strUser = opt.Attributes["Database.User"].Value;
			if (opt.Attributes["Database.Password"] != null)
				strPswd = opt.Attributes["Database.Password"].Value;
			return true;
		}

		/// <summary>
		/// 取得数据库连接参数，并以SOAP头的用户登录；返回MyLogin的结果，0才可继续。
		/// </summary>
		private int InnerLogin(ref string strServer, ref string strUser, ref string strPswd)
		{
			// The ref values go back to the caller for its own connection, while MyLogin builds
			// its connection independently and authenticates the SOAP header user.
			if (!GetUserAndPsw(ref strServer, ref strUser, ref strPswd))
			{
				strServer = ".";
				strUser = "sa";
				strPswd = "";
			}
			return MyLogin("It's a joke!");
		}

		/// <summary>
		/// 询问加密狗(许可证检查)。
		/// </summary>
		private bool VerifyPassword()
		{
			// Result of the protection-key check; it gates the KEYADMIN path in MyLogin.
			return ProtectionKey.Verify();
		}

		/// <summary>
		/// 密码编码，空串仍为空串。
		/// </summary>
		private string UHIDCoded(string strSource)
		{
			// Null and empty input both give an empty string without calling the cipher.
			if (strSource == null || strSource == "")
				return "";
			return encrypt.Encrypt(strSource);
		}

		/// <summary>
		/// 密码解码，不是编码文本时返回空串。
		/// </summary>
		private string UHIDDecoded(string strSource)
		{
			// Any exception from decryption gives an empty string instead of propagating, so
			// MyLogin's comparison simply fails to match.
			try
			{
				return encrypt.Decrypt(strSource);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// 在应用程序目录下的Error.log追加一行带日期的错误信息，不抛出异常。
		/// </summary>
		private void WriteError(string strError)
		{
			try
			{
				// Each entry is one time-stamped line, and failures to write are swallowed so that
				// logging never breaks the caller.
				System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strError + Environment.NewLine);
			}
			catch
			{
			}
		}
		#endregion


		#region 查询病人信息
		//------------------------------------------------------------

		[WebMethod]
		public string UserRealName(string UserName)		
		{
			// Returns the MEDIC_NAME of the first matching row, or an empty string when the
			// connection fails, the query fails or nothing matches.
			string strServer = "";
			string strUser = "";
			string strPswd = "";
			if (!GetUserAndPsw(ref strServer,ref strUser,ref strPswd))
			{
				strServer = ".";
				strUser = "sa";
				strPswd = "";
			}
				
			string sqlCmdString="";
			if (DatabaseVersion == "SQL_SERVER")
			{
				strConn = "PROVIDER=SQLOLEDB;Data Source="+strServer+"; Initial Catalog="+strDb+";"+"User ID="+strUser+";"+"Password="+strPswd+";";
			}
			else if(DatabaseVersion == "ORACLE")
			{
				strConn="Provider=OraOLEDB.Oracle.1;User ID="+strUser+";Data Source="+strServer+";Password="+strPswd+";";
			}
			else if(DatabaseVersion == "SYBASE")
			{
				strConn = "PROVIDER=ASEOLEDB;Data Source="+strServer+"; Initial Catalog="+strDb+";"+"User ID="+strUser+";"+"Password="+strPswd+";";
			}
			
			sqlCmdString="SELECT MEDIC_NAME FROM MEDIC_BASE WHERE USERNAME=?";
			
			// strConn is assigned only for the three known database kinds before the connection is
			// opened here.
			OleDbConnection cn_forOpen=new OleDbConnection(strConn);
			try
			{
				cn_forOpen.Open();
			}
			catch
			{
				return "";
			}
			
			OleDbCommand ApplyCmd = new OleDbCommand(sqlCmdString, cn_forOpen);
			OleDbParameter ApplyParaUsername = new OleDbParameter("@ParaUsername", OleDbType.VarWChar);
			ApplyParaUsername.Value = UserName;
			ApplyCmd.Parameters.Add(ApplyParaUsername);
			DataTable dt = new DataTable();
			OleDbDataAdapter da = new OleDbDataAdapter(ApplyCmd);
			try
			{
				// A failed Fill leaves dt empty, so the method falls through to return an empty
				// string.
				da.Fill(dt);
			}
			catch
			{
				if (cn_forOpen.State == ConnectionState.Open)
					cn_forOpen.Close();
			}
			if (cn_forOpen.State == ConnectionState.Open)
				cn_forOpen.Close();
			if (dt.Rows.Count > 0)
				return dt.Rows[0][0].ToString();
			else
				return "";
			
		
		}




		#endregion

		#region 单据辅助
		//------------------------------------------------------------

		private string SetSybaseTextSize(string strSql)
		{
			// Sybase truncates text and image data to its TEXTSIZE, so raising it to
			// Int32.MaxValue lets full values come back.
			return "SET TEXTSIZE 2147483647 " + strSql;
		}

		/// <summary>
		/// Tolerates null for any argument and releases in dependency order: reader, then command,
		/// then connection.
		/// </summary>
		private void DbConnectionClose(OleDbConnection connection, OleDbCommand command, OleDbDataReader reader)
		{
			if (reader != null)
				reader.Close();
			if (command != null)
				command.Dispose();
			if (connection != null)
			{
				connection.Close();
				connection.Dispose();
			}
		}

		/// <summary>
		/// 在本服务的数据库上执行一条SQL，SELECT的结果加入ds。
		/// 返回值意义 0成功1连接失败2执行失败
		/// </summary>
		private int CommonSql(string strSql, ref DataSet ds)
		{
			// Builds the same connection string as MyLogin, so an unknown DatabaseVersion leaves
			// it empty and the method returns 1.
			string strServer = "";
			string strUser = "";
			string strPswd = "";
			if (!GetUserAndPsw(ref strServer, ref strUser, ref strPswd))
			{
				strServer = ".";
				strUser = "sa";
				strPswd = "";
			}
			string connectionString = "";
			if (DatabaseVersion == "SQL_SERVER")
				connectionString = "PROVIDER=SQLOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUser + ";Password=" + strPswd + ";";
			else if (DatabaseVersion == "ORACLE")
				connectionString = "Provider=OraOLEDB.Oracle.1;User ID=" + strUser + ";Data Source=" + strServer + ";Password=" + strPswd + ";";
			else if (DatabaseVersion == "SYBASE")
				connectionString = "PROVIDER=ASEOLEDB;Data Source=" + strServer + "; Initial Catalog=" + strDb + ";User ID=" + strUser + ";Password=" + strPswd + ";";
			OleDbConnection connection = null;
			OleDbCommand command = null;
			try
			{
				connection = new OleDbConnection(connectionString);
				connection.Open();
			}
			catch
			{
				DbConnectionClose(connection, command, null);
				return 1;
			}
			try
			{
				command = new OleDbCommand(strSql, connection);
				// Fill adds one table to ds for each result set, and a statement that returns no
				// rows still runs and adds nothing.
				new OleDbDataAdapter(command).Fill(ds);
			}
			catch
			{
				DbConnectionClose(connection, command, null);
				return 2;
			}
			DbConnectionClose(connection, command, null);
			return 0;
		}

		private byte[] StringToImageByte(string strSource)
		{
			return UnicodeConverter.GetBytes(strSource);
		}

		/// <summary>
		/// 文本转成SQL的二进制常量0x…，空串仍为空串。
		/// </summary>
		private string StringToImage(string strSource)
		{
			if (strSource == null || strSource == "")
				return "";
			// For example, "A" encodes as the UTF-16 bytes 41 00; BitConverter gives "41-00", and
			// the result is "0x4100".
			return "0x" + BitConverter.ToString(StringToImageByte(strSource)).Replace("-", "");
		}

		private string ImageToString(object objImage)
		{
			if (objImage == null || objImage == DBNull.Value)
				return "";
			// Byte arrays are decoded as UTF-16, the reverse of StringToImage, while other values
			// such as plain text columns go through ToString.
			if (objImage is byte[])
				return UnicodeConverter.GetString((byte[])objImage);
			return objImage.ToString();
		}

		/// <summary>
		/// 签名级别，未知的级别为0。
		/// </summary>
		private int RankValuating(string strDegree)
		{
			// Ranks rise from 1 to 4 in the order listed, and null or any other title falls to
			// default and scores 0.
			switch (strDegree)
			{
				case "住院医师":
					return 1;
				case "主治医师":
					return 2;
				case "副主任医师":
					return 3;
				case "主任医师":
					return 4;
				default:
					return 0;
			}
		}

		/// <summary>
		/// 检查一行药品(NAMED，或ITEM的每个SUBITEM)的库存：没有记录时Result为无库存，
		/// 库存少于TotalDosage时为库存不足，否则从库存中减去用量并清空Result。
		/// </summary>
		private void CheckCycle(XmlNode row, DataTable stock)
		{
			XmlNodeList drugs;
			// A NAMED row is itself the only drug node; for ITEM every SUBITEM child is checked,
			// and other element names are ignored.
			if (row.Name == "NAMED")
				drugs = row.SelectNodes(".");
			else if (row.Name == "ITEM")
				drugs = row.SelectNodes("SUBITEM");
			else
				return;
			double need = 0;
			// The required amount comes from the row's TotalDosage and applies to each drug; a
			// missing or unparsable value leaves need at 0, so stock only has to exist.
			if (row.Attributes["TotalDosage"] != null)
				double.TryParse(row.Attributes["TotalDosage"].Value, out need);
			foreach (XmlNode drug in drugs)
			{
				string code = drug.SelectSingleNode("Code").InnerText.Trim();
				XmlNode result = drug.SelectSingleNode("Result");
				DataRow found = null;
				// Linear search on the trimmed 代码 column; the first match wins when codes repeat.
				foreach (DataRow stockRow in stock.Rows)
					if (stockRow["代码"].ToString().Trim() == code)
					{
						found = stockRow;
						break;
					}
				if (found == null)
				{
					result.InnerText = "无库存";
					continue;
				}
				double have = Convert.ToDouble(found["库存"]);
				if (have < need)
				{
					result.InnerText = "库存不足";
					continue;
				}
				// The decrement is written back into the shared table, so rows checked later see
				// reduced stock. For example, stock 10 and need 4 leaves 6, and a following need
				// of 7 then gets the shortage text.
				found["库存"] = have - need;
				result.InnerText = "";
			}
		}

		/// <summary>
		/// 住院单据保存后的费用汇总：FeeGathering.Checking为TRUE时，在同一连接上执行FeeGathering.SQL，
		/// 其中的?依次为Titles[0]、Titles[1]……；失败只记入Error.log，不影响已保存的单据。
		/// </summary>
		private void HospitalStatisticGathering(string[] Titles, string FormatString, OleDbConnection conn, OleDbCommand cmd)
		{
			// Does nothing unless FeeGathering.Checking was TRUE when the service was constructed.
			if (!FeeGatheringChecking)
				return;
			OleDbCommand gathering = null;
			try
			{
				gathering = new OleDbCommand(FeeGatheringSQL, conn);
				// Counts ? marks by splitting: "a?b?c" splits into 3 pieces, which means 2
				// parameters, bound to Titles[0] and Titles[1].
				int marks = FeeGatheringSQL.Split('?').Length - 1;
				for (int i = 0; i < marks; i++)
				{
					OleDbParameter param = new OleDbParameter("@ParaTitle" + i.ToString(), OleDbType.VarWChar);
					// A Titles array shorter than the number of marks throws here; the exception
					// is caught below and only logged.
					param.Value = Titles[i];
					gathering.Parameters.Add(param);
				}
				gathering.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				// Errors are written to Error.log and not rethrown, so the caller continues either
				// way.
				WriteError("HospitalStatisticGathering-->" + ex.ToString());
			}
			if (gathering != null)
				gathering.Dispose();
		}
		#endregion
	}
}

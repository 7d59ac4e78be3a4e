/*
 * Database web methods for this service, all following one pattern. Each calls InnerLogin to get
 * the server name, user name and password, and returns InnerLogin's nonzero code unchanged. It
 * then picks a connection string by the DatabaseVersion field (SQL_SERVER, ORACLE or SYBASE) and
 * builds SQL by concatenation. Values go through EscapeSqlText and table names through
 * IsPlainTableName. Each method runs one query or update and reports an integer status code.
 * Connections are opened and closed inside each call, so no connection state is shared between
 * calls.
 */
namespace GlobalService {
	using System;
	using System.Data;
	using System.Data.OleDb;
	using System.Data.OracleClient;
	using System.Web;
	using System.Text;
	using System.Xml;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.ComponentModel.Design;
	/// <summary>
	///     该文档实体为数据服务的Web Services。
	///     主要提供历史数据Web提交功能，也包括附加功能。
	/// </summary>
	public partial class DataService : WebService {
		#region 公开方法
		/// <summary>
		/// 根据HIS外部编号或HIS内部编号，从相应表中获取记录信息。
		/// </summary>
		/// <param name="HISExternalID">→HIS外部编号字符串</param>
		/// <param name="HISInternalID">→HIS内部编号字符串</param>
		/// <param name="TableType">→相关历史表类型</param>
		/// <param name="UserYear">→病人的年头</param>
		/// <param name="HISRecord">←获取的字符串</param>
		/// <returns>0:成功，1:连库失败，2:读取数据失败，3:字符转换，4:表非废弃表，7:记录内容为空</returns>
		[SoapHeader("secureCtx")]
		[WebMethod] public int HISRecordSupport(string HISExternalID, string HISInternalID, string TableType, string UserYear, ref string HISRecord) {
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			
			#region 检测并打开数据库

			// InnerLogin fills the three empty credential strings through ref; any nonzero result
			// ends the call before a connection is attempted.
			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作

			// The pattern ends with both identifiers and a trailing comma, e.g. "A1" and "B2" give
			// "A1,B2,".
			string IDArguments = HISExternalID + "," + HISInternalID + ",";
			// The table name is the type and the year joined by an underscore, e.g. "REC" and "X1"
			// give "REC_X1"; a name with any other character returns 2 before a query is built.
			string strTable = TableType + "_" + UserYear;
			if (!IsPlainTableName(strTable))
				return 2;
			string sSQL;
			string sConn="";
			OleDbConnection dbConn=null;
			OleDbCommand dbCommd = null;
			OleDbDataAdapter dbAdpt = new OleDbDataAdapter();
			DataTable dtbl = new DataTable();

				// The single leading % makes the LIKE match rows whose IDS ends with the pattern,
				// so with the example above IDS "P,Q,A1,B2," matches.
				sSQL="SELECT FORM FROM " + strTable + " WHERE IDS LIKE '%" + EscapeSqlText(IDArguments) + "'";
				//根据数据库的类型建立连接字符串
				if (DatabaseVersion=="SQL_SERVER"){
					// SQL Server and Sybase strings also name the catalog strDb, while the Oracle
					// string has no catalog; if DatabaseVersion matches none of the three, sConn
					// stays empty and the failure is reported as 1 by the handler below.
					sConn="PROVIDER=SQLOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				}
				else if (DatabaseVersion=="ORACLE"){
					sConn="Provider=OraOLEDB.Oracle.1;User ID=" + DatabaseUserName + ";Data Source=" + DatabaseServerName + ";Password=" + DatabasePassword + ";";
				}
				else if (DatabaseVersion=="SYBASE"){
					sConn="PROVIDER=ASEOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				}
				// A failure to open returns 1, while a failure during the query returns 2 after
				// the command and connection are released.
				try{
					dbConn = new OleDbConnection(sConn);
					if (dbConn.State==ConnectionState.Closed)
						dbConn.Open();
				}
				catch{
					return 1;
				}
				try{
					dbCommd = new OleDbCommand(sSQL, dbConn);
					dbAdpt.SelectCommand=dbCommd;
					dbAdpt.Fill(dtbl);
				}
				catch{
					if (dbCommd!=null)
						dbCommd.Dispose();
					dbConn.Close();
					dbConn.Dispose();
					return 2;
				}
				// No matching row is success (0) with an empty HISRecord, which keeps it apart
				// from a found row whose content is empty (7).
				if (dtbl.Rows.Count==0)
				{
					HISRecord="";
					DbConnectionClose(dbConn, dbCommd, null);
					return 0;
				}
				else
				{
					// Only the first row's FORM value is used; ImageToString turns it into the
					// returned text.
					HISRecord=ImageToString(dtbl.Rows[0]["FORM"]);
					if (HISRecord==""){
						DbConnectionClose(dbConn, dbCommd, null);
						return 7;
					}
					else{
						#region 关闭连接返回值

							if (dbCommd!=null)
								dbCommd.Dispose();
							dbConn.Close();
							dbConn.Dispose();
							return 0;
						#endregion
					}
				}
				#endregion
		}

		/// <summary>
		/// 比较传入的样本历史表的HIS IDS与传入的Type表的记录是否具有较为相近的HIS IDS.
		/// </summary>
		///<param name="HistoryHISIDs">→传入的样本历史表的HIS IDs</param>
		///<param name="OldType">→待与之比较的Type表名字</param>
		/// <returns>1:参数或服务器连接出错,0:没有相同报告卡号记录,11:至少找到一个相同报告卡号记录</returns>
		[SoapHeader("secureCtx")]
		[WebMethod] public int GetSameRecord(string HistoryHISIDs, string OldType) {
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			#region 检测并打开数据库

			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作
			
			// Semicolons become commas so that callers can use either separator before the split.
			HistoryHISIDs=HistoryHISIDs.Replace(';',',');
			string[] Decoding=HistoryHISIDs.Split(',',',');
			// These exact placeholder strings mean that no identifiers were given, and they return
			// 0 without a database query.
			if (HistoryHISIDs==",,,,,," || HistoryHISIDs==",,,,," || HistoryHISIDs=="0,0,0,0,0,0," || HistoryHISIDs=="0,0,0,0,0,0")
				return 0;//没有指定的参数
			// With at least DefaultIDCount parts, the fifth and sixth parts are trimmed and
			// wrapped in commas, e.g. "a,b,c,d,E,F" gives ",E,F,"; with fewer parts IDArguments
			// stays empty and is not caught by the check below.
			string IDArguments="";
			//合成检索字符串
			if(Decoding.Length>=DefaultIDCount) IDArguments+=","+ Decoding[4].Trim() + "," + Decoding[5].Trim() + ",";
			//为了防止两个都为空的情况
			if (IDArguments==",,," || IDArguments==",0,0,")
				return 0;
			// Here an invalid table name is reported as 1, the same code as a connection failure.
			if (!IsPlainTableName(OldType))
				return 1;
			string sSQL;
			string sConn="";
			// The leading % matches any IDS that ends with ",E,F," in the example above.
			sSQL="SELECT UHID FROM " +OldType + " WHERE IDS LIKE '%" + EscapeSqlText(IDArguments) + "'";
			OleDbConnection dbConn=null;
			OleDbCommand dbCommd = null;
			OleDbDataAdapter dbAdpt = new OleDbDataAdapter();
			DataTable dtbl = new DataTable();
				//根据数据库的类型建立连接字符串
				if (DatabaseVersion=="SQL_SERVER"){
					sConn="PROVIDER=SQLOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				}
				else if (DatabaseVersion=="ORACLE"){
					sConn="Provider=OraOLEDB.Oracle.1;User ID=" + DatabaseUserName + ";Data Source=" + DatabaseServerName + ";Password=" + DatabasePassword + ";";
				}
				else if (DatabaseVersion=="SYBASE"){
					sConn="PROVIDER=ASEOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				}
				try{
					dbConn = new OleDbConnection(sConn);
					if (dbConn.State==ConnectionState.Closed)
						dbConn.Open();
				}
				catch{
					return 1;
				}
				try{
					dbCommd = new OleDbCommand(sSQL, dbConn);
					dbAdpt.SelectCommand=dbCommd;
					dbAdpt.Fill(dtbl);
				}
				catch{
					if (dbCommd!=null)
						dbCommd.Dispose();
					dbConn.Close();
					dbConn.Dispose();
					// A query failure here also returns 1, unlike the other methods, which return
					// 2.
					return 1;
				}
				// The connection is released before the row count is read, because the DataTable
				// already holds the filled rows.
				if (dbCommd!=null)
					dbCommd.Dispose();
				dbConn.Close();
				dbConn.Dispose();
				// Any matching row counts, so one row or many both give 11.
				if (dtbl.Rows.Count>0){
					return 11;
				}
				#endregion
			#region 关闭连接返回值

				return 0;
				#endregion
		}
		
		#region 药品出库检查
		/// <summary>
		/// 检测药品出库限制，如果没有记录或者量不足，返回指示，如果足够则接收并更新库存量。
		/// </summary>
		[SoapHeader("secureCtx")]
		[WebMethod] public int DrugStorageUpdate(ref string domDrugString, string DrugTable, string DrugCode) {
			
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			#region 检测并打开数据库

			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作
			// When stock checking is off, the method returns 6 before loading the XML or touching
			// a database.
			if (!DrugStorageChecking)
				return 6;
			// DrugStorageSQL is a template in which ?0 stands for the drug table and ?1 for the
			// escaped drug code.
			string sSQL = DrugStorageSQL;
			XmlDocument XmlDocDrugString = new XmlDocument();
			// With no resolver, the XML is loaded without fetching any external DTD or entity.
			XmlDocDrugString.XmlResolver = null;
			XmlDocDrugString.LoadXml(domDrugString);
			OleDbConnection dbConn=null;
			OleDbCommand dbCommd;
			OleDbDataAdapter dbAdpt;
			DataTable dtbl = new DataTable();
			//首先检测该药品条目是否存在
			if (sSQL.Contains("?0") && !IsPlainTableName(DrugTable))
				return 1;
			// ?0 is replaced first, so any "?1"-like text inside the table name is still handled
			// by the next step. Text inserted for ?1 is never scanned for ?0.
			sSQL = sSQL.Replace("?0", DrugTable);
			sSQL = sSQL.Replace("?1", EscapeSqlText(DrugCode));
			//检测指定的数据库是否存在
			try{
				try{
					DrugStorageServerType.ToLower();
					//建立数据库连接
					dbConn = new OleDbConnection(DrugStorageConnectionString);
					// This connection uses DrugStorageConnectionString instead of the InnerLogin
					// credentials, so the stock data can live on a separate server.
					dbCommd = new OleDbCommand(sSQL, dbConn);
					dbAdpt=new OleDbDataAdapter();
					dbAdpt.SelectCommand=dbCommd;
					//检测数据库连接
					try{
						// Only an open failure returns 2; failures in Fill or in CheckCycle fall
						// to the outer handler and return 1.
						if (dbConn.State==ConnectionState.Closed)
							dbConn.Open();
					}
					catch{
						if (dbCommd!=null)
							dbCommd.Dispose();
						dbConn.Close();
						dbConn.Dispose();
						return 2;
					}
					//读取库存
					dbAdpt.Fill(dtbl);
					// The connection is closed right after Fill. CheckCycle then works only on the
					// in-memory DataTable.
					if (dbCommd!=null)
						dbCommd.Dispose();
					dbConn.Close();
					// The code returns 6 for three cases: checking is off, the drug has no stock
					// row, or the result lacks the 代码 column.
					dbConn.Dispose();
					//检测库存记录是否存在
					if (dtbl.Rows.Count==0)
						return 6;
					//＜过渡期＞检测是否有代码字段，如果没有则返回
					if (!dtbl.Columns.Contains("代码"))
						return 6;
					//检测而且更新每个条目的库存
					for (int TabPageIndex=0;TabPageIndex<XmlDocDrugString.DocumentElement.ChildNodes.Count;TabPageIndex++){
						// Only root children named TABPAGE are walked, and each of their child
						// nodes is passed with the stock table to CheckCycle.
						if (XmlDocDrugString.DocumentElement.ChildNodes[TabPageIndex].Name!="TABPAGE")
							continue;
						for (int RowCount=0;RowCount<XmlDocDrugString.DocumentElement.ChildNodes[TabPageIndex].ChildNodes.Count;RowCount++)
							CheckCycle(XmlDocDrugString.DocumentElement.ChildNodes[TabPageIndex].ChildNodes[RowCount], dtbl);	
					}
					//最后再将报告卡的XML内容全部返回
					domDrugString=XmlDocDrugString.OuterXml;
					// The caller's string is replaced with the XML as CheckCycle left it, and only
					// on this success path.
					return 0;
				}
				catch{
					// Any other failure here closes the connection through DbConnectionClose and
					// returns 1.
					DbConnectionClose(dbConn, null, null);
					return 1;
				}
			}
			catch{
				// This outer handler is reached only if the inner handler itself throws.
				return 3;
			}
			
			#endregion
		}
		#endregion
		#region 升级打印格式
		/// <summary>
		/// 将一个打印格式XML字符串写入服务器PRINT_FORMAT表的FORMAT字段。
		/// </summary>
		[SoapHeader("secureCtx")]
		[WebMethod] public int UpdatePrintFormat(string PrintFormatXML) {
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			#region 检测并打开数据库

			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作
			// Each database kind has its own branch. With any other DatabaseVersion no branch
			// runs, nothing is written, and the method still returns 0.
			string sConn="";
			string sSQL="";
			//为OLEDB数据库准备的-----------------
			OleDbConnection dbConn=null;
			OleDbCommand dbComd=null;
			//为ORACLE数据库准备的-----------------
			string sConnection;
			OracleConnection dbConnOracle=null;
			OracleTransaction dbTrans;
			OracleCommand dbCommand;
			OracleDataReader dbDataReader=null;
			OracleLob dbLob;
			byte[] byteOutput;
			//为SYBASE数据库准备的-----------------
			OleDbConnection dbConnSyb=null;
			OleDbCommand dbCmdSyb=null;


			//根据数据库的类型建立连接字符串
			if (DatabaseVersion=="SQL_SERVER"){
				sConn="PROVIDER=SQLOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				// The whole XML is embedded as an escaped literal. An update that matches no row
				// named 全局 still returns 0.
				sSQL = "UPDATE PRINT_FORMAT SET FORMAT ='" + EscapeSqlText(PrintFormatXML) + "' WHERE NAME='全局'";//SQL语句

				try{
					dbConn = new OleDbConnection(sConn);
					if (dbConn.State==System.Data.ConnectionState.Closed)
						dbConn.Open();//连接服务器
				}
				catch{
					if (dbConn!=null){
						dbConn.Close();
						dbConn.Dispose();
					}
					return 1;
				}
				try{
					dbComd=new OleDbCommand(sSQL, dbConn);
					dbComd.ExecuteNonQuery();
				}
				catch{
					if (dbComd!=null)//判断数据库命令是否为空
						dbComd.Dispose();
					dbConn.Close();
					dbConn.Dispose();
					// Execution failure returns 2, after the command and connection are disposed.
					return 2;
				}
				//完成使用数据库断开连接并清除相应内存。
				if (dbComd!=null)//判断数据库命令是否为空
					dbComd.Dispose();
				dbConn.Close();
				dbConn.Dispose();
			}
			else if (DatabaseVersion=="ORACLE"){
				// Oracle uses OracleClient instead of OLE DB, because the format is written
				// through an OracleLob.
				sConnection = "User ID=" + DatabaseUserName + ";Data Source=" + DatabaseServerName + ";Password=" + DatabasePassword + ";";
				try{
					dbConnOracle=new OracleConnection(sConnection);
					if (dbConnOracle.State==System.Data.ConnectionState.Closed)
						dbConnOracle.Open();//连接服务器
				}
				catch{
					if (dbConnOracle!=null){
						dbConnOracle.Close();
						dbConnOracle.Dispose();
					}
					return 1;
				}
				dbCommand=new OracleCommand("",dbConnOracle);
				try{
					// SELECT ... FOR UPDATE runs inside a transaction so the row is locked and its
					// LOB can be written through the reader.
					dbTrans=dbConnOracle.BeginTransaction();
					dbCommand.Transaction=dbTrans;
					dbCommand.CommandText="SELECT FORMAT FROM PRINT_FORMAT WHERE NAME='全局' FOR UPDATE";
					dbDataReader=dbCommand.ExecuteReader();
					dbDataReader.Read();
					// No row named 全局 returns 10 after releasing the reader, command and
					// connection.
					if (dbDataReader.HasRows==false){
						if (dbDataReader!=null)
							dbDataReader.Close();
						if (dbCommand!=null)
							dbCommand.Dispose();
						dbConnOracle.Close();
						dbConnOracle.Dispose();
						return 10;
					}
					dbLob=dbDataReader.GetOracleLob(0);
					// The existing LOB is cut to zero length first, so a shorter new format leaves
					// none of the old text after it.
					if (!dbLob.IsNull)
						dbLob.SetLength(0);
					// The XML is turned into bytes by UnicodeConverter, and those bytes are
					// written from offset 0.
					byteOutput=UnicodeConverter.GetBytes(PrintFormatXML);
					dbLob.Write(byteOutput,0,byteOutput.Length);
					// The commit makes the LOB write permanent; an exception before it returns 2.
					dbTrans.Commit();
				}
				catch{
					if (dbCommand!=null)
						dbCommand.Dispose();
					dbConnOracle.Close();
					dbConnOracle.Dispose();
					return 2;
				}
				//完成使用数据库断开连接并清除相应内存。
				if (dbDataReader!=null)
					dbDataReader.Close();
				if (dbCommand!=null)
					dbCommand.Dispose();
				dbConnOracle.Close();
				dbConnOracle.Dispose();
				
			}
			else if (DatabaseVersion=="SYBASE"){
				sConn="PROVIDER=ASEOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				try{
					dbConnSyb=new OleDbConnection(sConn);
					if (dbConnSyb.State==System.Data.ConnectionState.Closed)
						dbConnSyb.Open();//连接服务器
				}
				catch{
					if (dbConnSyb!=null){
						dbConnSyb.Close();
						dbConnSyb.Dispose();
					}
					return 1;
				}
				try{
					// Sybase uses the same UPDATE text as SQL Server, passed through
					// SetSybaseTextSize before it is executed.
					sSQL = "UPDATE PRINT_FORMAT SET FORMAT ='" + EscapeSqlText(PrintFormatXML) + "' WHERE NAME='全局'";//SQL语句
					sSQL=SetSybaseTextSize(sSQL);
					dbCmdSyb=new OleDbCommand(sSQL,dbConnSyb);
					dbCmdSyb.ExecuteNonQuery();
				}
				catch{
					dbConnSyb.Close();
					dbConnSyb.Dispose();
					return 2;
				}
				//完成使用数据库断开连接并清除相应内存。
				if (dbCmdSyb!=null)
					dbCmdSyb.Dispose();
				dbConnSyb.Close();
				dbConnSyb.Dispose();
			}
			return 0;
			#endregion
		}
		#endregion
		#region 获取科室医生列表
		/// <summary>
		/// 获取科室医生的姓名列表
		/// </summary>
		/// <param name="UserTitle">→当前医生姓名</param>
		/// <param name="ReturnDepartmentUsers">←同科室医生姓名，逗号分隔</param>
		/// <param name="ReturnDepartmentName">←当前医生的科室</param>
		/// <param name="ReturnDoctorDegree">←当前医生的级别</param>
		/// <param name="ReturnDepartment">←当前医生的部门</param>
		/// <param name="ReturnGroup">←当前医生的组</param>
		[SoapHeader("secureCtx")]
		[WebMethod] public int GetDepartmentDoctors(
			#region 参数
			string UserTitle, 
			ref string ReturnDepartmentUsers, 
			ref string ReturnDepartmentName,
			ref string ReturnDoctorDegree,
			ref string ReturnDepartment, 
			ref string ReturnGroup
			#endregion
			){
			
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			#region 检测并打开数据库

			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作

			// Only the user list and department name are reset; degree, department and group keep
			// the caller's values when no row has the user's name.
			ReturnDepartmentUsers="";
			ReturnDepartmentName="";
			DataTable DepartmentUsersTable=new DataTable();
			string sConn="";
			string sSQL="";
			//根据数据库的类型建立连接字符串
			if (DatabaseVersion=="SQL_SERVER"){
				sConn="PROVIDER=SQLOLEDB;Data Source=" + DatabaseServerName + 
					"; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				// The subquery takes one division for the given name, and the outer query returns
				// every doctor in that division, including the user.
				sSQL="SELECT MEDIC_NAME, MEDIC_DIVISION, MEDIC_DEGREE, MEDIC_DEPARTMENT, MEDIC_GROUP FROM MEDIC_BASE " + 
					"WHERE (MEDIC_DIVISION IS NOT NULL) AND (MEDIC_DIVISION<>'') AND (MEDIC_DIVISION=(SELECT TOP 1 MEDIC_DIVISION FROM MEDIC_BASE WHERE MEDIC_NAME='" + EscapeSqlText(UserTitle) + "'))";
			}
			else if (DatabaseVersion=="ORACLE"){
				sConn="Provider=OraOLEDB.Oracle.1;User ID=" + DatabaseUserName + 
					";Data Source=" + DatabaseServerName + ";Password=" + DatabasePassword + ";";
				// ROWNUM=1 takes the place of TOP 1 for the same single-division lookup.
				sSQL="SELECT MEDIC_NAME, MEDIC_DIVISION, MEDIC_DEGREE, MEDIC_DEPARTMENT, MEDIC_GROUP FROM MEDIC_BASE " + 
					"WHERE (MEDIC_DIVISION IS NOT NULL) AND (MEDIC_DIVISION=(SELECT MEDIC_DIVISION FROM MEDIC_BASE WHERE ROWNUM=1 AND MEDIC_NAME='" + EscapeSqlText(UserTitle) + "'))";
			}
			else if (DatabaseVersion=="SYBASE"){
				sConn="PROVIDER=ASEOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
				// Sybase stores the division in #temp, selects the doctors by it and drops the
				// table, all in one batch.
				sSQL="SELECT TOP 1 MEDIC_DIVISION INTO #temp FROM MEDIC_BASE WHERE ((MEDIC_DIVISION IS NOT NULL) AND (MEDIC_DIVISION<>'') AND MEDIC_NAME='" + 
					EscapeSqlText(UserTitle) + "') SELECT MEDIC_NAME, MEDIC_DIVISION, MEDIC_DEGREE, MEDIC_DEPARTMENT, MEDIC_GROUP FROM MEDIC_BASE WHERE" + 
					"  (MEDIC_DIVISION=(SELECT MEDIC_DIVISION FROM #temp))" +
					" DROP TABLE #temp";
				sSQL=SetSybaseTextSize(sSQL);
			}
			OleDbConnection adoConn=null;
			OleDbCommand adoCmd = null;
			// Failing to build the connection or command returns 1; failing to open or fill
			// returns 2.
			try{
				adoConn = new OleDbConnection(sConn);
				adoCmd = new OleDbCommand(sSQL,adoConn);
			}
			catch{
				if (adoCmd!=null)
					adoCmd.Dispose();
				if (adoConn!=null){
					adoConn.Close();
					adoConn.Dispose();
				}
				return 1;
			}
			//以下数据库操作
			try{
				OleDbDataAdapter dbAdpt = new OleDbDataAdapter();
				dbAdpt.SelectCommand=adoCmd;
				if (adoConn.State==ConnectionState.Closed)
					adoConn.Open();
				dbAdpt.Fill(DepartmentUsersTable);
				if (adoCmd!=null)
					adoCmd.Dispose();
				adoConn.Close();
				adoConn.Dispose();
			}
			catch{
				if (adoCmd!=null)
					adoCmd.Dispose();
				adoConn.Close();
				adoConn.Dispose();
				return 2;
			}
			// An empty result returns 0 with an empty user list and department name.
			if (DepartmentUsersTable==null || DepartmentUsersTable.Rows.Count==0 || DepartmentUsersTable.Columns.Count<=0)
				return 0;
			for (int index=0;index<DepartmentUsersTable.Rows.Count;index++){
				// The comparison uses the trimmed name. If several rows carry the user's name, the
				// last one sets the outputs.
				if (DepartmentUsersTable.Rows[index][0].ToString().Trim()==UserTitle){
					ReturnDepartmentName=DepartmentUsersTable.Rows[index][1].ToString().Trim();
					ReturnDoctorDegree=DepartmentUsersTable.Rows[index][2].ToString().Trim();
					ReturnDepartment=DepartmentUsersTable.Rows[index][3].ToString().Trim();
					ReturnGroup=DepartmentUsersTable.Rows[index][4].ToString().Trim();
				}
				// Names are joined with commas in row order, e.g. rows "A" and "B" give "A,B".
				ReturnDepartmentUsers+=((ReturnDepartmentUsers=="")?DepartmentUsersTable.Rows[index][0].ToString().Trim():","+DepartmentUsersTable.Rows[index][0].ToString().Trim());
			}
			#endregion
			#region 关闭连接返回值

				return 0;
			#endregion
		}
		#endregion

		#region 签名核实
		/// <summary>
		/// 该方法检测当前签名用户是否可以使用，检测方法如下：
		/// （1）用户名存在并且对象基本id不存在（此时会提示签名改变，可重输用户名）；（有效）
		/// （2）用户名存在并且对象基本id存在（有效）；
		/// （3）用户名存在新旧密码对比（有效）；
		/// （4）用户名不存在，签名级别是病历签发；
		/// （5）对象id存在用户名不存在；
		/// （6）用户名存在，并且读取记录两条，签名级别不对（有效）；
		/// </summary>
		/// <param name="CurrentUsername">×当前中间件#mwCurrentUserName.Value</param>
		/// <param name="CurrentPassword">×当前中间件#mwCurrentPassword.Value</param>
		/// <param name="CurrentRealName">×当前中间件#mwCurrentRealName.Value</param>
		/// <param name="CurrentUMID">×当前中间件#mwCurrentUMID.Value</param>
		/// <param name="BasicID">√当前中间件#VID</param>
		/// <param name="AllowHimself">√当签发老病历时允许自己签发</param>
		[SoapHeader("secureCtx")]
		[WebMethod] public int SignatureTest(
			#region 参数
			string CurrentUsername, string CurrentPassword, ref string CurrentRealName, ref string CurrentUMID, string BasicID, bool AllowHimself
			#endregion
			){

			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
			#region 检测并打开数据库

			int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
				if (iTemp!=0)
					return iTemp;
			#endregion	
			#region 数据操作

			string CurrentSignDegree="";
			string OldSignDegree="";
			int CurrentRank=0;
			int OldRank=0;
			DataTable DoctorTable=new DataTable();
			string sConn="";
			string sSQL="";
			// Rows come back for the signer (name with matching password, or with empty or NULL
			// password when none is given) and for the record owner found by BasicID.
			if (CurrentPassword==""){
				sSQL="SELECT UMID, USERNAME, PASSWORD, MEDIC_NAME, MEDIC_DEGREE FROM MEDIC_BASE WHERE " +
					"(USERNAME='" + EscapeSqlText(CurrentUsername) + "' AND (PASSWORD='' OR PASSWORD IS NULL)) OR (UMID='" + EscapeSqlText(BasicID) + "')";
			}
			else{
				sSQL="SELECT UMID, USERNAME, PASSWORD, MEDIC_NAME, MEDIC_DEGREE FROM MEDIC_BASE WHERE " +
					"(USERNAME='" + EscapeSqlText(CurrentUsername) + "' AND PASSWORD='" + EscapeSqlText(CurrentPassword) + "') OR (UMID='" + EscapeSqlText(BasicID) + "')";
			}
			//根据数据库的类型建立连接字符串
			if (DatabaseVersion=="SQL_SERVER"){
				sConn="PROVIDER=SQLOLEDB;Data Source=" + DatabaseServerName + 
					"; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
			}
			else if (DatabaseVersion=="ORACLE"){
				sConn="Provider=OraOLEDB.Oracle.1;User ID=" + DatabaseUserName + 
					";Data Source=" + DatabaseServerName + ";Password=" + DatabasePassword + ";";
			}
			else if (DatabaseVersion=="SYBASE"){
				sConn="PROVIDER=ASEOLEDB;Data Source=" + DatabaseServerName + "; Initial Catalog=" + strDb + ";User ID=" + DatabaseUserName + ";Password=" + DatabasePassword + ";";
			}
			OleDbConnection adoConn=null;
			OleDbCommand adoCmd = null;
			try{
				adoConn = new OleDbConnection(sConn);
				adoCmd = new OleDbCommand(sSQL,adoConn);
			}
			catch{
				if (adoCmd!=null)
					adoCmd.Dispose();
				if (adoConn!=null){
					adoConn.Close();
					adoConn.Dispose();
				}
				return 1;
			}
			//以下数据库操作
			try{
				OleDbDataAdapter dbAdpt = new OleDbDataAdapter();
				dbAdpt.SelectCommand=adoCmd;
				if (adoConn.State==ConnectionState.Closed)
					adoConn.Open();
				dbAdpt.Fill(DoctorTable);
				if (adoCmd!=null)
					adoCmd.Dispose();
				adoConn.Close();
				adoConn.Dispose();
			}
			catch{
				if (adoCmd!=null)
					adoCmd.Dispose();
				adoConn.Close();
				adoConn.Dispose();
				return 2;
			}
			//签名核实
			if (DoctorTable==null)
				return 10;
			// When AllowHimself is set, one row whose name and password both match is accepted as
			// the signer, and the method returns 0 without a rank check.
			if (AllowHimself==true){
				//等于1，签发旧病历时，在同一部计算机上联机操作者可以相同
				//这一行须是用户名和密码都符合的签名者，只由BasicID查到的行不算
				if (DoctorTable.Rows.Count==1 && DoctorTable.Rows[0]["USERNAME"].ToString().Trim()==CurrentUsername && DoctorTable.Rows[0]["PASSWORD"].ToString()==CurrentPassword){
					// A NULL PASSWORD reads as "", so it matches an empty CurrentPassword in the
					// test above.
					if (DoctorTable.Rows[0]["MEDIC_DEGREE"]!=null)
						CurrentSignDegree=DoctorTable.Rows[0]["MEDIC_DEGREE"].ToString().Trim();
					//返回名字和确切UM编码
					if (DoctorTable.Rows[0]["UMID"]!=null)
						CurrentUMID=DoctorTable.Rows[0]["UMID"].ToString().Trim();
					if (DoctorTable.Rows[0]["MEDIC_NAME"]!=null)
						CurrentRealName=DoctorTable.Rows[0]["MEDIC_NAME"].ToString().Trim();
					return 0;
				}
				else if (DoctorTable.Rows.Count!=2)
					return 10;
			}
			else{
				// Otherwise exactly two rows are needed, the signer and the owner; zero, one or
				// three or more rows give 10.
				if (DoctorTable.Rows.Count!=2)//提示又只读错误！
					return 10;
			}
			// The row whose trimmed USERNAME equals the given name is taken as the signer, and the
			// other row gives the owner's degree.
			if (DoctorTable.Rows[0]["USERNAME"].ToString().Trim()==CurrentUsername)
			{
				if (DoctorTable.Rows[0]["MEDIC_DEGREE"]!=null)
					CurrentSignDegree=DoctorTable.Rows[0]["MEDIC_DEGREE"].ToString().Trim();
				//返回名字和确切UM编码
				if (DoctorTable.Rows[0]["UMID"]!=null)
					CurrentUMID=DoctorTable.Rows[0]["UMID"].ToString().Trim();
				if (DoctorTable.Rows[0]["MEDIC_NAME"]!=null)
					CurrentRealName=DoctorTable.Rows[0]["MEDIC_NAME"].ToString().Trim();

				if (DoctorTable.Rows[1]["MEDIC_DEGREE"]!=null)
					OldSignDegree=DoctorTable.Rows[1]["MEDIC_DEGREE"].ToString().Trim();
			}
			else
			{
				if (DoctorTable.Rows[1]["MEDIC_DEGREE"]!=null)
					CurrentSignDegree=DoctorTable.Rows[1]["MEDIC_DEGREE"].ToString().Trim();
				//返回名字和确切UM编码
				if (DoctorTable.Rows[1]["UMID"]!=null)
					CurrentUMID=DoctorTable.Rows[1]["UMID"].ToString().Trim();
				if (DoctorTable.Rows[1]["MEDIC_NAME"]!=null)
					CurrentRealName=DoctorTable.Rows[1]["MEDIC_NAME"].ToString().Trim();

				if (DoctorTable.Rows[0]["MEDIC_DEGREE"]!=null)
					OldSignDegree=DoctorTable.Rows[0]["MEDIC_DEGREE"].ToString().Trim();
			}
			// When the owner has no degree, no rank is required and the result is 0.
			if (OldSignDegree=="")
				return 0;
			// A signer without a degree cannot sign over an owner who has one, so the result is 6.
			if (CurrentSignDegree=="")
				return 6;
			// Both degrees are turned into comparable ranks by RankValuating.
			CurrentRank=RankValuating(CurrentSignDegree);
			OldRank=RankValuating(OldSignDegree);
			//0:成功，1:连库失败，2:读取数据失败，10:对象只读错误，6:签名级别不够
			
			if (AllowHimself==true){
				// Equal rank is enough here, e.g. signer 3 and owner 3 pass, while signer 2 and
				// owner 3 give 6.
				if (CurrentRank<OldRank)
					return 6;
			}
			else{
				// Without AllowHimself the signer must rank strictly higher, so signer 3 and owner
				// 3 give 6.
				if (CurrentRank<=OldRank)
					return 6;
			}
			#endregion
			#region 关闭连接返回值

				return 0;
			#endregion
		}
		#endregion
		#region 指定TYPE字段
		/// <summary>
		/// 按唯一索引和表名覆盖点名的TYPE字段的值。
		/// </summary>
		[SoapHeader("secureCtx")]
		[WebMethod] public int UpdateTypeField(
			#region 参数
			string DivisionDepartment, string DDUHID, string DDValidated, string TableName
			#endregion
			){
			
			string DatabaseServerName="";
			string DatabaseUserName="";
			string DatabasePassword="";
				#region 检测并打开数据库

				int iTemp = InnerLogin(ref DatabaseServerName, ref DatabaseUserName, ref DatabasePassword);
					if (iTemp!=0)
						return iTemp;
				#endregion	
				#region 数据操作

				// An invalid table name returns 2 before any SQL is built.
				if (!IsPlainTableName(TableName))
					return 2;
				string sSQL="";
				DataSet adoRst = new DataSet();
				if (DatabaseVersion=="SQL_SERVER"){
					// SQL Server and Sybase compare DATE_VALIDATED with the text as given and
					// leave its reading to the server.
					sSQL="UPDATE " + TableName + " SET TYPE='" + EscapeSqlText(DivisionDepartment) + "' WHERE UHID='" +
						EscapeSqlText(DDUHID) + "' AND DATE_VALIDATED='" + EscapeSqlText(DDValidated) + "'";
				}
				else if (DatabaseVersion=="ORACLE"){
					// Oracle parses the text with TO_DATE, so DDValidated must use the YYYY-MM-DD
					// HH24:MI:SS form.
					sSQL="UPDATE " + TableName + " SET TYPE='" + EscapeSqlText(DivisionDepartment) +
						"' WHERE UHID='" + EscapeSqlText(DDUHID) + "' AND DATE_VALIDATED=TO_DATE('" +	EscapeSqlText(DDValidated) + "', 'YYYY-MM-DD HH24:MI:SS')";
				}
				else if (DatabaseVersion=="SYBASE"){
					sSQL="UPDATE " + TableName + " SET TYPE='" + EscapeSqlText(DivisionDepartment) + "' WHERE UHID='" +
						EscapeSqlText(DDUHID) + "' AND DATE_VALIDATED='" + EscapeSqlText(DDValidated) + "'";
				}
				// CommonSql runs the update and its status is returned. With any other
				// DatabaseVersion, sSQL is still empty when passed on.
				return CommonSql(sSQL, ref adoRst);
				#endregion
		}
		#endregion
		#endregion

		#region SQL文本处理
		/// <summary>
		/// 将文本中的单引号加倍，使其可以安全地放入SQL字符串常量中。
		/// </summary>
		private static string EscapeSqlText(string Value){
			// Null becomes an empty string, so callers can concatenate the result directly.
			if (Value==null)
				return "";
			// Only single quotes are doubled, e.g. it's becomes it''s, so the result is meant for
			// use inside a single-quoted SQL literal.
			return Value.Replace("'", "''");
		}

		/// <summary>
		/// 检测表名只由字母、数字、下划线和点组成。
		/// </summary>
		private static bool IsPlainTableName(string Name){
			// Null or empty names are rejected, so no query is built with a missing table name.
			if (Name==null || Name=="")
				return false;
			// char.IsLetterOrDigit accepts Unicode letters, including Chinese characters. The dot
			// lets schema-qualified names like dbo.T pass, while spaces, quotes and semicolons
			// fail.
			foreach (char Letter in Name){
				if (!char.IsLetterOrDigit(Letter) && Letter!='_' && Letter!='.')
					return false;
			}
			// The name is accepted only when every character passed the test, e.g. REC_X1 passes
			// and REC X1 fails.
			return true;
		}
		#endregion
	}
}

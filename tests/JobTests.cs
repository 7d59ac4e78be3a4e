/*
 * Calls each web method of DataService as a client would, against the database that the base class
 * rebuilds before every test. Most tests go through Licensed(), which passes the licence check and
 * sends the header of a seeded user. Each test asserts the returned integer code, which is 0 for
 * success in most jobs, and then reads the effect back through Scalar or from the ref outputs.
 * Many tests first save with SaveHospital, SaveExtensive or SavePath, so the later call finds a
 * yearly table such as HOSPITAL_2026 or a saved path.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace GlobalService.Tests
{
	/// <summary>One test for each WebMethod, called as a client calls it.</summary>
	public class JobTests : ServiceTest
	{
		[Fact]
		public void HelloWorld_answers_the_database_version_of_the_settings()
		{
			// HelloWorld returns the Database.Version attribute written into ServiceOptions.xml. A
			// plain instance with no SOAP header is enough for it.
			Settings("Database.Version", "SYBASE");
			Assert.Equal("SYBASE", new DataService().HelloWorld());
		}

		[Fact]
		public void MyLogin_accepts_the_coded_password_of_the_user()
		{
			// Joker is the fixed phrase MyLogin expects, and doctor/secret matches the coded
			// password seeded for U1.
			Assert.Equal(0, Licensed().MyLogin(Joker));
		}

		[Fact]
		public void UserRealName_answers_the_medic_name_or_nothing()
		{
			Assert.Equal("张医生", new DataService().UserRealName("doctor"));
			// An unknown user name gives an empty string, not null.
			Assert.Equal("", new DataService().UserRealName("nobody"));
		}

		[Fact]
		public void GetEmpInfo_returns_the_row_of_the_user()
		{
			DataSet info = new DataSet();
			// The DataSet comes back through the ref argument, holding a table named 员工信息 with
			// only the caller's row.
			Assert.Equal(0, Licensed().GetEmpInfo("doctor", "secret", ref info));
			DataTable table = info.Tables["员工信息"];
			Assert.Equal(1, table.Rows.Count);
			Assert.Equal("张医生", table.Rows[0]["MEDIC_NAME"]);
		}

		[Fact]
		public void UpdateEmp_changes_the_four_rights()
		{
			Assert.Equal(0, Licensed().UpdateEmp("U1", "设置", "工具", "疗效", "助手"));
			// The four arguments land, in order, in MEDIC_SETTINGS, MEDIC_TOOLS, MEDIC_CURES and
			// MEDIC_ASSISTANT of U1, and the || joins check all four in one query.
			Assert.Equal("设置|工具|疗效|助手", Scalar("SELECT MEDIC_SETTINGS || '|' || MEDIC_TOOLS || '|' || MEDIC_CURES || '|' || MEDIC_ASSISTANT FROM MEDIC_BASE WHERE UMID = 'U1'"));
		}

		[Fact]
		public void GetPatientBaseInfo_returns_the_patient_under_the_captions()
		{
			// The patient is inserted directly because GetPatientBaseInfo only searches. The five
			// arguments match this row, and the columns come back under captions such as 病人编号 for
			// UHID.
			Execute("INSERT INTO PATIENT_BASE (HOSP_ID, UHID, PNAME, SEX, BIRTHDAY, NATION, NATIVE) VALUES ('H1', 'P001', '赵六', '男', '1980-01-01', '汉', '北京')");
			DataSet info = new DataSet();
			Assert.Equal(0, Licensed().GetPatientBaseInfo("赵六", "男", "1980-01-01", "汉", "北京", ref info));
			DataRow patient = info.Tables["病人基本信息"].Rows[0];
			Assert.Equal("P001", patient["病人编号"]);
			Assert.Equal("赵六", patient["姓名"]);
		}

		[Fact]
		public void GetAllFileName_lists_the_configure_files()
		{
			Directory.CreateDirectory(ConfigureFiles);
			// The listed name is the file name without its .xml extension.
			File.WriteAllText(Path.Combine(ConfigureFiles, "病历.xml"), "<x/>");
			ArrayList names = null;
			Assert.Equal(0, Licensed().GetAllFileName(ref names));
			Assert.Equal(new object[] { "病历" }, names.ToArray());
		}

		[Fact]
		public void SaveMedicalRecord_creates_the_yearly_table_and_stores_the_form()
		{
			// The titles' kind Hospital and the year 2026 of Validated make the first save create
			// HOSPITAL_2026. The form is stored as UTF-16 bytes, so Encoding.Unicode reads it
			// back.
			Assert.Equal(0, SaveHospital(Licensed()));
			Assert.Equal(Html, Encoding.Unicode.GetString((byte[])Scalar("SELECT FORM FROM HOSPITAL_2026 WHERE UHID = 'P001' AND DATE_VALIDATED = ?", Validated)));
		}

		[Fact]
		public void HISRecordSupport_reads_the_saved_form_back()
		{
			SaveHospital(Licensed());
			string record = null;
			// H001 and I001 are the last two ids that SaveHospital put into the id list of the
			// titles. The kind is written in upper case here, and the year is given as text.
			Assert.Equal(0, Licensed().HISRecordSupport("H001", "I001", "HOSPITAL", "2026", ref record));
			Assert.Equal(Html, record);
		}

		[Fact]
		public void GetSameRecord_finds_a_record_with_the_same_ids()
		{
			SaveHospital(Licensed());
			// A match answers 11 and no match answers 0. The id string keeps the saved layout but
			// drops its trailing comma.
			Assert.Equal(11, Licensed().GetSameRecord("0,0,0,0,H001,I001", "HOSPITAL_2026"));
			Assert.Equal(0, Licensed().GetSameRecord("0,0,0,0,H002,I002", "HOSPITAL_2026"));
		}

		[Fact]
		public void DrugStorageUpdate_marks_the_drugs_and_counts_down_the_stock()
		{
			// drugs.db is made in the base directory, which the DrugStorage connection string
			// names as its Data Source. In the setting's SQL, ?0 takes the table 药品库存 and ?1 takes
			// the code prefix D.
			ExecuteOn("drugs.db", "DROP TABLE IF EXISTS 药品库存; CREATE TABLE 药品库存 (代码 varchar(20), 库存 int); INSERT INTO 药品库存 VALUES ('D1', 5)");
			Settings("DrugStorage.Checking", "TRUE", "DrugStorage.ConnectionString", "Provider=SQLOLEDB;Data Source=drugs.db",
				"DrugStorage.SQL", "SELECT 代码, 库存 FROM ?0 WHERE 代码 LIKE '?1%'");
			string drugs = "<DRUGS><TABPAGE>" +
				"<NAMED TotalDosage=\"3\"><Result>?</Result><Code>D1</Code></NAMED>" +
				"<NAMED TotalDosage=\"3\"><Result /><Code>D1</Code></NAMED>" +
				"<ITEM TotalDosage=\"1\"><SUBITEM><Result /><Code>D9</Code></SUBITEM></ITEM>" +
				"</TABPAGE></DRUGS>";
			Assert.Equal(0, Licensed().DrugStorageUpdate(ref drugs, "药品库存", "D"));
			XmlDocument marked = new XmlDocument();
			marked.LoadXml(drugs);
			XmlNodeList results = marked.SelectNodes("//Result");
			// D1 starts with 5 in stock. The first NAMED takes 3 and its Result, which was ?, is
			// cleared. The second needs 3 of the 2 left and gets 库存不足. D9 has no stock row and
			// gets 无库存. The results are read in document order.
			Assert.Equal("", results[0].InnerText);
			Assert.Equal("库存不足", results[1].InnerText);
			Assert.Equal("无库存", results[2].InnerText);
		}

		[Fact]
		public void UpdatePrintFormat_writes_the_format()
		{
			Execute("INSERT INTO PRINT_FORMAT (NAME, FORMAT) VALUES ('处方', '<PRINT/>')");
			Assert.Equal(0, Licensed().UpdatePrintFormat("<PRINT Name='全局'/>"));
			// The Name attribute of the PRINT element picks the row, so 全局 gets the whole format
			// text and the 处方 row keeps its own.
			Assert.Equal("<PRINT Name='全局'/>", Scalar("SELECT FORMAT FROM PRINT_FORMAT WHERE NAME = '全局'"));
			Assert.Equal("<PRINT/>", Scalar("SELECT FORMAT FROM PRINT_FORMAT WHERE NAME = '处方'"));
		}

		[Fact]
		public void GetDepartmentDoctors_lists_the_doctors_of_the_users_division()
		{
			string users = null, division = null, degree = null, department = null, group = null;
			Assert.Equal(0, Licensed().GetDepartmentDoctors("张医生", ref users, ref division, ref degree, ref department, ref group));
			// Only users of the caller's division 内科 are listed, so resident of 外科 is left out.
			// The other refs take the caller's own division, degree, department and group.
			Assert.Equal("张医生,李主任", users);
			Assert.Equal("内科|主治医师|内科一病区|一组", division + "|" + degree + "|" + department + "|" + group);
		}

		[Fact]
		public void SignatureTest_lets_a_higher_rank_sign_over_a_lower()
		{
			string realName = null, umid = null;
			// chief, a 主任医师, outranks U1's 主治医师, so the signature is accepted and the refs carry
			// the signer's real name and UMID U2. The password goes in already coded.
			Assert.Equal(0, Licensed().SignatureTest("chief", Coded("chief"), ref realName, ref umid, "U1", false));
			Assert.Equal("李主任", realName);
			Assert.Equal("U2", umid);
			// Signing an old record takes the signer's own password, whoever BasicID names.
			Assert.Equal(10, Licensed().SignatureTest("doctor", Coded("wrong"), ref realName, ref umid, "U2", true));
			Assert.Equal(10, Licensed().SignatureTest("doctor", Coded("wrong"), ref realName, ref umid, "U1", true));
		}

		[Fact]
		public void UpdateTypeField_sets_the_type_of_the_record()
		{
			SaveHospital(Licensed());
			// The record is found by UHID and DATE_VALIDATED in the named table, and its TYPE
			// column is written.
			Assert.Equal(0, Licensed().UpdateTypeField("心内科", "P001", Validated, "HOSPITAL_2026"));
			Assert.Equal("心内科", Scalar("SELECT TYPE FROM HOSPITAL_2026 WHERE UHID = 'P001'"));
		}

		[Fact]
		public void ReplaceShareUser_takes_one_user_out_of_the_sharers()
		{
			SaveHospital(Licensed());
			// The sharers are set directly. Removing bob must leave bobby, so only the whole name
			// bob goes out, along with one of its commas.
			Execute("UPDATE HOSPITAL_2026 SET SHARE = 'amy,bob,cat,bobby'");
			Assert.Equal(0, Licensed().ReplaceShareUser("HOSPITAL_2026", "P001", Validated, "bob"));
			Assert.Equal("amy,cat,bobby", Scalar("SELECT SHARE FROM HOSPITAL_2026 WHERE UHID = 'P001'"));
		}

		[Fact]
		public void GetOuterDriverResult_Linys_runs_the_drivers_sql_with_the_keywords()
		{
			// outer.db holds the table that the driver's SQL reads, and the multi-row VALUES fills
			// both rows in one statement.
			ExecuteOn("outer.db", "DROP TABLE IF EXISTS LAB; CREATE TABLE LAB (KIND varchar(20), CODE varchar(20), NAME varchar(50)); " +
				"INSERT INTO LAB VALUES ('血常规', 'C1', '白细胞'), ('血常规', 'C2', '红细胞')");
			XmlDocument driver = new XmlDocument();
			driver.LoadXml("<Driver><Segment Name=\"连接串\">Provider=SQLOLEDB;Data Source=outer.db</Segment>" +
				"<Segment Name=\"服务器类型\">SQL_SERVER</Segment>" +
				"<Segment Name=\"检验\" Type=\"sql\"><Item Name=\"SQL\">SELECT NAME FROM LAB WHERE CODE = ? AND KIND = ?</Item><Item Name=\"参数\">{1},{0}</Item></Segment></Driver>");
			DataSet result = new DataSet();
			// The keywords split at |, so {0} is 血常规 and {1} is C1. The 参数 item {1},{0} orders
			// them as the SQL's ? marks need, CODE first then KIND, and the rows come back in a
			// table named Result.
			Assert.Equal(0, Licensed().GetOuterDriverResult_Linys(driver.DocumentElement, "检验", "血常规|C1", ref result));
			Assert.Equal("白细胞", result.Tables["Result"].Rows[0]["NAME"]);
		}

		[Fact]
		public void CancelRecord_moves_the_record_into_the_cancelled_table()
		{
			SaveHospital(Licensed());
			// A record that can't leave its table is not copied either.
			Execute("CREATE TRIGGER KEEP BEFORE DELETE ON HOSPITAL_2026 BEGIN SELECT RAISE(ABORT, 'kept'); END");
			// The trigger aborts the delete, so CancelRecord answers 2 and the row copied into
			// HOSPITAL_CANCELED is not kept either.
			Assert.Equal(2, Licensed().CancelRecord("P001", Validated, "HOSPITAL"));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM HOSPITAL_CANCELED"));
			Execute("DROP TRIGGER KEEP");
			// With the trigger gone, the row leaves HOSPITAL_2026 and one row sits in
			// HOSPITAL_CANCELED. The kind is in upper case here, unlike the titles of
			// SaveMedicalRecord.
			Assert.Equal(0, Licensed().CancelRecord("P001", Validated, "HOSPITAL"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM HOSPITAL_CANCELED WHERE UHID = 'P001'"));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM HOSPITAL_2026"));
		}

		[Fact]
		public void CancelRecordList_lists_the_cancelled_records()
		{
			SaveHospital(Licensed());
			Licensed().CancelRecord("P001", Validated, "HOSPITAL");
			DataSet cancelled = null;
			// The cancelled rows of the kind come back in the first table of the DataSet.
			Assert.Equal(0, Licensed().CancelRecordList("HOSPITAL", ref cancelled));
			Assert.Equal("P001", cancelled.Tables[0].Rows[0]["UHID"]);
		}

		[Fact]
		public void CancelRecordRestore_moves_the_record_back()
		{
			SaveHospital(Licensed());
			Licensed().CancelRecord("P001", Validated, "HOSPITAL");
			// Restore is the reverse move: the row returns to the yearly table given by Validated,
			// and the cancelled table is left empty.
			Assert.Equal(0, Licensed().CancelRecordRestore("P001", Validated, "HOSPITAL"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM HOSPITAL_2026 WHERE UHID = 'P001'"));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM HOSPITAL_CANCELED"));
		}

		[Fact]
		public void CancelRecordList_and_CancelRecordRestore_take_nurse_records()
		{
			SaveHospital(Licensed());
			// CREATE TABLE AS gives the nurse table the hospital table's columns and its P001 row,
			// so the nurse kind has a record to cancel.
			Execute("CREATE TABLE Nurse_2026 AS SELECT * FROM HOSPITAL_2026");
			Assert.Equal(0, Licensed().CancelRecord("P001", Validated, "NURSE"));
			DataSet cancelled = null;
			Assert.Equal(0, Licensed().CancelRecordList("NURSE", ref cancelled));
			Assert.Equal("P001", cancelled.Tables[0].Rows[0]["UHID"]);
			Assert.Equal(0, Licensed().CancelRecordRestore("P001", Validated, "NURSE"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Nurse_2026 WHERE UHID = 'P001'"));
		}

		[Fact]
		public void SaveExtensive_creates_the_yearly_table_and_stores_the_form()
		{
			// The first save creates EXTENSIVE_2026. The ordinal A01 joins the genre A with 01,
			// and the form is stored as text.
			Assert.Equal(0, SaveExtensive(Licensed(), "<FORM>评估</FORM>", Validated));
			Assert.Equal("<FORM>评估</FORM>", Scalar("SELECT FORM FROM EXTENSIVE_2026 WHERE UHID = 'P001' AND ORDINAL = 'A01'"));
		}

		[Fact]
		public void GetExtensiveExist_finds_a_form_by_its_genre()
		{
			SaveExtensive(Licensed(), "<FORM>评估</FORM>", Validated);
			// Genre A matches the saved A01 and answers 10. Another genre or another validated
			// time answers 0.
			Assert.Equal(10, Licensed().GetExtensiveExist("P001", Validated, "A"));
			Assert.Equal(0, Licensed().GetExtensiveExist("P001", Validated, "B"));
			Assert.Equal(0, Licensed().GetExtensiveExist("P001", "2026-03-02 09:00:00", "A"));
		}

		[Fact]
		public void GetExtensiveView_lists_the_saved_ordinals()
		{
			SaveExtensive(Licensed(), "<FORM>评估</FORM>", Validated);
			DataSet view = null;
			Assert.Equal(0, Licensed().GetExtensiveView("P001", Validated, ref view));
			Assert.Equal("A01", view.Tables[0].Rows[0]["ORDINAL"]);
			// The view comes back as two tables, with the ordinals in the first. For a time with
			// nothing saved, that first table is present but empty.
			Assert.Equal(2, view.Tables.Count);
			Assert.Equal(0, Licensed().GetExtensiveView("P001", "2026-03-02 09:00:00", ref view));
			Assert.Equal(0, view.Tables[0].Rows.Count);
		}

		[Fact]
		public void SavePaths_stores_the_path_online()
		{
			Assert.Equal(0, SavePath(Licensed()));
			// The path's ids are stored with their bounding commas, as ,42,.
			Assert.Equal("路径A", Scalar("SELECT ORDINAL FROM CLINICAL_ONLINE WHERE UHID = 'P001' AND IDS = ',42,'"));
			// A path whose name begins another's is saved beside it.
			Assert.Equal(0, SavePath(Licensed(), "路径"));
			// Both ordinals are kept, and group_concat over the ordered subquery gives 路径,路径A.
			Assert.Equal("路径,路径A", Scalar("SELECT group_concat(ORDINAL) FROM (SELECT ORDINAL FROM CLINICAL_ONLINE ORDER BY ORDINAL)"));
			// A register time that is not a date makes SavePaths answer 2.
			Assert.Equal(2, SavePath(Licensed(), "路径A", "not a date"));
		}

		[Fact]
		public void PathsInit_opens_the_saved_path()
		{
			SavePath(Licensed());
			// PathsInit hands VARIATION_TMP back as the resean node, so the column is given XML
			// here.
			Execute("UPDATE CLINICAL_ONLINE SET VARIATION_TMP = '<Variation Type=\"变异\"/>'");
			string uhid = "", validated = "", pathName = null, createDate = null;
			XmlNode ruler = null, depot = null, resean = null;
			// A path found for ids 42 from 2026-03-01 answers 1. The ruler comes from the saved
			// context and the depot from the last title. The validated time is compared as
			// DateTime because the returned text may be formatted differently.
			Assert.Equal(1, Licensed().PathsInit("42", "2026-03-01", ref uhid, ref validated, ref pathName, ref createDate, ref ruler, ref depot, ref resean));
			Assert.Equal("路径A", pathName);
			Assert.Equal("P001", uhid);
			Assert.Equal(DateTime.Parse(Validated), DateTime.Parse(validated));
			Assert.Equal("变异", resean.Attributes["Type"].Value);
			Assert.Equal("入院", ruler.SelectSingleNode("Step/@Name").Value);
			Assert.Equal("D1", depot.SelectSingleNode("Drug/@Code").Value);
		}

		[Fact]
		public void PathsValidated_hands_back_a_copy_of_the_context()
		{
			XmlDocument context = new XmlDocument();
			context.LoadXml("<ClinicalPaths><Step Name=\"入院\"/></ClinicalPaths>");
			XmlNode copy = null;
			// A null second argument is accepted, and the answer is 1 with a copy whose outer XML
			// equals the context.
			Assert.Equal(1, Licensed().PathsValidated(context.DocumentElement, null, ref copy));
			Assert.Equal(context.DocumentElement.OuterXml, copy.OuterXml);
		}

		[Fact]
		public void PathsSaveAdvice_stores_the_advice_row()
		{
			SavePath(Licensed());
			// The IDS, DATEREG, CODE and NAME attributes of Advice land in the columns of the same
			// names in CLINICAL_ADVICE, for the patient and validated time.
			Assert.Equal(0, Licensed().PathsSaveAdvice("P001", Validated, "路径A", "2026-03-01", "<Advice IDS=\"42\" DATEREG=\"2026-03-01\" CODE=\"A01\" NAME=\"阿司匹林\"/>"));
			Assert.Equal("42|2026-03-01|A01|阿司匹林", Scalar("SELECT IDS || '|' || DATEREG || '|' || CODE || '|' || NAME FROM CLINICAL_ADVICE WHERE UHID = 'P001' AND DATE_VALIDATED = ?", Validated));
		}

		[Fact]
		public void PathsSaveResean_sets_the_reason_of_the_advice()
		{
			SavePath(Licensed());
			Licensed().PathsSaveAdvice("P001", Validated, "路径A", "2026-03-01", "<Advice IDS=\"42\" DATEREG=\"2026-03-01\" CODE=\"A01\" NAME=\"阿司匹林\"/>");
			// Setting the reason of the saved advice answers 1 and writes RESEANTYPE and RESEAN.
			// An empty advice text answers 0.
			Assert.Equal(1, Licensed().PathsSaveResean("P001", Validated, "路径A", "2026-03-01", "<Advice RESEANTYPE=\"变异\" RESEAN=\"病情变化\"/>"));
			Assert.Equal("变异|病情变化", Scalar("SELECT RESEANTYPE || '|' || RESEAN FROM CLINICAL_ADVICE WHERE UHID = 'P001'"));
			Assert.Equal(0, Licensed().PathsSaveResean("P001", Validated, "路径A", "2026-03-01", ""));
		}
	}
}

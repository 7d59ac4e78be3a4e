/*
 * Checks the refusals and side branches that the jobs rest on: the licence gate, the login codes,
 * the options read from settings, input checks and the ranking of degrees in signatures. Each test
 * changes settings or seeded rows, then compares the returned integer code. Where a refusal must
 * leave data alone, it also reads the database back.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using Xunit;

namespace GlobalService.Tests
{
	/// <summary>The rules, branches and error codes that the jobs rest on.</summary>
	public class RuleTests : ServiceTest
	{
		[Fact]
		public void Without_the_licence_every_login_answers_8()
		{
			// A plain instance never gets KeySuccessful set and the protection key refuses, so
			// both MyLogin and a job answer 8. The PRINT_FORMAT row keeps its empty FORMAT.
			DataService service = new DataService();
			service.secureCtx = new SecurityContext { userId = "doctor", password = "secret" };
			Assert.Equal(8, service.MyLogin(Joker));
			Assert.Equal(8, service.UpdatePrintFormat("<PRINT/>"));
			Assert.Equal("", Scalar("SELECT FORMAT FROM PRINT_FORMAT"));
		}

		[Fact]
		public void MyLogin_answers_10_for_a_wrong_joker_or_password_and_13_for_an_unknown_user()
		{
			Assert.Equal(10, Licensed().MyLogin("no joke"));
			Assert.Equal(10, Licensed("doctor", "wrong").MyLogin(Joker));
			Assert.Equal(13, Licensed("nobody", "secret").MyLogin(Joker));
		}

		[Fact]
		public void MyLogin_locks_a_listed_division_within_the_interval()
		{
			Settings("LogIn.LockInterval", "30", "LogIn.UniqueClient", "", "LogIn.UniqueClientDivisions", "内科,儿科");
			// Every user's MEDIC_DUTY is set to five minutes ago, inside the 30-minute interval.
			// doctor of 内科, a listed division, gets 12, while resident of 外科, which is not listed,
			// still logs in.
			Execute("UPDATE MEDIC_BASE SET MEDIC_DUTY = ?", DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"));
			Assert.Equal(12, Licensed().MyLogin(Joker));
			Assert.Equal(0, Licensed("resident", "resident").MyLogin(Joker));
		}

		[Fact]
		public void MyLogin_takes_plain_passwords_when_they_are_readable()
		{
			Settings("Security.PasswordReadable", "TRUE");
			// With PasswordReadable on, the stored PASSWORD is compared as plain text, so the
			// uncoded word plain works.
			Execute("UPDATE MEDIC_BASE SET PASSWORD = 'plain' WHERE UMID = 'U1'");
			Assert.Equal(0, Licensed("doctor", "plain").MyLogin(Joker));
		}

		[Fact]
		public void MyLogin_answers_1_when_the_server_holds_no_database()
		{
			// The server setting names a folder that holds no database, so the connection can't
			// open and MyLogin answers 1.
			Settings("Database.Server", "NoSuchFolder");
			Assert.Equal(1, Licensed().MyLogin(Joker));
		}

		[Fact]
		public void GetAllFileName_answers_1_without_configure_files()
		{
			ArrayList names = null;
			// The base class deletes the ConfigureFiles folder, so with no folder the listing
			// answers 1.
			Assert.Equal(1, Licensed().GetAllFileName(ref names));
		}

		[Fact]
		public void SaveMedicalRecord_refuses_a_form_that_is_not_html()
		{
			string[] titles = { "Hospital", "P001", Validated, "", "", "", "", "", "", "" };
			// The form is not HTML, so the answer is ContentError, 7.
			Assert.Equal((int)ErrorCode.ContentError, Licensed().SaveMedicalRecord(titles, "<FORM/>", "", ""));
		}

		[Fact]
		public void A_saved_hospital_record_runs_the_fee_gathering_with_its_titles()
		{
			Execute("CREATE TABLE FEE_LOG (KIND varchar(20), UHID varchar(50), DATE_VALIDATED varchar(50))");
			// The fee SQL binds three values by position: the kind, the UHID and the validated
			// time, which are the first three titles.
			Settings("FeeGathering.Checking", "TRUE", "FeeGathering.SQL", "INSERT INTO FEE_LOG (KIND, UHID, DATE_VALIDATED) VALUES (?, ?, ?)");
			Assert.Equal(0, SaveHospital(Licensed()));
			Assert.Equal("Hospital|P001|" + Validated, Scalar("SELECT KIND || '|' || UHID || '|' || DATE_VALIDATED FROM FEE_LOG"));
		}

		[Fact]
		public void SaveExtensive_answers_7_for_an_empty_form_and_3_for_a_bad_date()
		{
			Assert.Equal(7, SaveExtensive(Licensed(), "", Validated));
			Assert.Equal(3, SaveExtensive(Licensed(), "<FORM/>", "not a date"));
		}

		[Fact]
		public void CancelRecord_answers_3_for_a_bad_date()
		{
			Assert.Equal(3, Licensed().CancelRecord("P001", "not a date", "HOSPITAL"));
		}

		[Fact]
		public void GetPatientBaseInfo_answers_4_for_an_empty_field()
		{
			DataSet info = new DataSet();
			Assert.Equal(4, Licensed().GetPatientBaseInfo("赵六", "", "1980-01-01", "汉", "北京", ref info));
		}

		[Fact]
		public void DrugStorageUpdate_answers_6_when_the_checking_is_off()
		{
			string drugs = "<DRUGS/>";
			Assert.Equal(6, Licensed().DrugStorageUpdate(ref drugs, "药品库存", "D"));
		}

		[Fact]
		public void SignatureTest_ranks_the_degrees()
		{
			string realName = null, umid = null;
			// resident, a 住院医师, can't sign over U1's 主治医师 and gets 6. Once U3 is raised to the
			// same degree, a new record still answers 6 but an old one, with the last argument
			// true, answers 0.
			Assert.Equal(6, Licensed().SignatureTest("resident", Coded("resident"), ref realName, ref umid, "U1", false));
			Execute("UPDATE MEDIC_BASE SET MEDIC_DEGREE = '主治医师' WHERE UMID = 'U3'");
			Assert.Equal(6, Licensed().SignatureTest("resident", Coded("resident"), ref realName, ref umid, "U1", false));
			Assert.Equal(0, Licensed().SignatureTest("resident", Coded("resident"), ref realName, ref umid, "U1", true));
			Execute("UPDATE MEDIC_BASE SET MEDIC_DEGREE = '副主任医师' WHERE UMID = 'U3'");
			// chief, a 主任医师, outranks U3's 副主任医师, so the signature is accepted.
			Assert.Equal(0, Licensed().SignatureTest("chief", Coded("chief"), ref realName, ref umid, "U3", false));
		}

		[Fact]
		public void PathsInit_answers_0_when_no_path_matches()
		{
			SavePath(Licensed());
			string pathName;
			XmlNode ruler, depot;
			// The ids 142 end in 42, yet the saved ,42, does not match them, so no path is found
			// and PathsInit answers 0.
			Assert.Equal(0, OpenPath(Licensed(), "142", out pathName, out ruler, out depot));
		}
	}
}

using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Mono.Data.Sqlite;
using Xunit;

// The service reads one settings file and one database in the base directory: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlobalService.Tests
{
	/// <summary>
	/// Each test starts from the shipped ServiceOptions.xml and a new App_Data/GlobalService.db made
	/// from the shipped schema, in the test's base directory, where the service looks for them.
	/// </summary>
	public abstract class ServiceTest
	{
		protected static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
		protected const string Validated = "2026-03-01 09:00:00";
		protected const string Html = "<HTML><BODY>主诉：头痛三天</BODY></HTML>";
		protected const string Joker = "It's a joke!";
		// GetAllFileName appends the folder name to the base directory, which ends in a separator
		// under the web host (not under the test host): the same path here.
		protected static readonly string ConfigureFiles = AppDomain.CurrentDomain.BaseDirectory + "ConfigureFiles";

		protected ServiceTest()
		{
			File.Copy(Path.Combine(Base, "shipped", "ServiceOptions.xml"), Path.Combine(Base, "ServiceOptions.xml"), true);
			Directory.CreateDirectory(Path.Combine(Base, "App_Data"));
			File.Delete(Path.Combine(Base, "App_Data", "GlobalService.db"));
			if (Directory.Exists(ConfigureFiles))
				Directory.Delete(ConfigureFiles, true);
			ExecuteOn("App_Data/GlobalService.db", File.ReadAllText(Path.Combine(Base, "shipped", "schema.sql")));
			Execute("INSERT INTO MEDIC_BASE (UMID, USERNAME, PASSWORD, MEDIC_NAME, MEDIC_DIVISION, MEDIC_DEGREE, MEDIC_DEPARTMENT, MEDIC_GROUP) VALUES " +
				"('U1', 'doctor', ?, '张医生', '内科', '主治医师', '内科一病区', '一组'), " +
				"('U2', 'chief', ?, '李主任', '内科', '主任医师', '内科一病区', '一组'), " +
				"('U3', 'resident', ?, '王医生', '外科', '住院医师', '外科病区', '二组')",
				Coded("secret"), Coded("chief"), Coded("resident"));
			DataService.strConn = "";
		}

		/// <summary>A password as the service codes it for MEDIC_BASE.</summary>
		protected static string Coded(string password)
		{
			return (string)typeof(DataService).GetMethod("UHIDCoded", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(new DataService(), new object[] { password });
		}

		/// <summary>Sets attributes of the test's ServiceOptions.xml: name, value, name, value...</summary>
		protected static void Settings(params string[] pairs)
		{
			string file = Path.Combine(Base, "ServiceOptions.xml");
			XmlDocument options = new XmlDocument();
			options.Load(file);
			for (int i = 0; i < pairs.Length; i += 2)
				options.DocumentElement.SetAttribute(pairs[i], pairs[i + 1]);
			options.Save(file);
		}

		/// <summary>
		/// A service behind the licence check: the protection key can't verify here, so the test
		/// sets KeySuccessful on its own instance. Then the SOAP header of a MEDIC_BASE user.
		/// </summary>
		protected static DataService Licensed(string user = "doctor", string password = "secret")
		{
			DataService service = new DataService();
			typeof(DataService).GetField("KeySuccessful", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);
			service.secureCtx = new SecurityContext { userId = user, password = password };
			return service;
		}

		/// <summary>Runs SQL on the service's database; ? marks take the values.</summary>
		protected static void Execute(string sql, params object[] values)
		{
			ExecuteOn("App_Data/GlobalService.db", sql, values);
		}

		/// <summary>Runs SQL on a database file in the base directory, made when it is missing.</summary>
		protected static void ExecuteOn(string file, string sql, params object[] values)
		{
			using (SqliteCommand command = Command(file, sql, values))
				command.ExecuteNonQuery();
		}

		protected static object Scalar(string sql, params object[] values)
		{
			using (SqliteCommand command = Command("App_Data/GlobalService.db", sql, values))
				return command.ExecuteScalar();
		}

		private static SqliteCommand Command(string file, string sql, object[] values)
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Base, file));
			connection.Open();
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.Disposed += delegate { connection.Dispose(); };
			foreach (object value in values)
				command.Parameters.Add(new SqliteParameter { Value = value });
			return command;
		}

		/// <summary>Saves the HTML record of patient P001 as a Hospital record of 2026.</summary>
		protected static int SaveHospital(DataService service)
		{
			string[] titles = { "Hospital", "P001", Validated, "入院记录", "男", "45", "12床", "0,0,0,0,H001,I001,", "2026-02-28 10:00:00", "2026-02-28 11:00:00" };
			return service.SaveMedicalRecord(titles, Html, "感冒", "内科");
		}

		/// <summary>Saves form A01 of patient P001 into EXTENSIVE_2026.</summary>
		protected static int SaveExtensive(DataService service, string form, string validated)
		{
			string[] titles = { "评估单", "男", "45", "12床", "", ",42,", "2026-02-28", "2026-02-28" };
			return service.SaveExtensive(titles, form, "P001", validated, "A", "01");
		}

		/// <summary>
		/// PathsInit, as a client opens a path first: it sets the connection string of the path
		/// methods (and answers 4 while CLINICAL_ONLINE doesn't exist yet). Then SavePaths saves
		/// path 路径A (or the one named) of patient P001, ids ,42,, online.
		/// </summary>
		protected static int SavePath(DataService service, string ordinal = "路径A", string register = "2026-03-01 08:00:00")
		{
			string pathName;
			XmlNode ruler, depot;
			OpenPath(service, "42", out pathName, out ruler, out depot);
			string[] titles = { "路径", "入径记录", "男", "45", "12床", "0", "临床路径", "G-1", "AG1", "A1", "U1", "张医生", "感冒", "", "<Depot><Drug Code=\"D1\"/></Depot>" };
			return service.SavePaths("CLINICAL_", titles, "<ClinicalPaths><Step Name=\"入院\"/></ClinicalPaths>", "", "P001", Validated,
				",42,", register, ordinal, "2026-03-01 08:30:00", true);
		}

		/// <summary>PathsInit for the ids, from 2026-03-01 on.</summary>
		protected static int OpenPath(DataService service, string ids, out string pathName, out XmlNode ruler, out XmlNode depot)
		{
			string uhid = null, validated = null, createDate = null;
			XmlNode resean = null;
			pathName = null;
			ruler = null;
			depot = null;
			return service.PathsInit(ids, "2026-03-01", ref uhid, ref validated, ref pathName, ref createDate, ref ruler, ref depot, ref resean);
		}
	}
}

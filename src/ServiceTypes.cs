/*
 * Declares the types the service shares: a SOAP header that carries the caller's user name and
 * password, the delegate type for database error handlers, and the numeric return codes that
 * SaveMedicalRecord gives.
 */
using System.Data.OleDb;
using System.Web.Services.Protocols;

namespace GlobalService
{
	/// <summary>
	/// SOAP头：调用者的用户名和密码，带[SoapHeader("secureCtx")]的方法先以它登录(MyLogin)。
	/// </summary>
	public class SecurityContext : SoapHeader
	{
		public string userId;
		public string password;
	}

	/// <summary>
	/// DataService.DatabaseExceptionHandler的类型，由OnDatabaseException调用。
	/// </summary>
	public delegate void DatabaseExceptionDelegate(OleDbException ex, OleDbCommand command);

	/// <summary>
	/// SaveMedicalRecord的返回值，与其他方法在同样情况下返回的代码相同。
	/// </summary>
	public enum ErrorCode
	{
		NoError = 0,
		ConnectionError = 1,
		SaveError = 2,
		YearError = 3,
		ContentError = 7,
		GetError = 10
	}
}

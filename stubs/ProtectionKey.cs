// Stand-in for the hardware protection key (the licence dongle) that DataService.VerifyPassword asks.
// The device and its driver can't be had here, so this stand-in always refuses: the licence check
// stays in force, and the jobs with the SecurityContext header answer 8 until a real key verifies.
namespace GlobalService
{
	public static class ProtectionKey
	{
		public static bool Verify()
		{
			return false;
		}
	}
}

// Stand-in for the relay server's client proxy (Towers.DataService): the relay server is another
// program. DataService only constructs it, so this stand-in has a constructor and nothing else.
namespace Towers
{
	public class DataService
	{
		public DataService()
		{
		}
	}
}

// Stand-in for the middle server's client proxy (GlobalService.MiddleServer.Service): the middle
// server is another program. DataService only declares a field of it, so this stand-in has a
// constructor and nothing else.
namespace GlobalService.MiddleServer
{
	public class Service
	{
		public Service()
		{
		}
	}
}

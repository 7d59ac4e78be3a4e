// Stand-in for the plug-in host library (WebPlugIn.ClassPlugIn): another program, not part of this
// service. DataService only constructs it, so this stand-in has a constructor and nothing else.
namespace WebPlugIn
{
	public class ClassPlugIn
	{
		public ClassPlugIn()
		{
		}
	}
}

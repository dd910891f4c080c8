using System.Xml;
namespace ItemServer
{
	public partial class Actions
	{
		private string ApplyMethod(XmlDocument inDom, Session s)
		{
			throw new Fault("1", "not yet");
		}
	}
}

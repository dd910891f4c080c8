/*
 * Lets an implementing type report, as a string array, the GUIDs it depends on.
 */
namespace Aras.IOME
{
	public interface ICacheable
	{
		string [] GetGuidsItemDependsOn();
	}
}

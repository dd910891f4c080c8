/*
 * Declares a delegate type that takes one object and returns an object.
 */
namespace Aras.IOME
{
	public delegate object forlocker(object x);
}

/*
 * Declares a serializable exception type with only a parameterless constructor, so it carries the
 * default message and no inner exception.
 */
using System;
using System.Web;
using System.Web.Security;


namespace Aras.IOM
{
	[Serializable()]
	public class ConnectionNotInitializedException : System.Exception
	{
		public ConnectionNotInitializedException():base()
		{
		}
	}
}

// Stand-in item server (not the real server): IOMLogin.aspx. There is no Windows authentication
// here: it hands out the login that the winauth_login setting names.
using System.Collections.Generic;
using System.Security;

namespace ItemServer
{
	public partial class Actions
	{
		public string IomLogin()
		{
			string login = Setting("winauth_login");
			List<Dictionary<string, string>> users = string.IsNullOrEmpty(login) || !store.Columns("User").Contains("login_name")
				? new List<Dictionary<string, string>>()
				: store.Query("SELECT password FROM \"User\" WHERE login_name = @p0", new object[] { login });
			if (users.Count == 0)
				return Envelope(FaultBody("1", "Windows authentication is not set up", "No login for Windows authentication"));
			return Envelope(Result("<user>" + SecurityElement.Escape(login) + "</user><password>" + users[0]["password"] + "</password><hash>false</hash>"));
		}
	}
}

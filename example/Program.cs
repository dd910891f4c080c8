/*
 * Logs in to the item server at the URL given as the first argument, or a default, prints the
 * login error and exits with 1 if that fails, and otherwise prints each User's login_name and
 * default_vault from one AML get, logs out and exits with 0.
 */
using System;
using Aras.IOM;

/// <summary>Logs in, applies an AML query and prints its result.</summary>
public static class Program
{
	public static int Main(string[] args)
	{
		string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
		HttpServerConnection connection = IomFactory.CreateHttpServerConnection(url, "main", "admin", "admin");
		Item login = connection.Login();
		if (login.isError())
		{
			Console.WriteLine("Login failed: " + login.getErrorString());
			return 1;
		}
		Innovator inn = IomFactory.CreateInnovator(connection);
		Item users = inn.applyAML("<AML><Item type='User' action='get' select='login_name,default_vault'/></AML>");
		for (int i = 0; i < users.getItemCount(); i++)
			Console.WriteLine("User " + users.getItemByIndex(i).getProperty("login_name") + ", default vault " + users.getItemByIndex(i).getProperty("default_vault"));
		connection.Logout();
		return 0;
	}
}

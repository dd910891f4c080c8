namespace Aras.IOM
{
	/// <summary>
	/// Connections returned here are not logged in; call Login before use.
	/// </summary>
	public class IomFactory
	{
		/// <summary>
		/// Returns a Aras.IOM.IServerConnection that points to the Aras Innovator server specified by the innovatorServerUrl and database name.
		/// What is passed by the innovatorServerUrl may be on one of these forms:
		///		- http://localhost/innovator/
		///		- http://localhost/innovator/Server/InnovatorServer.aspx
		/// </summary>
		/// <param name="innovatorServerUrl">The Aras Innovator url to connect to (innovator physical or virtual root)</param>
		/// <param name="database">The name of the Aras Innovator database to use.</param>
		/// <param name="userName">The name of the user. To get a valid connection you will need to call the Login method of the returned object.</param>
		/// <param name="password">The password of the user, hashed unless it is already a 32-digit hexadecimal value. To get a valid connection you will need to call the Login method of the returned object.</param>
		/// <returns>A Aras.IOM.IServerConnection for the specified data source.</returns>
		public static HttpServerConnection CreateHttpServerConnection(string innovatorServerUrl, string database, string userName, string password)
		{
			// The constructor appends "Server/InnovatorServer.aspx" to a root URL. It also treats
			// a 32-hex-digit password as already hashed.
			return new HttpServerConnection(
				innovatorServerUrl, 
				database, 
				userName, 
				password);
		}

		
		/// <summary>
		/// Returns a Aras.IOM.WinAuthHttpServerConnection that points to the Aras Innovator server specified by the innovatorServerUrl and database name.
		/// The windows authentication is used for connecting to the database on Innovator server. 
		/// Note: WinAuth must be setup on the server where the iomlogin.aspx file is located, not on the Innovator server.
		/// What is passed by the innovatorServerUrl may be on one of these forms:
		///		- http://localhost/innovator/
		///		- http://localhost/innovator/Server/InnovatorServer.aspx
		/// </summary>
		/// <param name="innovatorServerUrl">The Aras Innovator url to connect to (innovator physical or virtual root)</param>
		/// <param name="database">The name of the Aras Innovator database to use.</param>
		/// <returns>A Aras.IOM.WinAuthHttpServerConnection for the specified data source.</returns>
		public static WinAuthHttpServerConnection CreateWinAuthHttpServerConnection(string innovatorServerUrl, string database)
		{
			// User name and password stay empty until Login fetches them from IOMLogin.aspx.
			return new WinAuthHttpServerConnection(
				innovatorServerUrl, 
				database);
		}

		/// <summary>
		/// Works with any IServerConnection, whether logged in or not.
		/// </summary>
		public static Innovator CreateInnovator(IServerConnection serverConnection)
		{
			return new Innovator(serverConnection);
		}
	}
}

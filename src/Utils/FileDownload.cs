using System;
using System.IO;
using System.Net;

namespace Aras.Utils
{
	internal class FileDownload
	{
		/// <summary>
		/// Fetches the vault URL with an HTTP GET and writes the response body to the target path.
		/// </summary>
		public static void DownloadFile(Uri uri, string targetPath)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
			req.Method = "GET";
			req.Credentials = CredentialCache.DefaultCredentials;
			using (WebResponse resp = req.GetResponse())
			using (Stream body = resp.GetResponseStream())
			using (FileStream target = File.Create(targetPath))
			{
				body.CopyTo(target);
			}
		}
	}
}

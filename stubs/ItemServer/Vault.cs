// Stand-in item server (not the real server): it serves as the vault too, keeping each file's
// bytes in the store under its File id.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace ItemServer
{
	public partial class Actions
	{
		public const string VaultPath = "vault/vaultserver.aspx";

		/// <summary>Replaces the $[...] tokens of a vault_url with this server's own URL parts.</summary>
		private string TransformVaultUrl(string url)
		{
			Uri own = new Uri(Setting("url"));
			return url.Replace("$[HTTP_PREFIX_SERVER]", own.Scheme + "://")
				.Replace("$[HTTP_HOST_SERVER]", own.Host)
				.Replace("$[HTTP_PORT_SERVER]", ":" + own.Port)
				.Replace("$[HTTP_PATH_SERVER]", own.AbsolutePath);
		}

		/// <summary>
		/// A multipart upload as FileUpload sends it: the credentials and XMLdata fields, then a
		/// part a file named by its File id. Keeps the bytes and applies XMLdata's ApplyItem.
		/// </summary>
		public string VaultUpload(string contentType, byte[] body)
		{
			return Guarded(() =>
			{
				Dictionary<string, string> fields = new Dictionary<string, string>();
				Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
				ParseMultipart(contentType, body, fields, files);
				string value;
				Session s = Authenticate(fields.TryGetValue("AUTHUSER", out value) ? value : null,
					fields.TryGetValue("AUTHPASSWORD", out value) ? value : null, fields.TryGetValue("DATABASE", out value) ? value : null);
				foreach (KeyValuePair<string, byte[]> file in files)
					store.SaveFile(file.Key, file.Value);
				XmlDocument request = new XmlDocument();
				request.LoadXml(fields["XMLdata"]);
				XmlElement item = (XmlElement)request.SelectSingleNode("//*[local-name()='ApplyItem']/Item");
				return Result(Apply(item, null, s));
			});
		}

		/// <summary>The stored bytes of a File, or null for an unknown file.</summary>
		public byte[] VaultDownload(string database, string fileId)
		{
			return database == Setting("database") && fileId != null ? store.LoadFile(fileId) : null;
		}

		private static void ParseMultipart(string contentType, byte[] body, Dictionary<string, string> fields, Dictionary<string, byte[]> files)
		{
			string boundary = contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim().Trim('"');
			byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
			int start = IndexOf(body, delimiter, 0);
			while (start >= 0)
			{
				int partStart = start + delimiter.Length;
				if (partStart + 1 < body.Length && body[partStart] == '-' && body[partStart + 1] == '-')
					break;
				partStart += 2;
				int next = IndexOf(body, delimiter, partStart);
				if (next < 0) break;
				int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
				string headers = Encoding.UTF8.GetString(body, partStart, headersEnd - partStart);
				int dataStart = headersEnd + 4, dataLength = next - 2 - dataStart;
				string name = Between(headers, "name=\"", "\"");
				if (headers.Contains("filename=\""))
				{
					byte[] data = new byte[dataLength];
					Array.Copy(body, dataStart, data, 0, dataLength);
					files[name] = data;
				}
				else
					fields[name] = Encoding.UTF8.GetString(body, dataStart, dataLength);
				start = next;
			}
		}

		private static string Between(string text, string before, string after)
		{
			int i = text.IndexOf(before, StringComparison.Ordinal) + before.Length;
			return text.Substring(i, text.IndexOf(after, i, StringComparison.Ordinal) - i);
		}

		private static int IndexOf(byte[] data, byte[] pattern, int from)
		{
			for (int i = from; i <= data.Length - pattern.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j]) j++;
				if (j == pattern.Length) return i;
			}
			return -1;
		}
	}
}

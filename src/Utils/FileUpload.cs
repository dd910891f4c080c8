/*
 * Sends local files to one fixed URI over HTTP. One path PUTs a single file's raw bytes. The other
 * builds a multipart/form-data POST from form fields and files and returns the response body as
 * text. Each POST draws a fresh random boundary from BreakLine. It sums the byte length of every
 * part before anything is written.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using System.Collections;

namespace Aras.Utils
{
	internal class FileUpload {

		private Uri uri;
		/// <summary>
		/// Shared by all instances; it supplies only the random boundary characters.
		/// </summary>
		private static Random rnd  = new Random();
		private const int session_hash_len = 14;
		private const string symbols = "qwertyuiopasdfghjklzxcvbnm1234567890QWERTYUIOPASDFGHJKLZXCVBNM";

		/// <summary>
		/// Each get builds a new boundary of 27 dashes followed by 14 characters drawn from
		/// symbols.
		/// </summary>
		private static string BreakLine{
			get{
				// Capacity is preset to the final length, 27 + 14 = 41.
				StringBuilder sb = new StringBuilder("---------------------------", "---------------------------".Length + session_hash_len);
				for (int i = 0; i < session_hash_len; i++){
					sb.Append(symbols[(int)(rnd.NextDouble() * (symbols.Length - 1))]);
				}

				return sb.ToString();
			}
		}

		public FileUpload(Uri uri) {
			this.uri = uri;
		}

		/// <summary>
		/// Credentials fall back to the process defaults when null. Any failure in opening, sending
		/// or reading the response becomes a bare IOException, so the original cause is lost.
		/// </summary>
		public void UploadFile(string sourcePath, System.Net.ICredentials cred, int timeout) {
			try {
				using(FileStream fs = File.OpenRead(sourcePath)) {
					WebRequest req = WebRequest.Create(uri);
					req.Method = "PUT";
					// Overwrite: F is the WebDAV header asking the server not to replace an
					// existing resource.
					req.Headers.Add("Overwrite", "F");
					req.Timeout = timeout;
					req.Credentials = cred != null ? cred : CredentialCache.DefaultCredentials; 
					// The request stream is closed before GetResponse so the body is complete when
					// the request is sent.
					using(Stream stream = req.GetRequestStream()) {
						CopyStream(fs, stream);
					}
					// The response is fetched only to complete the request and surface server
					// errors; it is closed unread.
					req.GetResponse().Close();
				}
			} catch  {
				throw new IOException();
			}
			return;
		}

		/// <summary>
		/// Wraps the single file into a one-entry table keyed by its form field name.
		/// </summary>
		public string UploadFile(string fileName, string fileFieldName, Hashtable clientData) {
			Hashtable fileList = new  Hashtable();
			fileList[fileFieldName] = fileName;
			return UploadFiles(fileList, clientData);
		}

		/// <summary>
		/// fileList maps field names to file paths and clientData maps field names to values. Parts
		/// follow Hashtable enumeration order, which is unspecified.
		/// </summary>
		public string UploadFiles(Hashtable fileList, Hashtable clientData) {
			
			string breakLine = BreakLine;
			StringBuilder requestContent = new StringBuilder();
			StringBuilder respContent = new StringBuilder();
			// The closing delimiter is the boundary followed by "--" and CRLF.
			string EndLine = breakLine + "--" + "\r\n";
			int requestContentLength = 0;
			// A null clientData simply produces no field parts.
			if(clientData != null) {
				foreach(DictionaryEntry clientDataItem in clientData) {
					requestContent.Append(breakLine);
					requestContent.Append("\r\n");
					requestContent.Append("Content-Disposition: form-data; name=\"");
					requestContent.Append(clientDataItem.Key);
					requestContent.Append("\"" + "\r\n\r\n");
					requestContent.Append(clientDataItem.Value);
					requestContent.Append("\r\n");
				}
			}
			
			string str = requestContent.ToString();
			// Encoded to UTF-8 first so the length counts bytes, not characters.
			byte[] strBody = Encoding.UTF8.GetBytes(str);
			requestContentLength = strBody.Length;
			Hashtable fileFiles = new Hashtable();
			//calculate Request Content length before writing to stream
			foreach(string fileFieldName in fileList.Keys) {
				string fileName = (string)fileList[fileFieldName];
				FileInfo fileInfo = new FileInfo(fileName);
				if (!File.Exists(fileInfo.FullName)) {
					throw new IOException("File " + fileName + " does not exist");
				}				
				string filePackage = "";
				filePackage += breakLine + "\r\n";
				filePackage += "Content-Disposition: form-data; name=\"" + fileFieldName + "\""
					+ "; filename=\"" + fileInfo.FullName + "\""  + "\r\n";
				filePackage +=  "\r\n";
				fileFiles.Add(fileInfo, filePackage);
				byte[] requestData = Encoding.UTF8.GetBytes(filePackage);
				requestContentLength += requestData.Length + (int)fileInfo.Length + 2;//2 is a \r\n at the end of the file item
			}
            

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
			// With buffering off, file bytes go out as they are read instead of being held in
			// memory. ReadWriteTimeout 300000 ms allows 5 minutes per read or write.
			req.AllowWriteStreamBuffering = false;
			req.Timeout = -1;
			req.ReadWriteTimeout = 300000;
			req.SendChunked = true;
			req.Method = "POST";
			req.KeepAlive = true;
			req.ProtocolVersion = HttpVersion.Version11;
			req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; MyIE2; .NET CLR 1.1.4322)";
			// The header boundary drops the first two dashes, because each body delimiter is "--"
			// plus the boundary, per multipart rules.
			req.ContentType = "multipart/form-data; boundary=" + breakLine.Substring(2);
			byte[] bend = Encoding.UTF8.GetBytes(EndLine);
			req.ContentLength = requestContentLength + bend.Length;
			using(Stream requestStream = req.GetRequestStream()) {
				requestStream.Write(strBody, 0, strBody.Length);
				requestStream.Flush();
				foreach(DictionaryEntry fileItem in fileFiles) {
					byte[] fileData = Encoding.UTF8.GetBytes((string)fileItem.Value);
					requestStream.Write(fileData, 0, fileData.Length);
					requestStream.Flush();
					FileInfo fileInfoItem = (FileInfo)fileItem.Key;
					// FileShare.ReadWrite lets the file be read even while another process has it
					// open for writing.
					using(Stream reader = new FileStream(fileInfoItem.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) {
						byte[] buffer = new byte[1024];
						while(true) {
							int chunk = reader.Read(buffer, 0, buffer.Length);
							if(chunk == 0)
								break;
							requestStream.Write(buffer, 0, chunk);
						}
						requestStream.Flush();
						// Matches the 2 bytes reserved per file in the length pass.
						byte[] crlf = { 13, 10 }; //add a \r\n at the end of the file item
						requestStream.Write(crlf, 0, crlf.Length);
					}						
				}
				requestStream.Write(bend, 0, bend.Length);
				requestStream.Flush();				
			}
			using(Stream reader = req.GetResponse().GetResponseStream()) {
				// The encoding is detected from byte order marks, defaulting to UTF-8.
				using(StreamReader sreader = new StreamReader(reader, true)) {
					respContent.Append(sreader.ReadToEnd());
				}
			}
			return respContent.ToString();
		}

		/// <summary>
		/// Copies 1024-byte blocks until Read returns zero and closes neither stream.
		/// </summary>
		private static void CopyStream(Stream inStream, Stream outStream){
			byte[] buffer = new byte[1024];
			while (true) {
				int length = inStream.Read(buffer, 0, buffer.Length);
				if (length <= 0)
					break;
				outStream.Write(buffer, 0, length);
			}
		}
	}
}

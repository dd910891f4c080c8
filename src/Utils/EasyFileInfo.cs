using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Aras.Utils
{
	/// <summary>
	/// This class really should go in some utilities assembly.
	/// </summary>
	internal class EasyFileInfo
	{
		/// <summary>
		/// Gets the MD5 checksum of the specified file.
		/// </summary>
		/// <param name="fileName">The name of the file to have its checksum calculated.</param>
		/// <returns>The file's checksum.</returns>
		public static string GetFileChecksum(string fileName)
		{
			System.IO.FileInfo file = new System.IO.FileInfo(fileName);

			if(!System.IO.File.Exists(file.FullName))
				throw new ArgumentException("The spcecified file doesn't exist.", "fileName");
			if (System.IO.Directory.Exists(file.FullName))
				throw new ArgumentException("The specified path is a directory and not a file.", "fileName");

			MD5 md5 = MD5.Create();
			byte[] hash;
			 
			// ReadWrite sharing lets the checksum be taken while another process has the file open
			// for writing.
			using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (BufferedStream bs = new BufferedStream(fs, 1024*32))
				{
					hash = md5.ComputeHash(bs);
				}
			}

			StringBuilder formatted = new StringBuilder(hash.Length);

			for (int i = 0; i < hash.Length; i++)
			{
				// Two uppercase hex characters per byte, where 48 is '0' and 65 is 'A'. For
				// example, 0x3C gives "3C", and a 16-byte MD5 hash gives 32 characters.
				byte highNibble = (byte)((hash[i] & 0xF0) >> 4);
				byte lowNibble = (byte)(hash[i] & 0x0F);
				if (highNibble < 10) formatted.Append((char)(48 + highNibble));
				else formatted.Append((char)(65 + (highNibble - 10)));

				if (lowNibble < 10) formatted.Append((char)(48 + lowNibble));
				else formatted.Append((char)(65 + (lowNibble - 10)));
			}

			return formatted.ToString();
		}

		/// <summary>
		/// Gets the file size of the specified file.
		/// </summary>
		/// <param name="fileName">The name of the file to have its size determined.</param>
		/// <returns>The file's size in bytes.</returns>
		public static long GetFileSize(string fileName)
		{
			System.IO.FileInfo file = new System.IO.FileInfo(fileName);

			if(!System.IO.File.Exists(file.FullName))
				throw new ArgumentException("The spcecified file doesn't exist.", "fileName");
			if (System.IO.Directory.Exists(file.FullName))
				throw new ArgumentException("The specified path is a directory and not a file.", "fileName");

			// Size in bytes as of the FileInfo snapshot taken above.
			return file.Length;
		}
	}
}

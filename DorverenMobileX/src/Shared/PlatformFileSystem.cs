/*
 * Implements file and directory operations over System.IO for the shared code. Most methods catch
 * every exception, log it and report failure as false or null instead of throwing, so callers must
 * check the return value. The directory listing, file size, unique-name and temp-path methods let
 * exceptions through.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using System;
using System.IO;
using System.Text;

namespace Dorveren.MobileX.Shared
{
	class PlatformFileSystem : IPlatformFileSystem
	{
		public bool FileExists(string filePath)
		{
			bool retVal = false;

			try
			{
				// File.Exists does not throw; it returns false for invalid or inaccessible paths
				// as well.
				retVal = File.Exists(filePath);
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		public Stream CreateFile(string filePath)
		{
			Stream retVal = null;

			try
			{
				// Returns an open stream that the caller must dispose, or null if creation failed;
				// an existing file is truncated.
				retVal = File.Create(filePath);
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		public bool DeleteFile(string filePath)
		{
			bool retVal = false;

			try
			{
				// File.Delete does not throw when the file is missing, so true also covers a file
				// that was not there.
				File.Delete(filePath);
				retVal = true;
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		/// <summary>
		/// With overwrite set, File.Copy replaces an existing target through its overwrite flag.
		/// A missing or locked source leaves the old target in place.
		/// </summary>
		public bool CopyFile(string fromFilePath, string toFilePath, bool overwrite = false)
		{
			bool retVal = true;

			try
			{
				File.Copy(fromFilePath, toFilePath, overwrite);
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
				retVal = false;
			}

			return retVal;
		}

		public bool MoveFile(string fromFilePath, string toFilePath, bool overwrite = false)
		{
			bool retVal = true;

			try
			{
				// File.Move with two arguments fails if the target exists, so the target is
				// deleted first when overwrite is set; if the move then fails, that target is
				// already gone.
				if (overwrite && File.Exists(toFilePath))
				{
					File.Delete(toFilePath);
				}

				File.Move(fromFilePath, toFilePath);
			}
			catch (Exception e)
			{
				var sb = new StringBuilder()
				.Append("Could not move file from:").AppendLine()
				.Append("'").Append(fromFilePath).Append("'").AppendLine()
				.Append("to:").AppendLine()
				.Append("'").Append(toFilePath).Append("'.");

				Logger.Error(new Exception(sb.ToString(), e));
				retVal = false;
			}

			return retVal;
		}

		public Stream OpenFileForRead(string filePath)
		{
			Stream retVal = null;

			try
			{
				retVal = File.OpenRead(filePath);
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		public string ReadAllTextFromFile(string filePath)
		{
			string retVal = null;

			try
			{
				// Null on failure, which callers must tell apart from the empty string of an empty
				// file.
				retVal = File.ReadAllText(filePath);
			}
			catch (Exception e)
			{
				var sb = new StringBuilder()
					.Append("Could not read text from file:").AppendLine()
					.Append("'").Append(filePath).Append("'");

				Logger.Error(new Exception(sb.ToString(), e));
			}

			return retVal;
		}

		public string WriteAllBytesToFile(string filePath, byte[] bytes)
		{
			string retVal = null;

			try
			{
				File.WriteAllBytes(filePath, bytes);
				// Returns the path on success and null on failure.
				retVal = filePath;
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		public string WriteAllTextToFile(string filePath, string text)
		{
			string retVal = null;

			try
			{
				File.WriteAllText(filePath, text);
				retVal = filePath;
			}
			catch (Exception e)
			{
				Common.Logger.Error(e);
			}

			return retVal;
		}

		public String ComposeUniqueFileName(String filePath)
		{
			String directoryPath = Path.GetDirectoryName(filePath);
			String fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
			String fileExt = Path.GetExtension(filePath);
			String composedFilePath = filePath;

			// Tries the path as given, then name_1, name_2 and so on in the same directory.
			// Example: if report.pdf and report_1.pdf exist, report_2.pdf is returned. The suffix
			// is always built from the original name, never stacked.
			for (int counter = 1; ; ++counter)
			{
				if (!File.Exists(composedFilePath))
				{
					break;
				}

				composedFilePath = Path.Combine(directoryPath, fileNameWithoutExt + "_" + counter + fileExt);
			}

			return composedFilePath;
		}

		public string CreateDirectory(string path)
		{
			string retVal = null;

			try
			{
				// Succeeds when the directory already exists, and creates any missing parent
				// directories.
				Directory.CreateDirectory(path);
				retVal = path;
			}
			catch (Exception ex)
			{
				Common.Logger.Error("Failed to create directory: " + path + "\n", ex);
				retVal = null;
			}

			return retVal;
		}

		public string DeleteDirectory(string path)
		{
			// Returns the path when a directory was deleted together with its contents, and null
			// when it did not exist or the delete failed.
			string retVal = path;

			if (DirectoryExists(path))
			{
				try
				{
					Directory.Delete(path, true);
				}
				catch (Exception ex)
				{
					Common.Logger.Error("Failed to delete directory: " + path + "\n", ex);
					retVal = null;
				}
			}
			else
			{
				retVal = null;
			}

			return retVal;
		}

		public bool DirectoryExists(string path)
		{
			bool retVal = false;

			try
			{
				retVal = Directory.Exists(path);
			}
			catch (Exception ex)
			{
				Common.Logger.Error(ex);
			}

			return retVal;
		}

		public string[] GetAllFilesFromDirectory(string path)
		{
			return Directory.GetFiles(path);
		}

		public string[] GetAllFilesFromDirectory(string path, string searchPattern)
		{
			return Directory.GetFiles(path, searchPattern);
		}

		public long GetFileSize(string filePath)
		{
			long result = 0;
			var fileName = Path.GetFileName(filePath);
			// The parent of the path is its containing directory; the file name is then used as a
			// search pattern there, and 0 is returned when nothing matches.
			var directoryInfo = new DirectoryInfo(filePath).Parent;
			var fl = directoryInfo.GetFiles(fileName);
			if (fl.Length != 0)
			{
				result = fl[0].Length;
			}

			return result;
		}

		public string GetTempPath()
		{
			return Path.GetTempPath();
		}
	}
}

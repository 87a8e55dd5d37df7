/*
 * File and directory operations per platform: existence checks, create, copy, move, delete, stream
 * and text reads, byte and text writes, listing, size and temp path. Copy and move default to not
 * overwriting.
 */
using System.IO;

namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IPlatformFileSystem
    {
        bool FileExists(string filePath);

        Stream CreateFile(string filePath);

        bool DeleteFile(string filePath);

        bool CopyFile(string fromFilePath, string toFilePath, bool overwrite=false);

        bool MoveFile(string fromFilePath, string toFilePath, bool overwrite = false);

        Stream OpenFileForRead(string filePath);

        string ReadAllTextFromFile(string filePath);

        string WriteAllBytesToFile(string filePath, byte[] bytes);

        string WriteAllTextToFile(string filePath, string text);

        string ComposeUniqueFileName(string filePath);

        string CreateDirectory(string path);

        string DeleteDirectory(string path);

        bool DirectoryExists(string path);

        string[] GetAllFilesFromDirectory(string path);

        /// <summary>
        /// A call passing only path binds to the one-parameter overload, because C# prefers the
        /// candidate that needs no defaults.
        /// </summary>
        string[] GetAllFilesFromDirectory(string path, string searchPattern=null);

        long GetFileSize(string filePath);

        string GetTempPath();
    }
}

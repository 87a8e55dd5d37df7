using System;
using System.Collections.Generic;
using System.IO;
using TinyIoC;

using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;


namespace Dorveren.MobileX.Common
{
	/// <summary>
	///     Represents Filesystem utility functions.
	/// </summary>
	public class FileSystem
	{
		#region constructor

		/// <summary>
		/// Both platform services are resolved once at construction, so they must be registered in
		/// the TinyIoC container before Initialize is called.
		/// </summary>
		internal FileSystem()
		{
			_platformFileSystem = TinyIoCContainer.Current.Resolve<IPlatformFileSystem>();
			_commonPlatform = TinyIoCContainer.Current.Resolve<ICommonPlatform>();
		}

		#endregion

		#region Public properties

		/// <summary>
		///     Returns an instance of the FileSystem class.
		/// </summary>
		public static FileSystem Current
		{
		    // Stays null until Initialize has run; every caller that goes through Current depends
		    // on that ordering.
		    get { return _instance; }
		}

		/// <summary>
		///     Initializes the current instance.
		/// </summary>
		/// <returns>New instance of the FileSystem class.</returns>
		public static FileSystem Initialize()
		{
		    // Each call replaces the shared instance, so path properties set on an earlier
		    // instance are lost.
		    _instance = new FileSystem();
		    return _instance;
		}

		/// <summary>
		///     Gets/Sets the application path.
		/// </summary>
		public string ApplicationPath { get; set; }

		/// <summary>
		///     Gets/Sets the application path.
		/// </summary>
		public string ApplicationBaseDataPath { get; set; }

		/// <summary>
		///     Gets/Sets the database path.
		/// </summary>
		public string DatabasePath { get; set; }

		/// <summary>
		///     Gets/Sets the documents path.
		/// </summary>
		public string DocumentsPath { get; set; }

		/// <summary>
		///     Gets/Sets the documents upsync path.
		/// </summary>
		public string DocumentsUpSyncPath { get; set; }

		/// <summary>
		///     Gets/Sets the images path.
		/// </summary>
		public string ImagesPath { get; set; }

		/// <summary>
		///     Gets/Sets the template path.
		/// </summary>
		public string TemplatesPath { get; set; }

		/// <summary>
		///     Gets/Sets the application preferences data path.
		/// </summary>
		public string ApplicationBasePreferencesPath { get; set; }

		/// <summary>
		///     Gets/Sets the picture cache path.
		/// </summary>
		public string PictureCachePath { get; set; }

		/// <summary>
		///     Gets/Sets the transactional database file name and path.
		/// </summary>
		public string TransactionalDatabaseFilePath { get; set; }

		/// <summary>
		///     Gets/Sets the preferences database file name and path.
		/// </summary>
		public string PreferencesDatabaseFilePath { get; set; }

		#endregion

		#region Public methods

		/// <summary>
		///     Checks if a file exists.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public bool FileExists(string filePath)
		{
			return _platformFileSystem.FileExists(filePath);
		}

		/// <summary>
		///     Creates a file and opens it for writing.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public Stream CreateFile(string filePath)
		{
			return _platformFileSystem.CreateFile(filePath);
		}

		/// <summary>
		///     Deletes a file.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public bool DeleteFile(string filePath)
		{
			return _platformFileSystem.DeleteFile(filePath);
		}

		/// <summary>
		///     Copies a file to another file.
		/// </summary>
		/// <param name="fromFilePath"></param>
		/// <param name="toFilePath"></param>
		/// <param name="overwrite"></param>
		/// <returns></returns>
		public bool CopyFile(string fromFilePath, string toFilePath, bool overwrite = false)
		{
			return _platformFileSystem.CopyFile(fromFilePath, toFilePath, overwrite);
		}

		/// <summary>
		///     Moves a file to another file.
		/// </summary>
		/// <param name="fromFilePath"></param>
		/// <param name="toFilePath"></param>
		/// <param name="overwrite"></param>
		/// <returns></returns>
		public bool MoveFile(string fromFilePath, string toFilePath, bool overwrite = false)
		{
			return _platformFileSystem.MoveFile(fromFilePath, toFilePath, overwrite);
		}

		/// <summary>
		///     Opens a file for read access.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public Stream OpenFileForRead(string filePath)
		{
			return _platformFileSystem.OpenFileForRead(filePath);
		}

		/// <summary>
		///     Reads text from a file.
		/// </summary>
		/// <param name="filePath">File path to the file to read.</param>
		/// <returns>Content of the file as string.</returns>
		public string ReadAllTextFromFile(string filePath)
		{
			return _platformFileSystem.ReadAllTextFromFile(filePath);
		}

		/// <summary>
		///     Writes bytes to a file.
		/// </summary>
		/// <param name="filePath">File path to the file to write.</param>
		/// <param name="bytes">Content of the file as byte array.</param>
		/// <returns>Path to the created file.</returns>
		public string WriteAllBytesToFile(string filePath, byte[] bytes)
		{
			return _platformFileSystem.WriteAllBytesToFile(filePath, bytes);
		}

		/// <summary>
		///     Writes text to a file.
		/// </summary>
		/// <param name="filePath">File path to the file to write.</param>
		/// <param name="text">Content of the file as string.</param>
		/// <returns>path to the created file.</returns>
		public string WriteAllTextToFile(string filePath, string text)
		{
			return _platformFileSystem.WriteAllTextToFile(filePath, text);
		}

		/// <summary>
		///     Create a unique file name.
		/// </summary>
		/// <param name="filePath">Path to where the unique file name should be created.</param>
		/// <returns>Compolsed file name.</returns>
		public string ComposeUniqueFileName(string filePath)
		{
			return _platformFileSystem.ComposeUniqueFileName(filePath);
		}

		/// <summary>
		///     Creates a directory and all folders and sub folder in between.
		/// </summary>
		/// <param name="path">Path of the directory to create.</param>
		/// <returns>Path of the created directory.</returns>
		public string CreateDirectory(string path)
		{
			return _platformFileSystem.CreateDirectory(path);
		}

		/// <summary>
		///     Deletes a directory and all the files, folders and sub folders 
		///     in them.
		/// </summary>
		/// <param name="path">Path of the directory to delete.</param>
		/// <returns>Path of the created directory.</returns>
		public string DeleteDirectory(string path)
		{
			return _platformFileSystem.DeleteDirectory(path);
		}

		/// <summary>
		///     Checks if a directory exists.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <returns>True if the directory exists, otherwise false.</returns>
		public bool DirectoryExists(string path)
		{
			return _platformFileSystem.DirectoryExists(path);
		}

		/// <summary>
		///     Gets all files from directory.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <returns>Collection of files from the specified directory.</returns>
		public string[] GetAllFilesFromDirectory(string path)
		{
			return _platformFileSystem.GetAllFilesFromDirectory(path);
		}

		/// <summary>
		///     Gets all files from directory and matching simple regex search pattern (eg *.*)
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <param name="searchPattern">(eg *.*)</param>
		/// <returns>Collection of files from the specified directory.</returns>
		public string[] GetAllFilesFromDirectory(string path, string searchPattern = null)
		{
			return _platformFileSystem.GetAllFilesFromDirectory(path, searchPattern);
		}

		/// <summary>
		///     Gets the path of the an application public data.
		/// </summary>
		/// <returns>Path of public data of the application.</returns>
		public string GetLocalApplicationDataPath()
		{
		    return _commonPlatform.GetDataStoragePath();
		}

		/// <summary>
		///     Gets the path of the private roaming data storage
		/// </summary>
		/// <returns>Path of data of the application.</returns>
		public string GetRoamingApplicationDataPath()
		{
		    return _commonPlatform.GetRoamingDataPath();
		}

		/// <summary>
		///     Gets size of file
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public long GetFileSize(string filePath)
		{
			return _platformFileSystem.GetFileSize(filePath);
		}

		/// <summary>
		///     Gets the application's temp directory.
		/// </summary>
		/// <returns></returns>
		public string GetTempPath()
		{
			return _platformFileSystem.GetTempPath();
		}

		/// <summary>
		///     Start a default application that is associated with a given filename.
		/// </summary>
		/// <param name="filename">Full file path.</param>
		public void StartAssociatedApplication(string filename)
		{
		    _commonPlatform.StartAssociatedApplication(filename);
		}

		/// <summary>
		///     Share a file through other applications.
		/// </summary>
		/// <param name="filename">Full file path.</param>
		/// <param name="title">(optional) Title of the dialog box.</param>
		public void ShareFileThroughOtherApplication(string filename, string title = null)
		{
		    _commonPlatform.ShareFileThroughOtherApplication(filename, title);
		}

		/// <summary>
		///     Creates an image
		/// </summary>
		/// <param name="base64EncodedImage">Image as base64 encoded string.</param>
		/// <param name="subPath"></param>
		/// <param name="fileName">Without extension! Extension will be added automatically.</param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns>Returns true if the file could be created.</returns>
		public bool CreateImage(string base64EncodedImage, string subPath, string fileName, int width, int height)
		{
			// The target folder is created first so the write does not fail on a missing sub
			// folder.
			var path = CombinePath(new[] { ImagesPath, subPath });
			CreateDirectory(path);
			// The stored name gets the size and png extension appended, e.g. "logo", 64, 32 gives
			// "logo_64x32.png".
			var fullFileName = CombinePath(new[] { path, ComposeImageFileName(fileName, width, height) });
			// A malformed base64 string throws a FormatException here, before anything is written.
			var bytes = Convert.FromBase64String(base64EncodedImage);
			// Success means only that the platform write returned a path; any non-null result
			// counts as created.
			return WriteAllBytesToFile(fullFileName, bytes) != null;
		}

		/// <summary>
		///     Deletes an image
		/// </summary>
		/// <param name="subPath"></param>
		/// <param name="fileName">Without extension!</param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public void DeleteImage(string subPath, string fileName, int width, int height)
		{
			DeleteFile(CombinePath(new[] { ImagesPath, subPath, ComposeImageFileName(fileName, width, height) }));
		}

		/// <summary>
		///     Deletes all images
		/// </summary>
		public void DeleteAllImages()
		{
			DeleteDirectory(ImagesPath);
		}

		/// <summary>
		///     Checks the image existance.
		/// </summary>
		/// <param name="imageDefinition"></param>
		/// <param name="sizeString"></param>
		/// <returns></returns>
		public ImageDefinition CheckImageExistance(ImageDefinition imageDefinition, string sizeString)
		{
            // A copy is returned, so the caller's definition is never changed by the lookup.
            var returnDefinition = new ImageDefinition(imageDefinition);

			// use path specified in imageDefinition.ImagesPath if not set, set ImagesPath + Entity otherwise
			var path = imageDefinition.ImagesPath;
			if (returnDefinition.Entity != null)
			{
				// With an entity set, images are looked up in a sub folder named after the entity
				// under the definition's own images path.
				path = CombinePath(imageDefinition.ImagesPath, imageDefinition.Entity);
			}

			// The size string must have the form "WIDTHxHEIGHT", e.g. "64x32"; the match on 'x'
			// ignores case.
			var size = sizeString.ToLower().Split('x');
			if (size.Length == 2)
			{
				// A non-numeric part throws a FormatException; it is not caught here.
				var width = int.Parse(size[0]);
				var height = int.Parse(size[1]);

				// A zero or negative size skips the lookup and returns the copy with
				// IsOnFileSystem false.
				if (width > 0 && height > 0)
				{
					// Only the primary ImageStandardUUId is checked; any other ids in the list are
					// ignored.
					var checkedImageDefinition = CheckImageExistance(path, imageDefinition.ImageStandardUUId, width, height, true);
					returnDefinition.FullFileName = checkedImageDefinition.FullFileName;
					returnDefinition.IsOnFileSystem = checkedImageDefinition.IsOnFileSystem;
                    returnDefinition.IsAlternativeSizeUsed = checkedImageDefinition.IsAlternativeSizeUsed;
				}
			}

			return returnDefinition;
        }

        /// <summary>
        ///     Checks if an image exists.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="subPath"></param>
        /// <param name="fileName"></param>
        /// <param name="sizeString"></param>
        /// <returns>FileSystemImage</returns>
        public ImageDefinition CheckImageExistance(string path, string subPath, string fileName, string sizeString)
		{
            return CheckImageExistance(CombinePath(new [] { path, subPath}), fileName, sizeString);
		}

        /// <summary>
        ///     Checks if an image exists.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <param name="sizeString"></param>
        /// <returns>FileSystemImage</returns>
        public ImageDefinition CheckImageExistance(string path, string fileName, string sizeString)
        {
            var definition = new ImageDefinition();

            // Same size parsing rules as the overload above; an invalid size returns an empty
            // definition rather than null.
            var size = sizeString.ToLower().Split('x');
            if (size.Length == 2)
            {
                var width = int.Parse(size[0]);
                var height = int.Parse(size[1]);

                if (width > 0 && height > 0)
                {
                    definition = CheckImageExistance(path, fileName, width, height, true);
                }
            }

            return definition;
        }

        /// <summary>
        /// Looks for the exact size first; with tryAlternativeSizes it falls back to any size of
        /// the same image.
        /// </summary>
        private ImageDefinition CheckImageExistance(string path, string fileName, int width, int height, bool tryAlternativeSizes = false)
        {
            var definition = new ImageDefinition();
            // The exact-size name follows IMAGE_FILE_NAME_TEMPLATE, e.g. "abc_64x32.png".
            var fullFileName = CombinePath(new[] { path, String.Format(IMAGE_FILE_NAME_TEMPLATE, fileName, width, height, THUMBNAIL_FILE_EXTENSION) });

			if (FileExists(fullFileName) && !string.IsNullOrWhiteSpace(fullFileName))
            {
                definition.FullFileName = fullFileName;
                definition.IsOnFileSystem = true;
            } 
            else if (tryAlternativeSizes && DirectoryExists(path)) 
            {
                try
                {
                    // The wildcard "abc_*.png" matches every stored size of image "abc"; the first
                    // file returned is used, and the platform decides the order.
                    var files = GetAllFilesFromDirectory(path, String.Format(IMAGE_FILE_NAME_WILDCARD, fileName, THUMBNAIL_FILE_EXTENSION));
                    if (files.GetLength(0) > 0)
                    {
                        fullFileName = files[0];
                        definition.FullFileName = fullFileName;
                        definition.IsOnFileSystem = true;
                        // The caller learns that the image exists but not at the requested size,
                        // and may need to scale it.
                        definition.IsAlternativeSizeUsed = true;
                    }
                }
                catch (IOException ex)
                {
                    // Listing errors are logged and reported as "not found" so the caller can
                    // still show a placeholder.
                    Logger.Error(ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error(ex);
                }
                catch
                {
                    // Any other exception is passed on unchanged to the caller.
                    throw;
                }
            }
            return definition;
        }

		/// <summary>
		///     Checks if a directory exists, and if not, creates it.
		/// </summary>
		public void CheckAndCreateTransactionalDataPaths()
		{
			// Each folder is created only when its path is configured; unset paths are skipped and
			// do not throw.
			if (!string.IsNullOrEmpty(ApplicationPath))
			{
				CreateDirectory(ApplicationPath);
			}

			if (!string.IsNullOrEmpty(ApplicationBaseDataPath))
			{
				CreateDirectory(ApplicationBaseDataPath);
			}
			
			if (!string.IsNullOrEmpty(DatabasePath))
			{
				CreateDirectory(DatabasePath);
			}

			if (!string.IsNullOrEmpty(DocumentsPath))
			{
				CreateDirectory(DocumentsPath);
			}

			if (!string.IsNullOrEmpty(DocumentsUpSyncPath))
			{
				CreateDirectory(DocumentsUpSyncPath);
			}

			if (!string.IsNullOrEmpty(ImagesPath))
			{
				CreateDirectory(ImagesPath);
			}
		}

		/// <summary>
		///     Checks if a directory exists, and if not, creates it.
		/// </summary>
		public void CheckAndCreatePreferencesDataPaths()
		{
			if (!string.IsNullOrEmpty(ApplicationBasePreferencesPath))
			{
				CreateDirectory(ApplicationBasePreferencesPath);
			}
		}

		/// <summary>
		///     Creates a directory with path and sub path
		/// </summary>
		/// <param name="path">Path of the directory to create</param>
		/// <param name="subPath">Sub path of the directory to create</param>
		/// <returns>Path of directory</returns>
		public string CreateDirectory(string path, string subPath)
		{
			// The sub path is combined with Path.Combine, so a rooted sub path replaces the base
			// path entirely.
			return CreateDirectory(Path.Combine(path, subPath));
		}

		/// <summary>
		///     Returns path to directory (creates it if it doesn't exists).
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string GetPath(string path)
		{
			// Named as a getter but it always creates the directory as a side effect.
			return CreateDirectory(path);
		}

		/// <summary>
		///     Returns path to directory (creates it if it doesn't exists).
		/// </summary>
		/// <param name="path"></param>
		/// <param name="subPath"></param>
		/// <returns></returns>
		public string GetPath(string path, string subPath)
		{
			return CreateDirectory(path, subPath);
		}

		/// <summary>
		///     Deletes a directory with path and sub path
		/// </summary>
		/// <param name="path">Path of the directory to delete</param>
		/// <param name="subPath">Sub path of the directory to delete</param>
		/// <returns>Path of directory</returns>
		public string DeleteDirectory(string path, string subPath)
		{
			return DeleteDirectory(Path.Combine(path, subPath));
		}

		/// <summary>
		///     Gets file name from path.
		/// </summary>
		/// <param name="filePath">Path of the file.</param>
		/// <returns>File name with extension.</returns>
		public string GetFileName(string filePath)
		{
			return Path.GetFileName(filePath);
		}

		/// <summary>
		///     Gets file name from path.
		/// </summary>
		/// <param name="filePath">Path of the file.</param>
		/// <returns>File name without extension.</returns>
		public string GetFileNameWithoutExtension(string filePath)
		{
			return Path.GetFileNameWithoutExtension(filePath);
		}

		/// <summary>
		///     Gets file extension from path (without dot!).
		/// </summary>
		/// <param name="filePath">Path of the file.</param>
		/// <returns>File extension from path.</returns>
		public string GetFileExtension(string filePath)
		{
			var extension = Path.GetExtension(filePath);

			if (!string.IsNullOrEmpty(extension))
			{
				// Drops the leading dot, e.g. ".pdf" becomes "pdf"; a path without an extension
				// gives an empty string.
				extension = extension.Substring(1);
			}

			return extension;
		}

		/// <summary>
		///     Combines the specified paths.
		/// </summary>
		/// <param name="paths">Arbitrary amount of paths to combine.</param>
		/// <returns>Combined path.</returns>
		public string CombinePath(params string[] paths)
		{
			return Path.Combine(paths);
		}

		/// <summary>
		///     Saves a template under the templates directory.
		/// </summary>
		/// <param name="subPath"></param>
		/// <param name="fileName"></param>
		/// <param name="base64Content"></param>
		/// <returns>Returns the full name of the saved file or null if request failed.</returns>
		public string SaveTemplate(string subPath, string fileName, string base64Content)
		{
			string savedFullFileName = null;

			// The directory is created before writing; a null result from the platform skips the
			// write and returns null.
			var path = CreateDirectory(TemplatesPath, subPath);

			if (path != null)
			{
				savedFullFileName = CombinePath(path, fileName);

				try
				{
					// Bad base64 or a failed write both end in a null result, with no exception
					// raised to the caller.
					var bytes = Convert.FromBase64String(base64Content);
					WriteAllBytesToFile(savedFullFileName, bytes);	
				}
				catch (Exception)
				{
					// The exception is dropped without logging; callers can only tell from the
					// null result.
					savedFullFileName = null;
				}
			}

			return savedFullFileName;
		}

		/// <summary>
		///     Reads a template.
		/// </summary>
		/// <param name="subPath"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public string ReadTemplate(string subPath, string fileName)
		{
			string fileContent = null;

			var fullFileName = CombinePath(TemplatesPath, subPath, fileName);

			try
			{
				// Any read failure, including a missing file, results in null.
				fileContent = ReadAllTextFromFile(fullFileName);
			}
			catch (Exception)
			{
				// do not act on the exception, file does not exist according to the return type of null
			}

			return fileContent;
		}

		/// <summary>
		///     Deletes a template.
		/// </summary>
		/// <param name="subPath"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public string DeleteTemplate(string subPath, string fileName)
		{
			string deletedFileName = null;

			var fullFileName = CombinePath(TemplatesPath, subPath, fileName);

			// Returns the full path only when the platform reports the delete succeeded, otherwise
			// null.
			if (DeleteFile(fullFileName))
			{
				deletedFileName = fullFileName;	
			}

			return deletedFileName;
		}

		/// <summary>
		///     This method generates and returns the unique file path for a to file system cached picture.
		/// </summary>
		/// <returns></returns>
		public string GetUniqueCachedPictureFilePath()
		{
			// The name is built from the local time to the millisecond, e.g.
			// "Picture_20240101_120000_123.jpg"; two calls within the same millisecond give the
			// same name.
			var uniqueFilename = String.Format(UNIQUE_CACHED_PICTURE_FILENAME_TEMPLATE, DateTime.Now) + ".jpg";
			// GetPath creates the picture cache folder if it does not exist yet.
			return CombinePath(GetPath(PictureCachePath), uniqueFilename);
		}

		/// <summary>
		///     Returns a composed, unique filename based on the primary key and filename of the business object. 
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="businessObject"></param>
		/// <param name="businessObjectLineReference"></param>
		/// <param name="fileUUId"></param>
		/// <param name="usePrimaryKeyInFilename">True when the column SO is the primary key, False when a second column is part of the primary key.</param>
		/// <returns></returns>
		public string GetUniqueDocumentFilename(string filename, string businessObject, string businessObjectLineReference, Guid? fileUUId = null, bool usePrimaryKeyInFilename = true)
		{
			if (!fileUUId.HasValue)
			{
				// Without a supplied id a new Guid makes every call produce a different name.
				fileUUId = Guid.NewGuid();
			}

			var filenameOnly = GetFileNameWithoutExtension(filename);
			var extensionOnly = GetFileExtension(filename);
			// E.g. "report.pdf", "SO1", "10" gives "report__SO1_10__<guid>.pdf"; with
			// usePrimaryKeyInFilename false the business object part is left empty, giving
			// "report___10__<guid>.pdf".
			return String.Format(UNIQUE_DOCUMENT_FILENAME_TEMPLATE, filenameOnly.Trim(), usePrimaryKeyInFilename ? businessObject.Trim() : "", businessObjectLineReference.Trim(), fileUUId, extensionOnly);
		}

		/// <summary>
		///     Open a file on <see cref="filename"/> with the associated application installed on the operating system.
		/// </summary>
		/// <param name="businessObjectType"></param>
		/// <param name="filename"></param>
		/// <param name="shortFilename"></param>
		/// <param name="fileId"></param>
		public void OpenDocumentWithAssociatedApplicaton(string businessObjectType, string filename, string shortFilename, string fileId)
		{
			if (!string.IsNullOrWhiteSpace(filename))
			{
				var fullPath = GetDocumentFilePath(businessObjectType, filename, fileId);
				// The document is opened from a temp copy, so the associated application never
				// works on the stored original.
				var tempFilePath = CombinePath(GetTempPath(), shortFilename);

				if (this.FileExists(fullPath))
				{
					// The temp copy is overwritten each time so an older copy with the same short
					// name is replaced.
					if (this.CopyFile(fullPath, tempFilePath, true))
					{
						this.StartAssociatedApplication(tempFilePath);
					}
					else if (this.FileExists(tempFilePath))
					{
						this.StartAssociatedApplication(tempFilePath);
					}
				}
			}
		}

		/// <summary>
		///     Get the full path for the <see cref="EntityType"/> <see cref="filename"/>.
		/// </summary>
		/// <param name="businessObjectType"></param>
		/// <param name="filename"></param>
		/// <param name="fileId"></param>
		/// <returns>Returns the full file path for the <see cref="EntityType"/> <see cref="filename"/>.</returns>
		public string GetDocumentFilePath(string businessObjectType, string filename, string fileId)
		{
			var documentDirectoryPath = "";
			// File ids starting with "LocalFile" belong to documents still waiting for upload,
			// which live in the upsync folder; the rest are grouped per business object type. A
			// null fileId throws here.
			if (fileId.StartsWith("LocalFile"))
			{
				documentDirectoryPath = this.GetPath(DocumentsUpSyncPath);
			}
			else
			{
				documentDirectoryPath = this.GetPath(DocumentsPath, Utils.RemoveDotsAndMakeUppercaseWords(businessObjectType));
			}

			return CombinePath(documentDirectoryPath, filename);
		}

		/// <summary>
		///     Copy <paramref name="inputStream"/> to the upsync map.
		/// </summary>
		/// <param name="inputStream"></param>
		/// <param name="businessObject"></param>
		/// <param name="businessObjectLineReference"></param>
		/// <param name="uuId"></param>
		/// <param name="aliasFilename"></param>
		/// <param name="useBusinessObjectInFilename"></param>
		/// <returns>Returns Document filename generated for upsync map or <b>NULL</b> if no file could be saved.</returns>
		public string CopyToDocumentUpSyncMap(Stream inputStream, string businessObject, string businessObjectLineReference, Guid uuId, string aliasFilename, bool useBusinessObjectInFilename = true)
		{
			var extensionOnly = GetFileExtension(aliasFilename);
			var filenameOnly = Path.GetFileNameWithoutExtension(aliasFilename);
			string documentFilename = null;

			if (useBusinessObjectInFilename)
			{
				// Same naming scheme as GetUniqueDocumentFilename, but here the parts are not
				// trimmed and the uuId is always supplied by the caller.
				documentFilename = String.Format(UNIQUE_DOCUMENT_FILENAME_TEMPLATE, filenameOnly, businessObject, businessObjectLineReference, uuId, extensionOnly);
			}
			else
			{
				// Without the business object the name has empty id parts, e.g.
				// "scan_____<guid>.jpg".
				documentFilename = String.Format(UNIQUE_DOCUMENT_FILENAME_TEMPLATE, filenameOnly, "", "", uuId, extensionOnly);
			}

			if (documentFilename != null)
			{
				try
				{
					// The stream is copied from its current position; the caller has to rewind it
					// first if needed.
					using (var fileStream = this.CreateFile(this.CombinePath(this.GetPath(DocumentsUpSyncPath), documentFilename)))
					{
						inputStream.CopyTo(fileStream);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
					// On failure null is returned, but a partly written file may be left in the
					// upsync folder.
					documentFilename = null;
				}
			}

			return documentFilename;
		}

		/// <summary>
		///     Copy <paramref name="fullPath"/> to the GetTempPath() and start with the associated application.
		/// </summary>
		/// <param name="fullPath"></param>
		public void OpenDocumentWithAssociatedApplicaton(string fullPath)
		{
			if (!string.IsNullOrWhiteSpace(fullPath))
			{
				var tempPath = CombinePath(GetTempPath(), GetFileName(fullPath));

				// A file that is already in the temp folder is opened in place instead of being
				// copied onto itself.
				if(fullPath != tempPath)
				{
					this.CopyFile(fullPath, tempPath, true);
				}

				this.StartAssociatedApplication(tempPath);
			}
		}

		#endregion

		#region Public static methods

		/// <summary>
		///		Gets readable file size (KB, MB, GB, ...)
		/// </summary>
		/// <param name="fileSize"></param>
		/// <param name="numberOfDecimals"></param>
		/// <returns></returns>
		public string GetReadableFileSize(long fileSize, int numberOfDecimals = 2)
		{
			// The sign is handled separately so that negative sizes format like positive ones with
			// a leading "-".
			string signString = (fileSize < 0 ? "-" : "");
			double readableNumber = (fileSize < 0 ? -fileSize : fileSize);
			string getal;

			// Each branch shifts by 10 bits less than its unit and the final division by 1024
			// completes it, so two decimals are kept; e.g. 1572864 bytes gives 1536 then 1.5 MB.
			if (fileSize >= 0x1000000000000000) // Exabyte
			{
                getal = CommonAppCore.LabelDictionary["FileSizeInExabyte"].LabelText;
				readableNumber = (fileSize >> 50);
			}
			else if (fileSize >= 0x4000000000000) // Petabyte
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInPetabyte"].LabelText;
				readableNumber = (fileSize >> 40);
			}
			else if (fileSize >= 0x10000000000) // Terabyte
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInTerabyte"].LabelText;
				readableNumber = (fileSize >> 30);
			}
			else if (fileSize >= 0x40000000) // Gigabyte
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInGigabyte"].LabelText;
				readableNumber = (fileSize >> 20);	
			}
			else if (fileSize >= 0x100000) // Megabyte
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInMegabyte"].LabelText;
				readableNumber = (fileSize >> 10);
			}
			else if (fileSize >= 0x400) // Kilobyte
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInKilobyte"].LabelText;
				// Kilobytes are not shifted at all; the final division by 1024 alone gives the KB
				// value, e.g. 2048 gives 2 KB.
				readableNumber = fileSize;
			}
			else
			{
				getal = CommonAppCore.LabelDictionary["FileSizeInByte"].LabelText;
				// Sizes below 1024 are shown as whole bytes with no division.
				return fileSize.ToString(signString + "0 " + getal); // Byte
			}

			readableNumber /= 1024;
			// The "0.##" format drops trailing zeros, so numberOfDecimals does not change the
			// output.
			return signString + readableNumber.ToString("0.## ") + getal;
		}

		#endregion

		#region Helper methods

		private static string ComposeImageFileName(string fileName, int width, int height)
		{
			// Path.Combine with a single part returns that part unchanged; the result is only the
			// file name.
			return Path.Combine(new[] { string.Format(IMAGE_FILE_NAME_TEMPLATE, fileName, width, height, THUMBNAIL_FILE_EXTENSION) });
		}

		#endregion

		#region Member variables

		/// <summary>
		///     Interface to retrieve specific information form device.
		/// </summary>
		private IPlatformFileSystem _platformFileSystem;

		private ICommonPlatform _commonPlatform;

		#endregion

		#region Static declarations

		private const string UNIQUE_CACHED_PICTURE_FILENAME_TEMPLATE = "{0:'Picture'_yyyyMMdd_HHmmss_fff}";
		/// <summary>
		/// The double underscores separate the file name, the business object ids and the uuid
		/// inside the composed name.
		/// </summary>
		private const string UNIQUE_DOCUMENT_FILENAME_TEMPLATE = "{0}__{1}_{2}__{3}.{4}";	// <documentFilename>__<businessobjectId>_<businessobjectLineId>__<fileUUId>.<fileExtension>
		internal const string THUMBNAIL_FILE_EXTENSION = "png";
		internal const string IMAGE_FILE_NAME_TEMPLATE = "{0}_{1}x{2}.{3}";
		internal const string IMAGE_FILE_NAME_WILDCARD = "{0}_*.{1}";

		/// <summary>
		///     Instance of the file system.
		/// </summary>
		private static FileSystem _instance;

		#endregion
	}
}

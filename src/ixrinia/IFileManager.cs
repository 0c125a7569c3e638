/*
 * Contract for the file operations that Moments delegates: deleting a directory with progress and
 * finish callbacks, a disk-space callback, the root path, and single-file deletion.
 */
namespace com.ixrinia
{
	public  interface IFileManager
	{
		void DeleteDirectory (string folderFullName, int proNum, int timeSecond, int limitDeleteSize, int limitDeleteSizeTo, int idProgress, int idFinsh);

		void SetOutOfDiskSpace (int callbackid);

		void SetRootFilePath (string path);

		void DeleteFile (string path);


	}



}

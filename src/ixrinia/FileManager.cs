/*
 * Keeps a running byte count of added files against a limit and calls outOfDiskSpace whenever an
 * add leaves the count at or over it. The shared instance also owns the DeleteInfo that Reset
 * prepares for a batched cleanup.
 */
using System.IO;
using System.IO.IsolatedStorage;
using UnityEngine;

namespace com.ixrinia
{
    public class FileManager
    {
        public static FileManager instance = new FileManager();
        public long limitfileSize = 52428800L; //cos默认限制文件大小(1024*1024*50=50M)
        public long curfileSize = 0;
        public bool needDeleteFiles
        {
            get
            {
                return curfileSize >= limitfileSize;
            }
        }

        public System.Action outOfDiskSpace;

        public DeleteInfo deleteInfo = new DeleteInfo();


        public void AddFile(FileInfo file)
        {
            if (file != null)
            {
                curfileSize += file.Length;
            }
            // Fires on every add while at or over the limit, not only on the first crossing.
            if (needDeleteFiles && outOfDiskSpace != null)
            {
                outOfDiskSpace();
            }
        }

        public void AddFile(string filepath)
        {
            try
            {
                if (File.Exists(filepath))
                {
                    AddFile(new FileInfo(filepath));
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("FileManager.AddFile" + e);
                throw;
            }
        }

        public void RemoeFile(FileInfo file)
        {
            if (file != null)
            {
                curfileSize -= file.Length;
                file.Delete();
            }
        }

        public void Reset(int proNum, int timeSecond,long limitDeleteSize, long limitDeleteSizeTo)
        {
            deleteInfo.Clear();
            deleteInfo.proNum = proNum;
            // timeSecond is widened to long before multiplying; e.g. 3600 puts the cut-off one
            // hour before now, in local time like CreationTime.
            deleteInfo.timeTickes = System.DateTime.Now.Ticks - timeSecond * System.TimeSpan.TicksPerSecond;
            deleteInfo.LimitDeleteSize = limitDeleteSize;
            deleteInfo.LimitDeleteSizeTo = limitDeleteSizeTo;
            
            // A cleanup with no size limit (0) keeps the limit that was set before.
            if (limitDeleteSize > 0)
            {
                limitfileSize = limitDeleteSize;
            }
            // Clear has just zeroed MaxFileSize, so this sets the count to 0.
            curfileSize = deleteInfo.MaxFileSize;
        }
    }
}

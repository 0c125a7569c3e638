/*
 * File system helpers called from script: clearing a folder's top level except for a whitelist,
 * summing sizes, deleting files by age, and starting a batched cleanup. DeleteDirectory prepares
 * the shared DeleteFileRequset with the singleton's DeleteInfo, scans the folder at once and marks
 * the request for execution, so deletion happens in later batches. SetOutOfDiskSpace routes the
 * singleton's size warning to a script callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace com.ixrinia.moments
{
    class FileManager: IFileManager
    {
        private string rootFilePath;
        public void SetRootFilePath(string path)
        {
            rootFilePath = path;
        }
        /// <summary>
        /// Only the folder's direct entries are tested, by name without path; an entry the
        /// predicate accepts is kept with all its contents, and any other is deleted, folders
        /// recursively.
        /// </summary>
        public void DeleteDirec(string folderFullName, Func<string, bool> whilteDelete)
        {
            DirectoryInfo di = new DirectoryInfo(folderFullName);
            FileSystemInfo[] fileinfoArr = di.GetFileSystemInfos();
            // A failing entry is logged and skipped, and the loop goes on with the remaining ones.
            for (int i = 0; i < fileinfoArr.Length; i++)
            {
                try
                {
                    var fi = fileinfoArr[i];
                    if (!whilteDelete(fi.Name))
                    {
                        if (fi is DirectoryInfo)
                        {
                            Directory.Delete(fi.FullName, true);
                        }
                        else
                        {
                            fi.Delete();
                        }
                    }
                }catch(Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        /// <summary>
        /// Deletes a folder with its contents or a single file; a path that is neither is ignored.
        /// </summary>
        private void DeleteDirec(string folderFullName)
        {
            if (Directory.Exists(folderFullName))
            {
                Directory.Delete(folderFullName, true);
            }else if (File.Exists(folderFullName))
            {
                File.Delete(folderFullName);
            }    
        }

        public void DeleteDirec(string folderFullName, List<string> whilteDelete)
        {
            // The list is searched linearly for each entry; the HashSet overload below does the
            // same with a hashed lookup.
            DeleteDirec(folderFullName, white => whilteDelete.Any(it => it == white));
        }

        public void DeleteDirec(string folderFullName, HashSet<string> whilteDelete)
        {
            DeleteDirec(folderFullName, whilteDelete.Contains);
        }

        public long GetDirectoryLength(string filePath)
        {
            long size = 0;
            // Any path that is not an existing file is listed as a folder, and its entries are
            // summed recursively.
            if (!File.Exists(filePath))
            {
                string[] fileSystemEntries = Directory.GetFileSystemEntries(filePath);
                for (int i = 0; i < fileSystemEntries.Length; i++)
                {
                    string s = fileSystemEntries[i];
                    size += GetDirectoryLength(s);
                }
            }
            else
            {
                FileInfo f = new FileInfo(filePath);
                return f.Length;
            }
            return size;
        }

        public float GetDirectoryLengthMB(string dirPath)
        {
            // Example: 5242880 bytes gives 5.0.
            return ((float)GetDirectoryLength(dirPath)) / 1024 / 1024;
        }

        public void DeleteThanSecond(string filePath, int timeSecond)
        {
            DeleteFileThanTick(filePath,System.DateTime.Now.Ticks - timeSecond* System.TimeSpan.TicksPerSecond);
        }

        public void DeleteFileThanTick(string filePath, long ticks)
        {
            // Only files are deleted; folders are walked but kept even when left empty, and a
            // missing path does nothing.
            if (!File.Exists(filePath))
            {
                if (Directory.Exists(filePath))
                {
                    string[] fileSystemEntries = Directory.GetFileSystemEntries(filePath);
                    for (int i = 0; i < fileSystemEntries.Length; i++)
                    {
                        DeleteFileThanTick(fileSystemEntries[i], ticks);
                    }
                }
            }
            else
            {
                FileInfo f = new FileInfo(filePath);
                if (f.CreationTime.Ticks < ticks)
                {
                    DeleteDirec(filePath);
                }
            }
        }

        public void DeleteDirectoryFource(string folderFullName)
        {
            DeleteDirec(folderFullName);   
        }

        public void DeleteDirectory(string folderFullName, int proNum, int timeSecond, int limitDeleteSize, int limitDeleteSizeTo, int luaidProgress, int luaIdFinsh)
        {
            try
            {
                // One request is created and reused; later calls overwrite its fields, and Reset
                // clears the DeleteInfo it points to.
                if (net.DeleteFileRequset.current == null)
                {
                    net.DeleteFileRequset.current = new net.DeleteFileRequset();
                    MonoMoments.Request(net.DeleteFileRequset.current);
                }
                // Reset must come before the scan: it clears DeleteInfo and sets the limits and
                // age cut-off that FindFileInfo reads.
                ixrinia.FileManager.instance.Reset(proNum, timeSecond, limitDeleteSize, limitDeleteSizeTo);
                net.DeleteFileRequset.current.deleteInfo = ixrinia.FileManager.instance.deleteInfo;
                net.DeleteFileRequset.current.folderFullName = folderFullName;
                net.DeleteFileRequset.current.luaidProgress = luaidProgress;
                net.DeleteFileRequset.current.luaIdFinsh = luaIdFinsh;   
                net.DeleteFileRequset.current.deleteInfo.FindFileInfo(folderFullName);
                // Set only after the scan has filled DeleteInfo with files and totals.
                net.DeleteFileRequset.current.status = net.NetStatus.Execute;
            } catch (Exception e)
            {
                Debug.LogError("DeleteDirectory:" + e);
                throw;
            }
        }

        public void SetLimitFileSize(string size)
        {
        }

        public void SetOutOfDiskSpace(int callbackid)
        {
            // Replaces any earlier callback; the script function receives only its id.
            ixrinia.FileManager.instance.outOfDiskSpace = () =>
            {
                if (ProxyLua.BeginPush(callbackid))
                {
                    ProxyLua.EndPCall();
                }
            };
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}

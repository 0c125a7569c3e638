/*
 * Gathers the files under a folder and then deletes them in batches, so a large cleanup can be
 * spread over many calls. FindFileInfo must run first: it fills the file and folder lists, sorts
 * files oldest first when a size limit is set, and records totals. Each DeleteReturnIsDone call
 * then deletes at most proNum files and moves fileIndex on. Once the list is used up, it removes
 * folders that hold no files. Clear resets every field before the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace com.ixrinia
{
    public class DeleteInfo
    {
        public long MaxFileSize = 0;//总大小
        public long MaxFileSizeDelete = 0;
        public int MaxFileNum = 0;//总个数
        public int MaxFileNumDelete = 0;
        public int proNum = 10;
        /// <summary>
        /// Size in bytes; when nonzero the scan collects every file, and the cleanup starts only
        /// once the total reaches it.
        /// </summary>
        public long LimitDeleteSize = 0;
        /// <summary>
        /// Byte count the remaining total is brought down to.
        /// </summary>
        public long LimitDeleteSizeTo = 0;
        public int fileIndex = 0;
        /// <summary>
        /// Cut-off in DateTime ticks; files created before it are collected and deleted whatever
        /// the size.
        /// </summary>
        public long timeTickes = 0;
        private List<System.IO.DirectoryInfo> directoryInfos = new List<DirectoryInfo>();
        private List<System.IO.FileInfo> fileSystemInfos = new List<FileInfo>();

        public void FindFileInfo(String filePath, bool isRoot = true)
        {
            if (!Directory.Exists(filePath))
            {
                return;
            }
            var direc = new DirectoryInfo(filePath);
            var fileInfos = direc.GetFileSystemInfos();
            for (var i = 0; i < fileInfos.Length; ++i)
            {
                var fileInfo = fileInfos[i];
                if (fileInfo is FileInfo)
                {
                    // With no size limit only files older than timeTickes are collected; with one,
                    // all are, since size may force newer files out too.
                    if (LimitDeleteSize != 0 || fileInfo.CreationTime.Ticks < timeTickes)
                    {
                        this.MaxFileNum++;
                        this.fileSystemInfos.Add(fileInfo as FileInfo);
                    }
                }
                else
                {
                    // Recursion runs before the add, so deeper folders come before their parents
                    // in directoryInfos; the root folder is never added.
                    FindFileInfo(fileInfo.FullName, false);

                    this.directoryInfos.Add(fileInfo as DirectoryInfo);
                }
            }

            if (isRoot)
            {
                if (LimitDeleteSize > 0)
                {
                    // Oldest first, so a size-driven cleanup removes the oldest files before newer
                    // ones. Equal times compare as 0, as Sort needs.
                    this.fileSystemInfos.Sort((a, b) =>
                    {
                        if (a.CreationTime.Ticks == b.CreationTime.Ticks)
                        {
                            return 0;
                        }
                        if (a.CreationTime.Ticks > b.CreationTime.Ticks)
                        {
                            return 1;
                        }
                        return -1;
                    });
                }

                foreach (var t in this.fileSystemInfos)
                {
                    MaxFileSize += t.Length;
                }
                MaxFileSizeDelete = MaxFileSize;
                MaxFileNum = fileSystemInfos.Count;
                MaxFileNumDelete = fileSystemInfos.Count;
            }
        }

        public void Clear()
        {
            this.fileSystemInfos.Clear();
            this.directoryInfos.Clear();
            MaxFileSize = 0;
            MaxFileSizeDelete = 0;//总大小
            MaxFileNum = 0;//总个数
            MaxFileNumDelete = 0;
            LimitDeleteSize = 0;
            LimitDeleteSizeTo = 0;
            fileIndex = 0;
            proNum = 10;
            timeTickes = 0;
        }

        public bool DeleteReturnIsDone()
        {
            // Example: with a 50 MB limit and 40 MB found, nothing is deleted, not even files past
            // the cut-off; a limit of 0 never takes this exit.
            if (this.MaxFileSize < this.LimitDeleteSize)
                return true;
            int leftDeleteNum = proNum;
            while (this.fileIndex < this.fileSystemInfos.Count)
            {
                var info = this.fileSystemInfos[this.fileIndex];
                this.fileSystemInfos[this.fileIndex] = null;
                fileIndex++;
                // Example: 60 MB found with a 30 MB target deletes from the oldest on until the
                // remaining count is at or below 30 MB; after that only files older than the
                // cut-off go.
                if (this.MaxFileSizeDelete > this.LimitDeleteSizeTo || info.CreationTime.Ticks < this.timeTickes)
                {
                    this.MaxFileSizeDelete -= info.Length;
                    this.MaxFileNumDelete--;
                    info.Delete();
                    // With proNum 10 and 25 files to delete, calls return false, false, then true;
                    // proNum 0 goes below zero here, never hits 0, and so deletes everything in
                    // one call.
                    if (--leftDeleteNum == 0)
                    {
                        return false;
                    }
                }
            }
            foreach (var t in this.directoryInfos)
            {
                // Only folders with no files at any depth are removed, so files kept in a subfolder
                // keep their parents; Delete(true) also removes the empty subfolders they contain.
                if (t.GetFiles("*", SearchOption.AllDirectories).Length == 0)
                {
                    t.Delete(true);
                }
            }
            return true;
        }
    }
}

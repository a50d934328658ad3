/*
 * Captures one path's timestamps, size, object ID and content hash when the object is constructed;
 * afterwards only Exists looks at the disk again. Size and hash are filled in only when the path
 * is an existing file, so a directory or a vanished path gets length 0 and an empty hash.
 */
using Dordetia.DB;
using System;
using System.IO;
using System.Reflection;

namespace Dordetia.Common
{
    public class FileInfoData
    {
        public FileInfoData(FileInfo fileInfo)
        {
            this.fileInfo = fileInfo;
            this.fullPath = fileInfo.FullName;
            this.CreationTime = fileInfo.CreationTime;
            this.LastWriteTime = fileInfo.LastWriteTime;
            this.LastAccessTime = fileInfo.LastAccessTime;
            if (File.Exists(this.fullPath))
            {
                this.Length = fileInfo.Length;
            }
            else
            {
                this.Length = 0;
            }
            this.objectID = Utils.GetFileObjectID(this.fullPath);

            // An object ID of "0" gets one retry after a 500 ms pause; if the second lookup still
            // returns "0", that value is kept and logged.
            if ("0".Equals(objectID))
            {
                try
                {
                    System.Threading.Thread.Sleep(500);
                }
                catch (Exception)
                {
                }
                this.objectID = Utils.GetFileObjectID(this.fullPath);
                if ("0".Equals(objectID))
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "objectID = 0", null, this.fullPath);
                }
            }
            if (File.Exists(this.fullPath))
            {
                this.hash = Utils.CreateFileHash(this.fullPath);
            }
            else
            {
                this.hash = "";
            }
        }

        private FileInfo fileInfo { get; set; }

        public String fullPath { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public long Length { get; set; }
        public String objectID { get; set; }
        public String hash { get; set; }
        /// <summary>
        /// Checks the disk again instead of using the captured values, and accepts either a file or
        /// a directory at the path.
        /// </summary>
        public bool Exists()
        {
            if (File.Exists(fullPath))
            {
                return true;
            }
            else if (Directory.Exists(fullPath))
            {
                return true;
            }
            return false;
        }
    }
}

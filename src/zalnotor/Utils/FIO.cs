/*
 * File and storage helpers rooted at the app data folder from Program.GetDirectoryAppData. The
 * text readers build the full path, decode the bytes through Security.ReadEncryptedBytes, drop a
 * UTF-8 byte order mark and return the text or its lines. On failure they log through LogEvent and
 * return an empty result. The space helpers query Android StatFs, using the block-count API before
 * Jelly Bean MR2 and the byte API afterwards. The size formatters turn byte counts into short
 * strings with 1024-based units.
 */
using Android.OS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace zalnotor.Utils
{
    internal static class FIO
    {
        /// <summary>
        /// Returns the app data folder plus the directory part of fileName, creating it if asked.
        /// For "data/a.txt" with '/' as separator the part is "data/". A name without a separator
        /// yields an empty part, and the root is returned; a lone leading separator is also
        /// ignored. Returns null after logging if anything throws.
        /// </summary>
        internal static string GetStorageFolder(string fileName, bool create = false)
        {
            try
            {
                string storageFolder = Program.GetDirectoryAppData(true);

                string subFolder = fileName.Substring(0, fileName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                if (!string.IsNullOrEmpty(subFolder) && subFolder != string.Empty + Path.DirectorySeparatorChar)
                {
                    storageFolder = Path.Combine(storageFolder, subFolder);
                }

                if (create && !Directory.Exists(storageFolder))
                {
                    Directory.CreateDirectory(storageFolder);
                }

                return storageFolder;
            }
            catch (Exception e)
            {
                Logging.LogEvent.Log.Error("Error reading storage folder: " + fileName + "\r\n" + e.Message, null);
            }

            return null;
        }

        internal static IList<string> GetLinesFromFile(string fileName)
        {
            IList<string> res = new List<string>();

            try
            {
                string fullFilename = Path.Combine(Program.GetDirectoryAppData(true), fileName);
                // Files are stored XOR-encoded, so the bytes are decoded here before text
                // conversion.
                Byte[] buf = Security.ReadEncryptedBytes(fullFilename);

                int c = 0;
                // The length check keeps the three-byte BOM test in range for files shorter than
                // three bytes.
                if (buf.Length > 2 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf) //BOM UTF8 header
                {
                    c = 3;
                }

                // CRLF is collapsed first so splitting on LF leaves no trailing CR, and text
                // ending in a newline yields a final empty line.
                string text = Encoding.UTF8.GetString(buf, c, buf.Length - c).Replace("\r\n", "\n");
                // On success the result is the split array, which is fixed-size, while the failure
                // path returns an empty List.
                res = text.Split('\n');
            }
            catch (Exception e)
            {
                Logging.LogEvent.Log.Error("Error reading lines of text file: " + fileName + "\r\n" + e.Message, null);
            }

            return res;
        }

        /// <summary>
        /// Decodes the same way as GetLinesFromFile but keeps line breaks as stored. Returns an
        /// empty string on failure.
        /// </summary>
        internal static string ReadFileIntoString(string fileName)
        {
            string res = string.Empty;

            try
            {
                string fullFilename = Path.Combine(Program.GetDirectoryAppData(true), fileName);
                Byte[] buf = Security.ReadEncryptedBytes(fullFilename);

                int c = 0;
                if (buf.Length > 2 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf) //BOM UTF8 header
                {
                    c = 3;
                }

                res = Encoding.UTF8.GetString(buf, c, buf.Length - c);
            }
            catch (Exception e)
            {
                Logging.LogEvent.Log.Error("Error reading text file: " + fileName + "\r\n" + e.Message, null);
            }
            return res;
        }

        /// <summary>
        /// Returns false instead of throwing when the path cannot be built or checked.
        /// </summary>
        internal static bool FileExists(string fileName)
        {
            bool res = false;

            try
            {
                string fullFilename = Path.Combine(Program.GetDirectoryAppData(true), fileName);
                res = File.Exists(fullFilename);
            }
            catch { }

            return res;
        }

        /// <summary>
        /// StatFs reports the whole filesystem that holds folder, so the result is its total minus
        /// available bytes rather than a sum of file sizes. Any failure returns 0.
        /// </summary>
        internal static ulong GetFolderSize(string folder)
        {
            ulong res = 0;
            try
            {
                StatFs statFs = new StatFs(folder);

                // TotalBytes and AvailableBytes exist only from API 18, so older releases multiply
                // block counts by block size.
                if (Build.VERSION.SdkInt < BuildVersionCodes.JellybeanMr2)
                {
                    res = ((ulong)statFs.BlockCount - (ulong)statFs.AvailableBlocks) * (ulong)statFs.BlockSize;
                }
                else
                {
                    res = (ulong)statFs.TotalBytes - (ulong)statFs.AvailableBytes;
                }

                statFs.Dispose();
            }
            catch
            {
            }

            return res;
        }

        /// <summary>
        /// Reports the data subfolder's figure to the console rather than to the log file.
        /// </summary>
        internal static void LogLocalFolderSize()
        {
            string storageFolder = Path.Combine(Program.GetDirectoryAppData(true), "data");
            ulong iSize = GetFolderSize(storageFolder);
            System.Console.WriteLine("Folder: " + storageFolder + " Size: " + GetSizeString(iSize, 1024, 10, " "));
        }

        /// <summary>
        /// Unlike GetFolderSize this method has no catch, so a bad path throws to the caller.
        /// </summary>
        internal static ulong GetFreeSpace(string folder)
        {
            ulong spaceRes = 0;

            StatFs statFs = new StatFs(folder);

            if (Build.VERSION.SdkInt < BuildVersionCodes.JellybeanMr2)
            {
                spaceRes = ((ulong)statFs.AvailableBlocks * (ulong)statFs.BlockSize);
            }
            else
            {
                spaceRes = (ulong)statFs.AvailableBytes;
            }

            statFs.Dispose();

            return spaceRes;
        }

        /// <summary>
        /// Divides by 1024 three times, then shows one optional decimal below 10 and whole numbers
        /// from 10 up. 1.5 GiB gives "1.5 GB", exactly 5 GiB gives "5 GB", and 12.3 gives "12 GB".
        /// Formatting uses the current culture's decimal separator.
        /// </summary>
        internal static string GetSizeStringInGB(ulong sizeInBytes)
        {
            double val = sizeInBytes / 1024.0 / 1024 / 1024;

            if (val < 10)
            {
                return string.Format("{0:0.#} GB", val);
            }
            else
            {
                return string.Format("{0:F0} GB", val); //F0
            }
        }

        /// <summary>
        /// Walks up through B, KB, MB, GB and TB. promoteLimit decides when to move to the next
        /// unit and decimalLimit when to drop the single decimal. With the defaults, 500 gives "500
        /// B", 1536 gives "1.5 KB" and 20480 gives "20 KB". The divisor is always 1024 whatever
        /// promoteLimit is, and TB has no upper bound.
        /// </summary>
        internal static string GetSizeString(ulong sizeInBytes, double promoteLimit = 1024, double decimalLimit = 10, string separator = " ")
        {
            if (sizeInBytes < promoteLimit)
            {
                return string.Format("{0}{1}B", sizeInBytes, separator);
            }

            double val = sizeInBytes / 1024.0;

            if (val < decimalLimit)
            {
                return string.Format("{0:F1}{1}KB", val, separator);
            }
            else if (val < promoteLimit)
            {
                return string.Format("{0:F0}{1}KB", val, separator);
            }

            val = val / 1024;

            if (val < decimalLimit)
            {
                return string.Format("{0:F1}{1}MB", val, separator);
            }
            else if (val < promoteLimit)
            {
                return string.Format("{0:F0}{1}MB", val, separator);
            }

            val = val / 1024;

            if (val < decimalLimit)
            {
                return string.Format("{0:F1}{1}GB", val, separator);
            }
            else if (val < promoteLimit)
            {
                return string.Format("{0:F0}{1}GB", val, separator);
            }

            val = val / 1024;

            if (val < decimalLimit)
            {
                return string.Format("{0:F1}{1}TB", val, separator);
            }
            else
            {
                return string.Format("{0:F0}{1}TB", val, separator);
            }
        }




    }//class
}//namespace

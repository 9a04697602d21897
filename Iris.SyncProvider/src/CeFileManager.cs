using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Iris.SyncProvider
{
    /// <summary>
    /// The RAPI calls that reach a connected Windows CE device, and two helpers built on them.
    /// Device paths use backslashes and are matched case-insensitively, as Windows CE does.
    /// </summary>
    public static class CeFileManager
    {
        public const uint CE_GENERIC_READ = 0x80000000;
        public const uint CE_GENERIC_WRITE = 0x40000000;
        public const int CE_OPEN_EXISTING = 3;
        public const int CE_FILE_ATTRIBUTE_NORMAL = 0x80;
        public const int CE_FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const int CE_INVALID_HANDLE = -1;

        public enum CeGetWindowCmd
        {
            GW_HWNDNEXT = 2,
            GW_CHILD = 5
        }

        /// <summary>
        /// A file found on the device. The file times are FILETIMEs kept as two 32-bit halves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CE_FIND_DATA
        {
            public int dwFileAttributes;
            public uint ftCreationTimeLow;
            public uint ftCreationTimeHigh;
            public uint ftLastAccessTimeLow;
            public uint ftLastAccessTimeHigh;
            public uint ftLastWriteTimeLow;
            public uint ftLastWriteTimeHigh;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwOID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeRapiInit();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeRapiUninit();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeRapiGetError();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeFindFirstFile(string lpFileName, ref CE_FIND_DATA lpFindFileData);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeFindNextFile(int hFindFile, ref CE_FIND_DATA lpFindFileData);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeFindClose(int hFindFile);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeCreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode,
            int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeReadFile(int hFile, byte[] lpBuffer, int nNumberOfbytesToRead, out int lpNumberOfbytesRead, int lpOverlapped);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeWriteFile(int hFile, byte[] lpBuffer, int nNumberOfbytesToWrite, out int lpNumberOfbytesWritten, int lpOverlapped);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeCloseHandle(int hObject);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeCreateDirectory(string lpPathName, int lpSecurityAttributes);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CeGetWindow(IntPtr hWnd, CeGetWindowCmd uCmd);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CeGetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Searches the device from the device root for a file whose path ends with fileName,
        /// which may hold folders.
        /// </summary>
        /// <param name="fileName">Name of the file, e.g. IrisPda.exe or \GMap.NET\TileDBv3\en\Data.sdf</param>
        /// <param name="filePath">Device path of the first file found, with backslashes</param>
        /// <returns>True when the file was found</returns>
        public static bool FindFileInMobile(string fileName, ref string filePath)
        {
            return FindFileInMobile(fileName, ref filePath, string.Empty);
        }

        /// <summary>
        /// Searches the device from the folder root (the device root when empty) for a file whose
        /// path ends with fileName.
        /// </summary>
        public static bool FindFileInMobile(string fileName, ref string filePath, string root)
        {
            string ending = @"\" + fileName.Replace('/', '\\').TrimStart('\\');
            try
            {
                CeRapiInit();
                string found = FindFile(ToDevicePath(root), ending);
                if (found == null)
                    return false;
                filePath = found;
                return true;
            }
            finally
            {
                CeRapiUninit();
            }
        }

        /// <summary>
        /// Creates a folder on the device. False when it could not be made, e.g. because it exists
        /// already or because no device is connected.
        /// </summary>
        public static bool CreateDirectoryOnMobile(string path)
        {
            try
            {
                CeRapiInit();
                return CeCreateDirectory(ToDevicePath(path), 0) != 0;
            }
            finally
            {
                CeRapiUninit();
            }
        }

        // The paths on the PC side may come back with slashes from Path calls.
        private static string ToDevicePath(string path)
        {
            return (path ?? string.Empty).Replace('/', '\\').TrimEnd('\\');
        }

        // Depth-first search of folder for a file whose path ends with ending.
        private static string FindFile(string folder, string ending)
        {
            CE_FIND_DATA data = new CE_FIND_DATA();
            int handle = CeFindFirstFile(folder + @"\*", ref data);
            if (handle == CE_INVALID_HANDLE)
                return null;

            try
            {
                do
                {
                    string path = folder + @"\" + data.cFileName;
                    if ((data.dwFileAttributes & CE_FILE_ATTRIBUTE_DIRECTORY) != 0)
                    {
                        string found = FindFile(path, ending);
                        if (found != null)
                            return found;
                    }
                    else if (path.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
                    {
                        return path;
                    }
                }
                while (CeFindNextFile(handle, ref data) != 0);
            }
            finally
            {
                CeFindClose(handle);
            }

            return null;
        }
    }
}

// Stand-in for the Windows drives (System.IO.DriveInfo) off Windows, where there is no drive C:.
// A drive root such as C:\ or a folder is mapped to the mounted file system that holds it here
// (as MONO_IOMAP drops drive letters), and every figure comes from System.IO.DriveInfo.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AppAccessLog
{
    class DriveInfo
    {
        readonly System.IO.DriveInfo drive;

        public DriveInfo(string driveName)
        {
            string path = Path.GetFullPath(Regex.Replace(driveName, "^[A-Za-z]:", "").Replace('\\', '/'));
            drive = System.IO.DriveInfo.GetDrives()
                .Where(d => path.StartsWith(d.RootDirectory.FullName))
                .OrderBy(d => d.RootDirectory.FullName.Length)
                .Last();
        }

        public long AvailableFreeSpace
        {
            get { return drive.AvailableFreeSpace; }
        }

        public long TotalSize
        {
            get { return drive.TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return drive.TotalFreeSpace; }
        }
    }
}

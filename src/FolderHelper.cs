/*
 * Builds paths under the folder of the assembly that defines the reference object's runtime type,
 * adding zero, one or two subfolders and then a file name. Only a path string is produced; nothing
 * checks that the file exists.
 */
using System.IO;
using System.Reflection;

namespace DMSHelper
{
    public class FolderHelper
    {
        private object _referenceObject;

        public FolderHelper(object referenceObject)
        {
            _referenceObject = referenceObject;
        }

        public string LocalFileFullPath(string fileName)
        {
            // Path.Combine drops the earlier parts when a later one is rooted, so an absolute
            // fileName comes back unchanged.
            return Path.Combine(Path.GetDirectoryName(_referenceObject.GetType().Assembly.Location), fileName);
        }

        public string LocalFileFullPath(string extraFolder, string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(_referenceObject.GetType().Assembly.Location), extraFolder, fileName);
        }

        public string LocalFileFullPath(string extraFolder1, string extraFolder2, string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(_referenceObject.GetType().Assembly.Location), extraFolder1, extraFolder2, fileName);
        }
    }
}

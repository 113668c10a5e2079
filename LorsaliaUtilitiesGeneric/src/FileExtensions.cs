using System.IO;

namespace Lorsalia.Utilities.Generic
{
    public static class FileExtensions
    {
        /// <summary>
        /// Deletes the file at the path, never throwing. False when the delete failed; a missing
        /// file counts as deleted.
        /// </summary>
        public static bool DeleteFileIfPossible(this string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

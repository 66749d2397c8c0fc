using System;
using System.IO;
using MapInfo.Types.Data;

namespace DriveTime
{
    public static class MapInfoDataAccessLibraryHelper
    {
        // A table is a .tab file and the files beside it with the same name.
        private static readonly string[] TableFileExtensions = { ".tab", ".dat", ".map", ".id", ".ind", ".tda", ".tma" };

        /// <summary>Deletes the table's files.</summary>
        public static void DropTable(string path)
        {
            foreach (var extension in TableFileExtensions)
            {
                var file = Path.ChangeExtension(path, extension);
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Tells whether the data engine can write the table's file. False when the table has no
        /// file that can be opened.
        /// </summary>
        public static bool GetTableOpenCapabilities(ITable table, out TableOperations operations)
        {
            operations = TableOperations.ReadOnly;
            var path = table?.FullPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    operations = TableOperations.ReadWrite;
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                // The file is there but can only be read.
            }
            return true;
        }
    }
}

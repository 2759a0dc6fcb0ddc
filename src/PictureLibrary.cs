using System;
using System.Collections.Generic;
using System.IO;

namespace CustomPaintings
{
    // A folder or a picture of the picture menu
    internal struct LibraryEntry
    {
        public string Path;
        public bool IsFolder;

        // The last part of the path; a drive root keeps the whole path
        public string Name
        {
            get
            {
                string name = System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
                return string.IsNullOrEmpty(name) ? Path : name;
            }
        }
    }

    internal static class PictureLibrary
    {
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg" };

        // The Picture folders setting: folders separated by ';', blanks and repeats dropped
        public static List<string> ParseFolders(string setting)
        {
            List<string> folders = new List<string>();
            foreach (string part in (setting ?? "").Split(';'))
            {
                string folder = part.Trim();
                if (folder.Length > 0 && !folders.Exists(
                        f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
                {
                    folders.Add(folder);
                }
            }
            return folders;
        }

        // Sub-folders, then PNG and JPG pictures, each sorted by name. A folder that cannot be
        // read lists nothing, and problem says why
        public static List<LibraryEntry> List(string folder, out string problem)
        {
            problem = null;
            List<LibraryEntry> entries = new List<LibraryEntry>();
            try
            {
                string[] folders = Directory.GetDirectories(folder);
                string[] pictures = Array.FindAll(Directory.GetFiles(folder), path =>
                    Array.IndexOf(Extensions, Path.GetExtension(path).ToLowerInvariant()) >= 0);
                Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
                Array.Sort(pictures, StringComparer.OrdinalIgnoreCase);
                foreach (string path in folders)
                {
                    entries.Add(new LibraryEntry { Path = path, IsFolder = true });
                }
                foreach (string path in pictures)
                {
                    entries.Add(new LibraryEntry { Path = path });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is ArgumentException || ex is NotSupportedException)
            {
                entries.Clear();
                problem = "Could not read " + folder + ":\n" + ex.Message;
            }
            return entries;
        }

        // The entries whose name holds the query, in any case; an empty query keeps all
        public static List<LibraryEntry> Filter(List<LibraryEntry> listing, string query)
        {
            string text = (query ?? "").Trim();
            return listing.FindAll(entry => text.Length == 0 ||
                entry.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static int PageCount(int count, int perPage)
        {
            return Math.Max(1, (count + perPage - 1) / perPage);
        }
    }
}

// Replacement for the product's libraries AceMgdUtils and AceCommonWrapper: only the members that
// the add-in and AceDriverTest call. The database file is this replacement's own plainest format:
// one header line. Each call prints one line.
using System;
using System.Drawing;
using System.IO;

namespace AceMgdUtils
{
    public class MDBAccessWrap
    {
        const string Header = "MDB stand-in, format ";
        FileStream db;

        /// <summary>
        /// Creates the database file, or overwrites it; false when it can't be written.
        /// </summary>
        public bool CreateDB(string path, int format)
        {
            try
            {
                File.WriteAllText(path, Header + format + "\n");
            }
            catch (Exception)
            {
                return false;
            }
            Console.WriteLine("[AceMgdUtils] database created: " + path);
            return true;
        }

        /// <summary>
        /// Opens a file that CreateDB made and holds it open until CloseDB.
        /// </summary>
        public void OpenDB(string path)
        {
            if (!File.ReadAllText(path).StartsWith(Header))
                throw new InvalidDataException(path + " is not a database");
            CloseDB();
            db = File.Open(path, FileMode.Open);
            Console.WriteLine("[AceMgdUtils] database opened: " + path);
        }

        public void CloseDB()
        {
            if (db == null)
                return;
            Console.WriteLine("[AceMgdUtils] database closed: " + db.Name);
            db.Dispose();
            db = null;
        }

        public void ShowDbEngineError()
        {
            Console.WriteLine("[AceMgdUtils] database engine error: the engine is not installed or can't connect");
        }
    }

    public static class InfoCenterUtil
    {
        public static void InfoCenterSearch(string query, bool modFileFound)
        {
            Console.WriteLine("[AceMgdUtils] search: " + query + " (acade.rx found: " + modFileFound + ")");
        }
    }

    public static class General
    {
        /// <summary>
        /// A blank placeholder of the given size in place of the product icon.
        /// </summary>
        public static Icon GetProductIcon(int width, int height)
        {
            return Icon.FromHandle(new Bitmap(width, height).GetHicon());
        }
    }
}

namespace AceCommonWrapper
{
    public static class Common
    {
        public const string ACE_HELPFILENAME = "AceHelp.chm";
    }
}

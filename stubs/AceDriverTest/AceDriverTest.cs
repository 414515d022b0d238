// Stand-in for the database engine's connection test program: exits 0 when a scratch database can
// be created, opened and closed through MDBAccessWrap, and 1 when it can't.
using System;
using System.IO;

class AceDriverTest
{
    static int Main()
    {
        string path = Path.Combine(Path.GetTempPath(), "acedrivertest-" + Guid.NewGuid().ToString("N") + ".mdb");
        var db = new AceMgdUtils.MDBAccessWrap();
        try
        {
            if (!db.CreateDB(path, 1))
                return 1;
            db.OpenDB(path);
            db.CloseDB();
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
        finally
        {
            File.Delete(path);
        }
    }
}

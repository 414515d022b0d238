/*
 * Acts as the AutoCAD extension entry point and checks that the ACE OLE DB provider is present and
 * usable before loading anything else. Initialize runs a registry check and then a connection
 * test. If either fails, it only hooks the Idle event, and AcadLoaded then shows an error, closes
 * every document and quits. On success it opens a temporary MDB database, loads the modules listed
 * in acade.rx, rebrands the UI and hooks the InfoCenter search. Terminate undoes these steps in
 * reverse, but only when both checks passed, using the flags and the loaded-module list that
 * Initialize left behind.
 */
using System;
using System.Collections.Generic;
using Autodesk;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Internal.InfoCenter;
using Autodesk.Windows;
using Autodesk.Private.Windows.ToolBars;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Internal;
using DBApp = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;
using Win = Autodesk.AutoCAD.Windows;
using AceCommonWrapper;

namespace AceLoader
{
    public class AceLoader : IExtensionApplication
    {
        #region Private variables

        /// <summary>
        /// Starts true and is reset on every IsAceDriverInstalled call. AcadLoaded and Terminate
        /// read it to tell whether Initialize took the failure path.
        /// </summary>
        bool bAceDriverInstalled = true;
        const string DRIVERTESTFILE = "AceDriverTest.exe";
        /// <summary>
        /// Set by LoadWDARXModules when acade.rx is found on the search path or through the
        /// relative Acade folder, and passed on to the InfoCenter search.
        /// </summary>
        bool bAcade;
        AceMgdUtils.MDBAccessWrap util = new AceMgdUtils.MDBAccessWrap();
        /// <summary>
        /// Paths of loaded arx/crx modules, newest first because each one is inserted at index 0,
        /// so UnloadWDARXModules releases them in reverse load order. It stays null until the first
        /// module loads.
        /// </summary>
        List<string> loadedArxListReversed;

        /// <summary>
        /// Defaults to false; only TestDBConnection sets it to true.
        /// </summary>
        bool bIsAbleToConnect;
        #endregion Private variables

        #region Public and Private Static Methods

        [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID")]
        static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// Resolves the provider's ProgID to a CLSID and reads the registered InprocServer32 DLL
        /// path from the classes root. It reports the driver as installed only if that DLL exists
        /// and a resource DLL exists in a fixed subfolder beside it; any failed step falls through
        /// to false.
        /// </summary>
        private bool IsAceDriverInstalled()
        {
            bAceDriverInstalled = true;

            Guid clsid;
            // CLSIDFromProgID returns an HRESULT, and 0 means success, so an unregistered ProgID
            // goes straight to the false result.
            if (CLSIDFromProgID("Microsoft.ACE.OLEDB.12.0", out clsid) == 0)
            {
                using (var classesRoot = Microsoft.Win32.Registry.ClassesRoot)
                {
                    // The "B" format wraps the GUID in braces, which is the form used for key
                    // names under CLSID.
                    var key = @"CLSID\" + clsid.ToString("B") + @"\InprocServer32";
                    using (var handlerCLSIDKey = classesRoot.OpenSubKey(key))
                        if (handlerCLSIDKey != null)
                        {
                            // GetValue(null) reads the key's default value. If that value is
                            // missing or not a string, regpath is null and File.Exists returns
                            // false.
                            var regpath = handlerCLSIDKey.GetValue(null) as string;
                            if (System.IO.File.Exists(regpath))
                            {
                                var regdir = System.IO.Path.GetDirectoryName(regpath);
                                var file = regdir + @"\1033\ACEWSTR.DLL";
                                if (System.IO.File.Exists(file))
                                    return bAceDriverInstalled;
                            }
                        }
                }
            }
            bAceDriverInstalled = false;
            return bAceDriverInstalled;
        }

        /// <summary>
        /// In a 64-bit process, runs a helper executable from the acade folder beside acad.exe and
        /// blocks until it exits. Exit code 0 means the connection works. Any exception, such as
        /// acad.exe or the helper not being found, yields false.
        /// </summary>
        private bool TestDBConnection()
        {
            try
            {
                // IntPtr.Size is 4 in a 32-bit process.
                if (IntPtr.Size == 4)
                {
                    //Test does not work with Ace 32-bit
                    bIsAbleToConnect = true;
                    return bIsAbleToConnect;
                }

                string acadExeFullPath = DBApp.Current.FindFile("acad.exe", null, FindFileHint.Default);
                string acadExeDir = System.IO.Path.GetDirectoryName(acadExeFullPath);
                // For example, acad.exe in C:\App gives C:\App\acade\AceDriverTest.exe.
                string processpath = System.IO.Path.Combine(acadExeDir, "acade", DRIVERTESTFILE);

                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(processpath);
                // Starting the executable directly, without the shell, lets the code read ExitCode
                // after the process exits.
                psi.UseShellExecute = false;
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    p.StartInfo = psi;
                    p.Start();
                    p.WaitForExit();
                    // A nonzero exit code leaves the flag unchanged, which is false unless it was
                    // set earlier.
                    if (p.ExitCode == 0)
                        bIsAbleToConnect = true;
                }

                return bIsAbleToConnect;
            }
            catch (System.Exception)
            {
                bIsAbleToConnect = false;
            }
            return bIsAbleToConnect;
        }

        #endregion Public and Private Static Methods

        #region Public and Private Non-Static Methods

        /// <summary>
        /// Creates the temporary database file and opens it, which keeps a connection alive through
        /// util until UnloadMDBDriver closes it. Errors are swallowed so startup continues.
        /// </summary>
        private void LoadMDBDriver()
        {
            try
            {
                if (util.CreateDB(DummyLoadMDBFile, 1) )
                {
                   
                    util.OpenDB(DummyLoadMDBFile);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Closes the connection that LoadMDBDriver opened and deletes the temporary file. Errors
        /// are ignored so Terminate can go on.
        /// </summary>
        private void UnloadMDBDriver()
        {
            try
            {
                util.CloseDB();
                if (System.IO.File.Exists(DummyLoadMDBFile))
                {
                    System.IO.File.Delete(DummyLoadMDBFile);
                }
            }
            catch
            {
            }

        }

        public void Initialize()
        {
            // The checks short-circuit: if the driver is missing, TestDBConnection never runs and
            // bIsAbleToConnect stays false.
            if (!IsAceDriverInstalled() || !TestDBConnection())
            {
                // Quitting is deferred to the Idle event instead of happening inside Initialize.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(AcadLoaded);
                return;
            }

            LoadMDBDriver();           

            // The title bar and icons change only when acade.rx was located and its module list
            // was processed.
            if (LoadWDARXModules())
            {
                UIUtils.UpdateTitleBarAndIcons();
            }

            ComponentManager.InfoCenterPaletteManager.ICQuery += new EventHandler<InfoToolbarItemClickedEventArgs>(InfoCenterPaletteManager_ICQuery);
            if (Autodesk.AutoCAD.ApplicationServices.Application.IsConnectEnabled())
            {
                ((ToolBarControl)ComponentManager.InfoCenterToolBar).Source.Items[8].IsEnabled = true;
            }

            if (CipUtils.Instance().IsOperational())
            {
                Autodesk.AutoCAD.Internal.CipUtils.Instance().WaypointReachedWithNoState("W_ACE_ACELAUNCHED");
            }
        }

        /// <summary>
        /// Runs on Idle only after a failed check. Removing the handler with a new delegate works
        /// because delegates to the same method and target compare equal, so the error is shown
        /// once. Documents are closed without saving before Quit.
        /// </summary>
        private void AcadLoaded(object sender, EventArgs e)
        {
            if (!bAceDriverInstalled || !bIsAbleToConnect)
            {
                util.ShowDbEngineError();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(AcadLoaded);
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    doc.CloseAndDiscard();
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
            }
        }

        private void InfoCenterPaletteManager_ICQuery(object sender, InfoToolbarItemClickedEventArgs e)
        {

            // Only queries from palette index 0 go to the search, with bAcade telling it whether
            // acade.rx was found.
            if (e.PaletteIndex == 0)
            {
                AceMgdUtils.InfoCenterUtil.InfoCenterSearch(e.QueryText, bAcade);

            }
        }

        public void Terminate()
        {
            // This matches Initialize's failure path, which registered no handlers and loaded no
            // modules, so there is nothing to undo.
            if (!bAceDriverInstalled || !bIsAbleToConnect)
                return;

            ComponentManager.InfoCenterPaletteManager.ICQuery -= new EventHandler<InfoToolbarItemClickedEventArgs>(InfoCenterPaletteManager_ICQuery);
           
            // Modules are unloaded before the temporary database is closed, the reverse of the
            // order Initialize used.
            UnloadWDARXModules();
            UnloadMDBDriver();
        }


        /// <summary>
        /// Locates acade.rx, reads it line by line and loads each listed arx/crx module or dll.
        /// Required modules that cannot be found or loaded are collected and printed at the end. It
        /// returns false only when acade.rx cannot be located either way or when an error escapes
        /// the loop; failures of individual modules still return true.
        /// </summary>
        bool LoadWDARXModules()
        {
            // With no document open there is no editor, so the messages below are skipped.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            try
            {
                string acaderx = "acade.rx";
                string acadrxpath = string.Empty;
                try
                {
                    acadrxpath = DBApp.Current.FindFile(acaderx, null, FindFileHint.Default);
                    bAcade = true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // Only a not-found error triggers the second lookup in the Acade folder one
                    // level up. Any other runtime error is rethrown to the outer catch, which
                    // returns false.
                    if (ex.ErrorStatus == ErrorStatus.FileNotFound)
                    {
                        try
                        {
                            acadrxpath = DBApp.Current.FindFile("..\\Acade\\" + acaderx, null, FindFileHint.Default);
                            bAcade = true;
                        }
                        catch
                        {
                            ed?.WriteMessage(AceLoaderRes.IDS_MODFILE_ERR + "\n");
                            bAcade = false;
                            return false;
                        }
                    }
                    else
                        throw;
                }
                List<string> unloadedList = new List<string>();
                using (System.IO.FileStream fsOpen = new System.IO.FileStream(acadrxpath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {

                    ed?.WriteMessage(AceLoaderRes.IDS_ARXLOAD_LAPP +"\n");
                    System.IO.StreamReader reader = new System.IO.StreamReader(fsOpen);
                    
                    string line;
                    string trimmedLine;
                   

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0)
                            continue;

                        trimmedLine = line.Trim();
                        // Lines that start with ';' or a null character are skipped.
                        if (trimmedLine[0] == ';' || trimmedLine[0] == '\0')
                            continue;

                        if (trimmedLine[0] == '/' && trimmedLine.Length > 1 && trimmedLine[1] == '/')
                            continue; // rem

                        short i = 0;
                        // Counts the leading '?' markers and any whitespace after them. For
                        // example, "? foo.arx" gives i = 2 and looks up "foo.arx" as optional,
                        // while "foo.arx" gives i = 0 and is required. Position 0 cannot hold
                        // whitespace because the line is already trimmed.
                        for (; i < trimmedLine.Length && (trimmedLine[i] == '?' || (i > 0 && char.IsWhiteSpace(trimmedLine[i]))); i++);

                        bool bRequired = (i == 0); // ? denotes an optional module
                        string path = string.Empty;
                        try
                        {
                            if (i > 0)
                            {
                                path = DBApp.Current.FindFile(trimmedLine.Substring(i), null, FindFileHint.Default);
                            }
                            else
                            {
                                path = DBApp.Current.FindFile(trimmedLine, null, FindFileHint.Default);
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // A required entry that cannot be found is reported by its text from
                            // acade.rx; an optional entry is dropped silently.
                            if (bRequired)
                                unloadedList.Add(trimmedLine);
                            continue;
                        }

                        string vaacModulePath;
                        // The extension is taken without its dot, so "x.arx" gives "arx".
                        string ext = System.IO.Path.GetExtension(path).TrimStart('.');
                        if (ext == "arx" || ext == "crx")
                        {
                            // These two modules load only when all four companion vaac modules are
                            // found. If any lookup returns empty or throws, the entry is skipped
                            // without being listed as unloaded.
                            if (path.ToLower().Contains("aceaddin.arx") || path.ToLower().Contains("aceetransmit.arx"))
                            {
                                try
                                {
                                    vaacModulePath = DBApp.Current.FindFile("vaac_addin.arx", null, FindFileHint.ArxApplication);
                                    if (vaacModulePath == null || vaacModulePath == string.Empty)
                                        continue;

                                    vaacModulePath = DBApp.Current.FindFile("vaac_service.arx", null, FindFileHint.ArxApplication);
                                    if (vaacModulePath == null || vaacModulePath == string.Empty)
                                        continue;

                                    vaacModulePath = DBApp.Current.FindFile("VaAc_startupUI.arx", null, FindFileHint.ArxApplication);
                                    if (vaacModulePath == null || vaacModulePath == string.Empty)
                                        continue;
                                    vaacModulePath = DBApp.Current.FindFile("VaAc_Verticals.arx", null, FindFileHint.ArxApplication);
                                    if (vaacModulePath == null || vaacModulePath == string.Empty)
                                        continue;
                                }
                                catch (Autodesk.AutoCAD.Runtime.Exception){
                                    continue;
                                }
                            }

                            try
                            {
                                SystemObjects.DynamicLinker.LoadModule(path, false, false);
                                if (loadedArxListReversed == null)
                                    loadedArxListReversed = new List<string>();
                                // The path is recorded as soon as LoadModule returns, before the
                                // IsModuleLoaded check below, so a module reported as not loaded
                                // still ends up on the unload list.
                                loadedArxListReversed.Insert(0, path);
                            }
                            catch
                            {
                                if (bRequired)
                                    unloadedList.Add(path);
                                continue;
                            }

                            string filename = System.IO.Path.GetFileName(path);
                            // IsModuleLoaded is queried by file name, not by full path.
                            if (!SystemObjects.DynamicLinker.IsModuleLoaded(filename) && bRequired)
                                unloadedList.Add(path);
                        }
                        else if (ext == "dll")
                        {
                            try
                            {
                                // A dll is loaded as a managed extension and is not recorded in
                                // loadedArxListReversed, so UnloadWDARXModules does not touch it.
                                Autodesk.AutoCAD.Runtime.ExtensionLoader.Load(path);
                            }
                            catch
                            {
                                if (bRequired)
                                    unloadedList.Add(path);
                                continue;
                            }

                            string filename = System.IO.Path.GetFileName(path);
                            if (!Autodesk.AutoCAD.Runtime.ExtensionLoader.IsLoaded(filename) && bRequired)
                                unloadedList.Add(path);
                        }
                        else
                        {
                            // Any other extension counts as not loaded when the entry is required.
                            if (bRequired)
                                unloadedList.Add(trimmedLine);
                        }

                            
                           
                    }

                }

                if (unloadedList.Count > 0)
                {
                    ed?.WriteMessage(AceLoaderRes.IDS_ARXLOAD_ULM + "\n");
                    foreach (string module in unloadedList)
                        ed?.WriteMessage(module + "\n");
                }
                                
                ed?.WriteMessage(AceLoaderRes.IDS_ARXLOAD_LAC + "\n");
                    
               
                return true;
            }
            catch
            {
                // Reached when a rethrown lookup error or a failure reading acade.rx escapes. The
                // caller then skips the title bar update.
                ed?.WriteMessage(AceLoaderRes.IDS_ARXLOAD_UOA + "\n");
                ed?.WriteMessage(AceLoaderRes.IDS_ARXLOAD_AENTLOADED + "\n");
                return false;
            }
        }

        /// <summary>
        /// Unloads in the stored newest-first order and ignores each failure, so one module's error
        /// does not stop the rest.
        /// </summary>
        void UnloadWDARXModules()
        {
            if (loadedArxListReversed == null)
                return;

            foreach (string module in loadedArxListReversed)
            {
                try
                {
                    SystemObjects.DynamicLinker.UnloadModule(module, false);
                }
                catch { }
            }
        }
        #endregion Private Non-Static Methods
        
        #region Public and Private Non-Static Properties

        /// <summary>
        /// A fixed file name in the temp folder, rebuilt on each access, so LoadMDBDriver and
        /// UnloadMDBDriver work on the same path.
        /// </summary>
        string DummyLoadMDBFile
        {
            get
            {
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dummyload.mdb");
            }
        }


        #endregion Public and Private Non-Static Properties



    }
}

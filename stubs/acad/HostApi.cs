// Stand-in for the CAD host's managed API: only the members that the add-in calls, in the
// namespaces that it imports. Each thing that the add-in asks of the host prints one line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus
    {
        /// <summary>
        /// AutoCAD's ErrorStatus has many values; this stub defines only the one that its own
        /// LoadModule and FindFile throw.
        /// </summary>
        FileNotFound
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public class DynamicLinker
    {
        readonly List<string> modules = new List<string>();

        public void LoadModule(string fileName, bool printErrors, bool asCommand)
        {
            if (!File.Exists(fileName))
                throw new Exception(ErrorStatus.FileNotFound);
            modules.Add(fileName);
            Console.WriteLine("[host] module loaded: " + fileName);
        }

        public bool IsModuleLoaded(string name)
        {
            return modules.Any(m => string.Equals(Path.GetFileName(m), name, StringComparison.OrdinalIgnoreCase));
        }

        public bool UnloadModule(string fileName, bool asCommand)
        {
            if (!modules.Remove(fileName))
                return false;
            Console.WriteLine("[host] module unloaded: " + fileName);
            return true;
        }
    }

    public static class ExtensionLoader
    {
        /// <summary>
        /// The add-ins created so far, oldest first.
        /// </summary>
        internal static readonly List<IExtensionApplication> Applications = new List<IExtensionApplication>();

        /// <summary>
        /// Loads the assembly, then creates each add-in class in it and calls its Initialize.
        /// </summary>
        public static void Load(string fileName)
        {
            Assembly assembly = Assembly.LoadFrom(fileName);
            Console.WriteLine("[host] extension loaded: " + fileName);
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || !typeof(IExtensionApplication).IsAssignableFrom(type))
                    continue;
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                Applications.Add(application);
                application.Initialize();
            }
        }

        public static bool IsLoaded(string fileName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(a => !a.IsDynamic && string.Equals(Path.GetFileName(a.Location), fileName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint
    {
        Default,
        ArxApplication
    }

    public class Database
    {
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>
        /// The folders that FindFile searches in order: the host's own folder, then the support folders.
        /// </summary>
        public List<string> SearchPath { get; } = new List<string> { Path.GetDirectoryName(typeof(HostApplicationServices).Assembly.Location) };

        /// <summary>
        /// The full path of the first file of that name, relative names taken against each folder.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            foreach (string folder in SearchPath)
            {
                string path = Path.Combine(folder, fileName);
                if (File.Exists(path))
                    return path;
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Application
    {
        public static bool IsConnectEnabled()
        {
            return true;
        }

        public static void InvokeHelp(string helpFile, string topic)
        {
            Console.WriteLine("[host] help opened: " + helpFile + ", topic \"" + topic + "\"");
        }
    }

    public class Editor
    {
        public void WriteMessage(string message)
        {
            // This stub prints the message exactly as given and has no overload that takes format
            // arguments, while AutoCAD's Editor.WriteMessage formats the message with the
            // arguments that follow it.
            Console.Write(message);
        }
    }

    public class Document
    {
        internal Document(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Editor Editor { get; } = new Editor();

        public void CloseAndDiscard()
        {
            Core.Application.DocumentManager.Documents.Remove(this);
            Console.WriteLine("[host] document closed without saving: " + Name);
        }
    }

    public class DocumentCollection : IEnumerable
    {
        internal readonly List<Document> Documents = new List<Document>();

        /// <summary>
        /// The document opened last.
        /// </summary>
        public Document MdiActiveDocument => Documents.LastOrDefault();

        public Document Open(string fileName)
        {
            var document = new Document(fileName);
            Documents.Add(document);
            return document;
        }

        /// <summary>
        /// Runs over a copy, so that documents can close while the caller runs over them.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Documents.ToArray().GetEnumerator();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static event EventHandler Idle;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Autodesk.AutoCAD.Windows.Window MainWindow { get; } = new Autodesk.AutoCAD.Windows.Window();

        public static bool QuitRequested { get; set; }

        public static void Quit()
        {
            // Here Quit only sets the flag that the host loop and the tests read, and prints a
            // line; in AutoCAD, Application.Quit closes the program.
            QuitRequested = true;
            Console.WriteLine("[host] quitting");
        }

        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        string text = "";

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                Console.WriteLine("[host] main window title: " + value);
            }
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>
    /// The usage-data service.
    /// </summary>
    public class CipUtils
    {
        static readonly CipUtils instance = new CipUtils();

        public static CipUtils Instance()
        {
            return instance;
        }

        public bool IsOperational()
        {
            return true;
        }

        public void WaypointReachedWithNoState(string name)
        {
            Console.WriteLine("[host] usage-data waypoint: " + name);
        }
    }
}

namespace Autodesk.Internal.InfoCenter
{
    public class InfoToolbarItemClickedEventArgs : EventArgs
    {
        public InfoToolbarItemClickedEventArgs(int paletteIndex, string queryText)
        {
            PaletteIndex = paletteIndex;
            QueryText = queryText;
        }

        public int PaletteIndex { get; }

        public string QueryText { get; }
    }

    public class InfoCenterPaletteManager
    {
        public event EventHandler<InfoToolbarItemClickedEventArgs> ICQuery;

        /// <summary>
        /// A query typed in the palette of that index.
        /// </summary>
        public void Query(int paletteIndex, string text)
        {
            ICQuery?.Invoke(this, new InfoToolbarItemClickedEventArgs(paletteIndex, text));
        }
    }
}

namespace Autodesk.Private.Windows.ToolBars
{
    public class ToolBarItem
    {
        public bool IsEnabled { get; set; }
    }

    public class ToolBarSource
    {
        public List<ToolBarItem> Items { get; } = Enumerable.Range(0, 9).Select(i => new ToolBarItem()).ToList();
    }

    public class ToolBarControl
    {
        public ToolBarSource Source { get; } = new ToolBarSource();
    }
}

namespace Autodesk.Windows
{
    public class RibbonCommandItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public static class TaskDialog
    {
        public static System.Drawing.Icon DefaultWindowIcon { get; set; }
    }

    public static class ComponentManager
    {
        public static Autodesk.Internal.InfoCenter.InfoCenterPaletteManager InfoCenterPaletteManager { get; } = new Autodesk.Internal.InfoCenter.InfoCenterPaletteManager();

        /// <summary>
        /// The InfoCenter toolbar: a ToolBarControl.
        /// </summary>
        public static object InfoCenterToolBar { get; } = new Autodesk.Private.Windows.ToolBars.ToolBarControl();

        /// <summary>
        /// The help button: a RibbonCommandItem.
        /// </summary>
        public static object HelpButton { get; } = new RibbonCommandItem();
    }
}

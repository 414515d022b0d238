// Stand-in for the CAD host program: loads the add-in as the host does at startup, raises Idle
// once, then carries out typed lines until QUIT or the end of input, and terminates the add-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace AcadHost
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono acad.exe ADDIN.dll [FOLDER | NAME.dwg]...");
                return 1;
            }
            Start(args[0], args.Skip(1));
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null && Execute(line))
            {
            }
            Stop();
            return 0;
        }

        /// <summary>
        /// Each folder joins the search path after the host's own folder; each .dwg name opens a
        /// document, Drawing1.dwg when none is named. Then the add-in loads and Idle is raised once.
        /// </summary>
        public static void Start(string addIn, IEnumerable<string> arguments)
        {
            var drawings = arguments.Where(a => a.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)).ToList();
            HostApplicationServices.Current.SearchPath.AddRange(arguments.Except(drawings).Select(Path.GetFullPath));
            foreach (string drawing in drawings.DefaultIfEmpty("Drawing1.dwg"))
                Application.DocumentManager.Open(drawing);
            ExtensionLoader.Load(Path.GetFullPath(addIn));
            Application.RaiseIdle();
        }

        /// <summary>
        /// Carries out one typed line; false when it asks the host to quit.
        /// </summary>
        public static bool Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3);
            int palette;
            switch (words[0].ToUpperInvariant())
            {
                case "SEARCH" when words.Length > 1 && int.TryParse(words[1], out palette):
                    ComponentManager.InfoCenterPaletteManager.Query(palette, words.Length > 2 ? words[2] : "");
                    return true;
                case "HELP":
                    ICommand handler = ((RibbonCommandItem)ComponentManager.HelpButton).CommandHandler;
                    if (handler != null && handler.CanExecute(null))
                        handler.Execute(null);
                    return true;
                case "QUIT":
                    return false;
                default:
                    Console.WriteLine("[host] commands: SEARCH n text, HELP, QUIT");
                    return true;
            }
        }

        /// <summary>
        /// Calls Terminate of each add-in loaded, newest first.
        /// </summary>
        public static void Stop()
        {
            for (int i = ExtensionLoader.Applications.Count - 1; i >= 0; i--)
                ExtensionLoader.Applications[i].Terminate();
            ExtensionLoader.Applications.Clear();
        }
    }
}

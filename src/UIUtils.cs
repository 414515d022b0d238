/*
 * Rebrands the host UI after the modules load. It sets a 16×16 product icon as the default task
 * dialog icon, replaces the main window title and points the ribbon Help button at a command that
 * opens the product's help file. The handler class implements ICommand so it can be assigned as
 * the button's CommandHandler.
 */
using System;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using AceMgdUtils;
using Win = Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;
using System.Drawing;
using AceCommonWrapper;
using System.Windows.Input;

namespace AceLoader
{
    public class UIUtils
    {
        public static void UpdateTitleBarAndIcons()
        {
            //update the taskdialog icon
            System.Drawing.Size iconSize = new System.Drawing.Size(16, 16);
            System.Drawing.Icon aceTDlgIcon = new System.Drawing.Icon(General.GetProductIcon(iconSize.Width, iconSize.Height), iconSize);
            Autodesk.Windows.TaskDialog.DefaultWindowIcon = aceTDlgIcon;

            //change the main window title
            Application.MainWindow.Text = AceLoaderRes.IDS_APPL_AE;
            
            UpdateHelpButton();
        }

        private static void UpdateHelpButton()
        {
            // When no Help button exists, this step is skipped and the title and icon changes
            // still apply.
            if (Autodesk.Windows.ComponentManager.HelpButton != null)
            {
                ((RibbonCommandItem)ComponentManager.HelpButton).CommandHandler = new AceHelpButtonCommandHandler();
            }
        }

        public static string GetHelpFile()
        {
            return Common.ACE_HELPFILENAME;
        }
    }
    class AceHelpButtonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The command is always executable, so this handler never disables the button.
            return true;
        }

        public void Execute(object parameter)
        {
            Autodesk.AutoCAD.ApplicationServices.Application.InvokeHelp(UIUtils.GetHelpFile(), "");
            // Raising CanExecuteChanged after each run makes bound controls query CanExecute
            // again, which still returns true.
            RaiseCanExecuteChanged();
        }
        private void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, new EventArgs());
            }
        }

    }
}

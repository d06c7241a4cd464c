/*
 * Adds an ArcEdit item to the right-click menu of arcs, circles and ellipses. Clicking it sends
 * the ARCEDIT command to the active document, which then works on the picked object through the
 * pick set. Attach and Detach run on extension load and unload, and Detach needs Attach to have
 * run first.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ArcEdit
{
    internal class ContextMenu
    {
        static ContextMenuExtension acme;
        static ContextMenuExtension ccme;
        static ContextMenuExtension ecme;

        internal static void Attach()
        {
            acme = new ContextMenuExtension();
            ccme = new ContextMenuExtension();
            ecme = new ContextMenuExtension();

            // One item, and so one Click handler, is shared by all three menus.
            MenuItem editItem = new MenuItem("ArcEdit");
            editItem.Click += Edit;

            // arc extension
            acme.MenuItems.Add(editItem);
            AcApp.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Arc)), acme);

            // circle extension
            ccme.MenuItems.Add(editItem);
            AcApp.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Circle)), ccme);

            // ellipse extension
            ecme.MenuItems.Add(editItem);
            AcApp.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Ellipse)), ecme);
        }

        internal static void Detach()
        {
            AcApp.RemoveObjectContextMenuExtension(RXObject.GetClass(typeof(Arc)), acme);
            AcApp.RemoveObjectContextMenuExtension(RXObject.GetClass(typeof(Circle)), ccme);
            AcApp.RemoveObjectContextMenuExtension(RXObject.GetClass(typeof(Ellipse)), ecme);
        }

        static void Edit(Object sender, EventArgs e)
        {
            // The trailing space ends the command as Enter would.
            AcApp.DocumentManager.MdiActiveDocument.SendStringToExecute("ARCEDIT ", true, false, true);
        }
    }
}

// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices and Windows), which no
// registry serves: the active document, its command line and the right-click menus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>No Lisp runs here, so no function called through Invoke answers.</summary>
        public static ResultBuffer Invoke(ResultBuffer args) => null;

        /// <summary>Only UCSXDIR: the X axis of the current UCS.</summary>
        public static object GetSystemVariable(string name) => name == "UCSXDIR"
            ? Point3d.Origin + DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis
            : throw new ArgumentException("Variable inconnue: " + name);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        static readonly List<(RXClass Class, ContextMenuExtension Menu)> menus = new List<(RXClass, ContextMenuExtension)>();

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static void AddObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension extension) => menus.Add((rxClass, extension));
        public static void RemoveObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension extension) => menus.Remove((rxClass, extension));

        /// <summary>The menus that a right-click on an object of this class shows.</summary>
        public static ContextMenuExtension[] GetObjectContextMenuExtensions(RXClass rxClass) =>
            menus.Where(m => m.Class == rxClass).Select(m => m.Menu).ToArray();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database) { Database = database; }

        public Database Database { get; }
        public Editor Editor { get; } = new Editor();

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Runs the command that the string names: the method marked with its CommandMethod in the
        /// assemblies built on this API, on a new instance of its class. A command without the
        /// UsePickSet flag starts with the pickfirst set cleared.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            string name = command.Trim().ToUpperInvariant();
            MethodInfo method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Document).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods())
                .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == name);
            if (method == null)
            {
                Editor.WriteMessage($"\nCommande inconnue \"{name}\".");
                return;
            }
            if (echoCommand)
                Editor.WriteMessage("\nCommande: " + name);
            if (!method.GetCustomAttribute<CommandMethodAttribute>().Flags.HasFlag(CommandFlags.UsePickSet))
                Editor.SetImpliedSelection(new ObjectId[0]);
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class ContextMenuExtension
    {
        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
    }

    public class MenuItem
    {
        public MenuItem(string text) { Text = text; }

        public string Text { get; }
        public event EventHandler Click;

        /// <summary>What AutoCAD does when the user clicks the item.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}

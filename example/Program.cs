// Does AutoCAD's part, and no more: a drawing, the plug-in loaded, a right-click and a typed
// command, then the plug-in unloaded.
using System;
using System.Linq;
using ArcEdit;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

Database db = new Database();
Document doc = new Document(db);
// Set before anything else runs, since the stubbed GetSystemVariable reads the editor of
// MdiActiveDocument.
Application.DocumentManager.MdiActiveDocument = doc;
Polyline pline = new Polyline();
pline.AddVertexAt(0, new Point2d(0, -10), 0, 0, 0);
pline.AddVertexAt(1, new Point2d(10, -10), 0, 0, 0);
// The arc stays at index 0, which the right-click below relies on.
Entity[] entities =
{
    new Arc(Point3d.Origin, 5, 0, Math.PI / 2),
    new Circle(new Point3d(20, 0, 0), Vector3d.ZAxis, 3),
    new Ellipse(new Point3d(40, 0, 0), Vector3d.ZAxis, new Vector3d(6, 0, 0), 0.5, 0, 2 * Math.PI),
    pline
};
// Committing keeps the appended entities; disposing this transaction without Commit would hand the
// space its empty entity list back.
using (Transaction tr = db.TransactionManager.StartTransaction())
{
    BlockTableRecord space = db.GetCurrentSpace(OpenMode.ForWrite);
    foreach (Entity entity in entities)
        space.AppendEntity(entity);
    tr.Commit();
}
PrintDrawing();

// AutoCAD loads the assembly.
Commands commands = new Commands();
commands.Initialize();
PrintMenus();

// The arc is selected, then its "ArcEdit" item clicked.
doc.Editor.SetImpliedSelection(new[] { entities[0].ObjectId });
// Takes the first menu registered for the arc's class and its first item, so it throws when no
// menu is registered for that class.
Application.GetObjectContextMenuExtensions(entities[0].GetRXClass())[0].MenuItems[0].PerformClick();
PrintDrawing();

// The string is trimmed and uppercased to CURV; no answers are queued on the editor, so any prompt
// the command makes reads Esc and ends with Cancel.
doc.SendStringToExecute("CURV ", true, false, true);
PrintDrawing();

commands.Terminate();
PrintMenus();

void PrintMenus()
{
    Console.WriteLine("\nMenus du clic droit:");
    foreach (Entity entity in entities)
        Console.WriteLine($"  {entity.GetRXClass().DxfName}: [{string.Join(", ", Application.GetObjectContextMenuExtensions(entity.GetRXClass()).SelectMany(m => m.MenuItems).Select(i => i.Text))}]");
}

void PrintDrawing()
{
    Console.WriteLine("\nDessin:");
    // Left without Commit: only ForRead opens happen here, so disposing restores nothing.
    using (db.TransactionManager.StartTransaction())
        foreach (ObjectId id in db.GetCurrentSpace(OpenMode.ForRead))
            Console.WriteLine("  " + id.GetObject(OpenMode.ForRead) switch
            {
                Arc a => $"ARC centre {a.Center} rayon {a.Radius} de {a.StartAngle:0.###} à {a.EndAngle:0.###}",
                Circle c => $"CIRCLE centre {c.Center} rayon {c.Radius}",
                Ellipse e => $"ELLIPSE centre {e.Center} de {e.StartAngle:0.###} à {e.EndAngle:0.###}",
                Polyline p => $"LWPOLYLINE {p.NumberOfVertices} sommets, renflements: {string.Join(", ", Enumerable.Range(0, p.NumberOfVertices).Select(p.GetBulgeAt))}",
                var o => o.GetRXClass().DxfName
            });
}

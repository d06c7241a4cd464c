/*
 * Runs the ARCEDIT and CURV commands, each only after a LISP check succeeds. ARCEDIT takes one
 * arc, circle or ellipse and asks for a start angle. It then drags the end angle with ArcJig or
 * EllipseJig and replaces the object with the new arc or ellipse, or closes it with the Fermer
 * keyword. CURV repeatedly picks a polyline segment, aligns the UCS on it and lets PlineJig bend
 * it. Both use one transaction per edit, commit only on a completed drag or keyword, and restore
 * the user's UCS in a finally block.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcEdit
{
    public class Commands : IExtensionApplication
    {
        /// <summary>
        /// Prompt texts and the keyword are set once in the constructor and shared by all ARCEDIT
        /// prompts.
        /// </summary>
        string _startMsg;
        string _startOptMsg;
        string _keyword;

        public Commands()
        {
            _startMsg = "\nSpécifiez l'angle de départ: ";
            _startOptMsg = "\nSpécifiez l'angle de départ ou [Fermer]: ";
            _keyword = "Fermer";
        }

        public void Initialize()
        {
            ContextMenu.Attach();
        }

        public void Terminate()
        {
            ContextMenu.Detach();
        }

        /// <summary>
        /// Calls the LISP function gc:validapp through Application.Invoke with the document locked.
        /// Returns true only if the result is non-null and its first item is T; a null result or
        /// any other first item returns false.
        /// </summary>
        bool IsActivated()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            using (doc.LockDocument())
            {
                ResultBuffer args = new ResultBuffer();
                args.Add(new TypedValue((int)LispDataType.Text, "gc:validapp"));
                ResultBuffer res = AcApp.Invoke(args);

                if (res == null)
                    return false;

                return res.AsArray()[0].TypeCode == (int)LispDataType.T_atom;
            }
        }

        /// <summary>
        /// UsePickSet makes objects selected before the command available to it, as when ARCEDIT is
        /// started from the context menu.
        /// </summary>
        [CommandMethod("ARCEDIT", CommandFlags.UsePickSet)]
        public void ArcEditCmd()
        {
            if (!IsActivated())
                return;

            ArcEdit();
        }

        [CommandMethod("CURV")]
        public void Curv()
        {
            if (!IsActivated())
                return;

            CurveSegment();
        }

        /// <summary>
        /// Loops until the user picks nothing or cancels; each pick gets its own transaction and
        /// temporary UCS, both undone before the next pick.
        /// </summary>
        void CurveSegment()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptEntityOptions peo = new PromptEntityOptions("\nSélectionnez un segment de polyligne : ");
            peo.SetRejectMessage("Seulement une polyligne.");
            peo.AddAllowedClass(typeof(Polyline), true);
            // AllowNone lets Enter end the loop through a non-OK status.
            peo.AllowNone = true;

            // loop
            while (true)
            {
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                Matrix3d curUCS = ed.CurrentUserCoordinateSystem;
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Polyline pline = per.ObjectId.GetObject<Polyline>(OpenMode.ForWrite);

                        // The picked point is in UCS, so it is taken to WCS and projected onto the
                        // polyline along the view direction, which keeps picks made in a tilted
                        // view on the segment.
                        Point3d wcsPt = per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
                        Point3d pt = pline.GetClosestPointTo(wcsPt, ed.GetCurrentView().ViewDirection, false);
                        double param = pline.GetParameterAtPoint(pt);
                        // Truncating the parameter gives the segment's start vertex: a parameter
                        // of 2.4 lies on the segment from vertex 2 to vertex 3.
                        int index = (int)param;

                        // Ucs aligned on the segment
                        Point3d origin = pline.GetPoint3dAt(index);
                        Vector3d xAxis = origin.GetVectorTo(pline.GetPoint3dAt((index + 1) % pline.NumberOfVertices));
                        Vector3d yAxis = pline.Normal.CrossProduct(xAxis);
                        // The UCS gets its origin at the start vertex, X along the segment and Z
                        // on the polyline normal, so the jig's points are read in the segment's
                        // plane.
                        ed.CurrentUserCoordinateSystem = Matrix3d.AlignCoordinateSystem(
                            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                            origin, xAxis, yAxis, pline.Normal);

                        // if clicked on a vertex, we ignore it
                        if (index == param)
                        {
                            ed.WriteMessage("\nErreur: le point cliqué est sur un sommet.");
                            // continue disposes the transaction without committing it and runs the
                            // finally block, so the UCS is restored before the next pick.
                            continue;
                        }

                        PlineJig jig = new PlineJig(pline, index);
                        PromptResult res = ed.Drag(jig);
                        // Keyword also commits because the Rectiligne keyword has already set the
                        // bulge to zero; any other status leaves the transaction uncommitted,
                        // which discards the bending.
                        if (res.Status == PromptStatus.OK || res.Status == PromptStatus.Keyword)
                        {
                            tr.Commit();
                        }
                    }
                }
                finally
                {
                    // Restores the UCS saved before this pick, also when an exception leaves the
                    // loop.
                    ed.CurrentUserCoordinateSystem = curUCS;
                }
            }
        }

        /// <summary>
        /// Edits the one selected object in a transaction that is committed only after the switch.
        /// Every early return disposes it uncommitted, leaving the drawing unchanged, and the
        /// finally block restores the UCS.
        /// </summary>
        void ArcEdit()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Filtre de selection
            TypedValue[] types =
            {
                new TypedValue((int)DxfCode.Start, "ARC,CIRCLE,ELLIPSE")
            };
            PromptSelectionOptions pso = new PromptSelectionOptions();
            // A single pick in space that takes everything in the aperture can return several
            // overlapping objects, so the loop below asks again until exactly one is selected.
            pso.SingleOnly = true;
            pso.SinglePickInSpace = true;
            pso.SelectEverythingInAperture = true;
            pso.RejectObjectsOnLockedLayers = true;

            PromptSelectionResult selRes;
            // On demande de selectionner un assis
            do
            {
                selRes = ed.GetSelection(pso, new SelectionFilter(types));
                if (selRes.Status != PromptStatus.OK)
                    return;

            // Pour eviter la ligne de rappel
            } while (selRes.Value.Count > 1);

            Matrix3d curUCS = ed.CurrentUserCoordinateSystem;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Object selectionner
                    BlockTableRecord btr = db.GetCurrentSpace(OpenMode.ForWrite);
                    Entity ent = selRes.Value.GetObjectIds()[0].GetObject<Entity>(OpenMode.ForWrite);

                    // fake selection visuellement
                    ent.Highlight();

                    // On demande de specifier l'angle a partir du niveau de la mer
                    PromptAngleOptions pao = new PromptAngleOptions(_startMsg);
                    pao.UseBasePoint = true;
                    // The DXF class name chooses the branch; the selection filter allows only
                    // these three names.
                    string dxfName = ent.GetRXClass().DxfName;
                    switch (dxfName)
                    {
                        case "ARC":
                            // Get EnCoordinateSytem (Ecs) of the arc
                            Arc arc = (Arc)ent;
                            Matrix3d ucs = arc.Ecs;
                            Vector3d norm = curUCS.CoordinateSystem3d.Zaxis;
                            // The UCS is switched to the arc's ECS only when the current UCS lies
                            // in another plane; otherwise angle input stays in the user's UCS.
                            if (!norm.IsParallelTo(arc.Normal))
                            {
                                ed.CurrentUserCoordinateSystem = ucs;
                            }

                            // Angle of UCS from horizon
                            Point3d xpoint = (Point3d)AcApp.GetSystemVariable("UCSXDIR");
                            Vector3d v = xpoint.GetAsVector();
                            // angBase is the angle around the arc normal from the X axis to the
                            // current UCS X direction taken into the arc's ECS, and adding it
                            // turns a UCS-relative prompt into an arc angle. For an arc in the WCS
                            // XY plane with the UCS rotated 90° about Z, UCSXDIR is (0,1,0),
                            // angBase is π/2, and a prompted 0 gives a start angle of π/2.
                            double angBase = Vector3d.XAxis.GetAngleTo(v.TransformBy(ucs.Inverse()), arc.Normal);

                            // On ajuste le point de base pour commencer a partir du niveau de la mer
                            pao.BasePoint = arc.Center.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());

                            // On propose l'option de fermer l'arc
                            pao.SetMessageAndKeywords(_startOptMsg, _keyword);
                            PromptDoubleResult res1 = ed.GetAngle(pao);
                            switch (res1.Status)
                            {
                                case PromptStatus.Keyword:
                                    // Fermer replaces the arc with a full circle of the same
                                    // center, normal and radius.
                                    Circle circle = new Circle(arc.Center, arc.Normal, arc.Radius);
                                    CopyProperties(arc, circle);

                                    // On remplace l'arc par le cercle
                                    arc.Erase();

                                    // Ajouter cercle
                                    btr.AppendEntity(circle);
                                    tr.AddNewlyCreatedDBObject(circle, true);
                                    break;

                                case PromptStatus.OK:
                                    // on continu avec le jig
                                    using (Arc cArc = new Arc(arc.Center, arc.Radius, res1.Value + angBase, res1.Value + angBase))
                                    {
                                        cArc.Normal = arc.Normal;
                                        ArcJig jig = new ArcJig(cArc, angBase);
                                        // A cancelled drag returns before anything is erased, and
                                        // the uncommitted transaction leaves the original arc in
                                        // place.
                                        if (ed.Drag(jig).Status != PromptStatus.OK)
                                            return;

                                        // Copier proprietes
                                        CopyProperties(arc, cArc);

                                        // On efface l'arc parent
                                        arc.Erase();

                                        // on ajoute l'arc
                                        btr.AppendEntity(cArc);
                                        tr.AddNewlyCreatedDBObject(cArc, true);
                                    }
                                    break;

                                default:
                                    // pas d'entry, on enleve le highlight
                                    ent.Unhighlight();
                                    return;
                            }
                            break;

                        case "CIRCLE":
                            // The circle branch mirrors the arc one but has no keyword: the circle
                            // becomes an arc starting at the chosen angle whose end is then
                            // dragged.
                            double offset;
                            Circle circle2 = (Circle)ent;
                            // Get EnCoordinateSytem (Ecs) of the circle;
                            Matrix3d ucs2 = circle2.Ecs;
                            Vector3d norm2 = curUCS.CoordinateSystem3d.Zaxis;
                            if (!norm2.IsParallelTo(circle2.Normal))
                            {
                                ed.CurrentUserCoordinateSystem = ucs2;
                            }

                            // Angle of UCS from horizon
                            Point3d xpoint2 = (Point3d)AcApp.GetSystemVariable("UCSXDIR");
                            Vector3d v2 = xpoint2.GetAsVector();
                            double angBase2 = Vector3d.XAxis.GetAngleTo(v2.TransformBy(ucs2.Inverse()), circle2.Normal);

                            // On ajuste le point de base pour commencer a partir du niveau de la mer
                            pao.BasePoint = circle2.Center.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());

                            // On a besoin de connaitre si l'angle est specifier ou pas
                            PromptDoubleResult res2 = ed.GetAngle(pao);
                            if (res2.Status != PromptStatus.OK)
                            {
                                ent.Unhighlight();
                                return;
                            }

                            offset = res2.Value + angBase2;
                            using (Arc arc2 = new Arc(circle2.Center, circle2.Normal, circle2.Radius, offset, offset))
                            {
                                arc2.Normal = circle2.Normal;
                                // copier proprietes
                                CopyProperties(circle2, arc2);
                                ArcJig jig = new ArcJig(arc2, angBase2);
                                if (ed.Drag(jig).Status != PromptStatus.OK)
                                    return;

                                // On remplace le cercle par l'arc
                                circle2.Erase();

                                // on ajoute l'arc
                                btr.AppendEntity(arc2);
                                tr.AddNewlyCreatedDBObject(arc2, true);
                            }
                            break;

                        case "ELLIPSE":
                            Ellipse ell = (Ellipse)ent;

                            // Ucs
                            Vector3d xVector = ell.MajorAxis.GetNormal();
                            Vector3d yVector = ell.MinorAxis.GetNormal();
                            Vector3d zVector = ell.Normal;
                            // Row-major 4×4 matrix whose first three columns are the unit major
                            // axis, unit minor axis and normal, and whose last column is the
                            // center. It maps the ellipse's own frame to WCS, so the ellipse
                            // center becomes the UCS origin.
                            Matrix3d ucs3 = new Matrix3d(new double[] {
                                                     xVector.X,
                                                     yVector.X,
                                                     zVector.X,
                                                     ell.Center.X,
                                                     xVector.Y,
                                                     yVector.Y,
                                                     zVector.Y,
                                                     ell.Center.Y,
                                                     xVector.Z,
                                                     yVector.Z,
                                                     zVector.Z,
                                                     ell.Center.Z,
                                                     0.0,
                                                     0.0,
                                                     0.0,
                                                     1.0 });

                            ed.CurrentUserCoordinateSystem = ucs3;

                            // Angle de l'ucs depuis l'horizon
                            double angBase3 = xVector.GetAngleTo(Vector3d.XAxis.TransformBy(ucs3), zVector);
                            // The ellipse center is the UCS origin, so the prompt's base point is
                            // the origin.
                            pao.BasePoint = Point3d.Origin;
                            if (!ell.Closed)
                                pao.SetMessageAndKeywords(_startOptMsg, _keyword);

                            PromptDoubleResult res3 = ed.GetAngle(pao);
                            switch (res3.Status)
                            {
                                case PromptStatus.Keyword:
                                    // Fermer resets the parameters to 0 and 2π, closing the
                                    // ellipse in place; no new entity is made.
                                    ell.Set(ell.Center, ell.Normal, ell.MajorAxis, ell.RadiusRatio, 0.0, 2.0 * Math.PI);
                                    break;
                                case PromptStatus.OK:
                                    using (Ellipse nEll = new Ellipse(ell.Center, ell.Normal, ell.MajorAxis,
                                                                      ell.RadiusRatio, ell.StartAngle, ell.EndAngle))
                                    {
                                        // copier proprietes
                                        CopyProperties(ell, nEll);
                                        try
                                        {
                                            // The start is set at the chosen angle and the end
                                            // just after it, a near-zero sweep that the jig then
                                            // widens. If setting the start first throws, the catch
                                            // sets the two angles in the other order.
                                            nEll.StartAngle = res3.Value + angBase3;
                                            nEll.EndAngle = res3.Value + angBase3 + 0.000001;
                                        }
                                        catch
                                        {
                                            nEll.EndAngle = res3.Value + angBase3 + 0.000001;
                                            nEll.StartAngle = res3.Value + angBase3;
                                        }

                                        db.TransactionManager.QueueForGraphicsFlush();

                                        EllipseJig jig = new EllipseJig(nEll, angBase3);
                                        if (ed.Drag(jig).Status != PromptStatus.OK)
                                            return;

                                        ell.Erase();
                                        // on ajoute l'arc
                                        btr.AppendEntity(nEll);
                                        tr.AddNewlyCreatedDBObject(nEll, true);
                                    }
                                    break;

                                default:
                                    ent.Unhighlight();
                                    return;
                            }
                            break;

                    }
                    // Reached only when a branch has finished, including the keyword paths, so
                    // only then do the erase, the append and the ellipse reset last.
                    tr.Commit();
                }
            }
            finally
            {
                ed.CurrentUserCoordinateSystem = curUCS;
            }
        }

        /// <summary>
        /// Used in each replacement path so the new object takes over the old one's look and XData;
        /// it copies no geometry.
        /// </summary>
        void CopyProperties(Entity source, Entity target)
        {
            target.Color = source.Color;
            target.Layer = source.Layer;
            target.Linetype = source.Linetype;
            target.LinetypeScale = source.LinetypeScale;
            target.LineWeight = source.LineWeight;
            target.XData = source.XData;
        }
    }
}

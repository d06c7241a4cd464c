/*
 * Tests the plug-in's two commands, ArcEdit and CURV, against the AutoCAD types. Each test appends
 * entities to the current space with Add and queues answers for the Editor's prompts. Run then
 * calls a command body, and Drawing reads the space back for the asserts. The ArcEdit tests
 * reshape arcs, circles and ellipses by their start and end angles, close them with Fermer, and
 * check Esc and the UCS. The CURV tests bend, straighten or refuse polyline segments. Every test
 * uses the active document set up in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Xunit;

// The stand-in's Application is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArcEdit.Tests
{
    public class CommandsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from an empty Database.
        /// </summary>
        readonly Database db = new Database();
        readonly Editor ed;
        /// <summary>
        /// Gets what the commands write to the console, so tests can search it for the command echo
        /// and the error messages.
        /// </summary>
        readonly StringWriter output = new StringWriter();

        public CommandsTests()
        {
            // The Editor's queued answers feed the commands' prompts.
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Console.SetOut(output);
        }

        /// <summary>
        /// The ObjectId exists only once the entity is appended. Tests pair it with a pick point as
        /// the answer to a selection prompt.
        /// </summary>
        ObjectId Add(Entity entity)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.GetCurrentSpace(OpenMode.ForWrite).AppendEntity(entity);
                tr.Commit();
            }
            return entity.ObjectId;
        }

        /// <summary>
        /// The transaction is disposed without a commit, which is harmless because it only reads.
        /// Tests use Assert.Same on the result to tell an entity kept in place from one that was
        /// replaced.
        /// </summary>
        Entity[] Drawing()
        {
            using (db.TransactionManager.StartTransaction())
                return db.GetCurrentSpace(OpenMode.ForRead).Select(id => id.GetObject<Entity>(OpenMode.ForRead)).ToArray();
        }

        // The commands' own bodies, behind the licence check.
        void Run(string method, params object[] answers)
        {
            // Answers are queued before the call because the command reads them from its prompts
            // during Invoke. The method is private, hence NonPublic | Instance, and it takes no
            // arguments.
            ed.Answer(answers);
            typeof(Commands).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Commands(), null);
        }

        /// <summary>
        /// Tuples compare element by element, so one Assert.Equal checks that every copied property
        /// survived.
        /// </summary>
        static object Properties(Entity e) => (e.Color, e.Layer, e.Linetype, e.LinetypeScale, e.LineWeight, e.XData);

        /// <summary>
        /// Arc centred at (1,2,0) with radius 5, running from 0 to 1 rad. Every property is set to
        /// a value other than its default, so a property that is not copied shows up.
        /// </summary>
        static Arc NewArc() => new Arc(new Point3d(1, 2, 0), 5, 0, 1)
        {
            Color = new Color { ColorIndex = 1 }, Layer = "Murs", Linetype = "DASHED", LinetypeScale = 2,
            LineWeight = (LineWeight)35, XData = new ResultBuffer(new TypedValue(1001, "APP"))
        };

        /// <summary>
        /// Joins the item texts of every context menu registered for the class.
        /// </summary>
        static string[] MenuItems(Type type) => Application.GetObjectContextMenuExtensions(RXObject.GetClass(type))
            .SelectMany(m => m.MenuItems).Select(i => i.Text).ToArray();

        [Fact]
        public void LoadingAttachesArcEditToArcsCirclesAndEllipsesUntilUnloaded()
        {
            // Polyline is the control: it has no items, so string.Concat gives "".
            Type[] types = { typeof(Arc), typeof(Circle), typeof(Ellipse), typeof(Polyline) };
            Commands commands = new Commands();
            commands.Initialize();
            Assert.Equal(new[] { "ArcEdit", "ArcEdit", "ArcEdit", "" }, types.Select(t => string.Concat(MenuItems(t))));
            commands.Terminate();
            Assert.All(types, t => Assert.Empty(MenuItems(t)));
        }

        [Fact]
        public void ContextMenuRunsArcEditAndTypedCurvRunsToo_BothStopAtTheLicenceCheck()
        {
            Arc arc = NewArc();
            ObjectId id = Add(arc);
            Commands commands = new Commands();
            commands.Initialize();
            ed.SetImpliedSelection(new[] { id });
            // These answers would change the arc if either command got past the licence check. The
            // arc keeping its end angle of 1.0 shows that neither did.
            ed.Answer(0.5, 2.0, (id, arc.Center), new Point3d(1, 1, 0));
            Application.GetObjectContextMenuExtensions(arc.GetRXClass())[0].MenuItems[0].PerformClick();
            // The trailing space ends the command name as Enter would.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("CURV ", true, false, true);
            commands.Terminate();

            Assert.Contains("Commande: ARCEDIT", output.ToString());
            Assert.Contains("Commande: CURV", output.ToString());
            Assert.Same(arc, Assert.Single(Drawing()));
            Assert.Equal(1.0, arc.EndAngle);
        }

        [Fact]
        public void ArcGetsTheNewAnglesAndKeepsItsGeometryAndProperties()
        {
            Arc arc = NewArc();
            // A pick is answered with an (id, point) pair, and angles are given in radians.
            Run("ArcEdit", (Add(arc), arc.Center), 0.5, 2.0);

            Arc result = Assert.IsType<Arc>(Assert.Single(Drawing()));
            // The old arc is erased and a new one takes its place.
            Assert.True(arc.IsErased);
            Assert.Equal((0.5, 2.0), (result.StartAngle, result.EndAngle));
            Assert.Equal((arc.Center, arc.Radius, arc.Normal), (result.Center, result.Radius, result.Normal));
            Assert.Equal(Properties(arc), Properties(result));
        }

        [Fact]
        public void FermerTurnsTheArcIntoACircle()
        {
            Arc arc = NewArc();
            Run("ArcEdit", (Add(arc), arc.Center), "Fermer");

            Circle circle = Assert.IsType<Circle>(Assert.Single(Drawing()));
            Assert.Equal((arc.Center, arc.Radius, arc.Normal), (circle.Center, circle.Radius, circle.Normal));
            Assert.Equal(Properties(arc), Properties(circle));
        }

        [Fact]
        public void CircleBecomesAnArc_APickOfAnotherTypeIsAskedAgain()
        {
            Polyline pline = new Polyline();
            Circle circle = new Circle(new Point3d(3, 4, 0), Vector3d.ZAxis, 2) { Layer = "Axes" };
            // The polyline pick is refused and the prompt repeats, so the circle pick answers it.
            Run("ArcEdit", (Add(pline), Point3d.Origin), (Add(circle), circle.Center), 1.0, 3.0);

            // The refused polyline is still in the drawing, so the new arc is the last entity.
            Arc arc = Assert.IsType<Arc>(Drawing().Last());
            Assert.True(circle.IsErased);
            Assert.Equal((circle.Center, circle.Radius, 1.0, 3.0), (arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle));
            Assert.Equal(Properties(circle), Properties(arc));
        }

        [Fact]
        public void EllipseBecomesAnEllipticalArc_WhichFermerClosesAgainInPlace()
        {
            // Centre (5,5), major axis 4 along X, radius ratio 0.5, drawn from 0 to 2π.
            Ellipse ellipse = new Ellipse(new Point3d(5, 5, 0), Vector3d.ZAxis, new Vector3d(4, 0, 0), 0.5, 0, 2 * Math.PI);
            // A full ellipse has nothing to close: Fermer is refused and the angle asked again.
            // The end is clicked at 2 rad from the centre, in the ellipse's own UCS.
            Run("ArcEdit", (Add(ellipse), ellipse.Center), "Fermer", 1.0, new Point3d(Math.Cos(2), Math.Sin(2), 0));

            Ellipse arc = Assert.IsType<Ellipse>(Assert.Single(Drawing()));
            Assert.True(ellipse.IsErased);
            Assert.False(arc.Closed);
            Assert.Equal((ellipse.Center, ellipse.MajorAxis, ellipse.MinorAxis), (arc.Center, arc.MajorAxis, arc.MinorAxis));
            // The end angle comes from a clicked point through trigonometry, hence the tolerance
            // of 9 decimals.
            Assert.Equal(1.0, arc.StartAngle, 9);
            Assert.Equal(2.0, arc.EndAngle, 9);

            // The ellipse this time is an arc, so Fermer is accepted. Unlike Arc to Circle, the
            // same object is closed in place.
            Run("ArcEdit", (arc.ObjectId, arc.Center), "Fermer");
            Assert.Same(arc, Assert.Single(Drawing()));
            Assert.True(arc.Closed);
        }

        [Fact]
        public void EscLeavesTheDrawingAsItWasAndTheUcsIsRestored()
        {
            Arc arc = NewArc();
            Ellipse ellipse = new Ellipse(Point3d.Origin, Vector3d.ZAxis, new Vector3d(0, 3, 0), 0.5, 0, 1);
            // A translation by (7,8,0): the matrix is row-major, with the offset in the last
            // column.
            Matrix3d ucs = new Matrix3d(new double[] { 1, 0, 0, 7, 0, 1, 0, 8, 0, 0, 1, 0, 0, 0, 0, 1 });
            ed.CurrentUserCoordinateSystem = ucs;
            Run("ArcEdit", (Add(arc), arc.Center), Editor.Esc);
            // Esc comes after the start angle of 2.0 has been given, and it still changes nothing.
            Run("ArcEdit", (Add(ellipse), arc.Center), 2.0, Editor.Esc);

            Assert.Equal(new Entity[] { arc, ellipse }, Drawing());
            Assert.Equal((0.0, 1.0), (arc.StartAngle, arc.EndAngle));
            Assert.Equal((0.0, 1.0), (ellipse.StartAngle, ellipse.EndAngle));
            Assert.Equal(ucs, ed.CurrentUserCoordinateSystem);
        }

        [Fact]
        public void ARotatedUcsShiftsTheEnteredAngles()
        {
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            // Rotation by π/6 about Z.
            ed.CurrentUserCoordinateSystem = new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            Arc arc = NewArc();
            // The end is clicked straight above the centre, in UCS coordinates.
            Point3d center = arc.Center.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
            Run("ArcEdit", (Add(arc), arc.Center), 0.5, new Point3d(center.X, center.Y + 1, 0));

            Arc result = (Arc)Assert.Single(Drawing());
            // Each angle is shifted by the UCS rotation: 0.5 + π/6 ≈ 1.0236, and π/2 + π/6 = 2π/3
            // ≈ 2.0944.
            Assert.Equal(0.5 + Math.PI / 6, result.StartAngle, 9);
            Assert.Equal(Math.PI / 2 + Math.PI / 6, result.EndAngle, 9);
        }

        [Fact]
        public void AUcsOutsideTheArcsPlaneGivesWayToTheArcsEcs()
        {
            // The normal is X, so the arc lies in the plane x = 3, which is not parallel to the
            // identity UCS's XY plane.
            Arc arc = new Arc(new Point3d(1, 2, 3), Vector3d.XAxis, 5, 0, 1);
            Run("ArcEdit", (Add(arc), Point3d.Origin), 0.5, 1.0);

            Arc result = (Arc)Assert.Single(Drawing());
            // Here the angles are taken as entered, relative to the arc's own ECS.
            Assert.Equal((Vector3d.XAxis, 0.5, 1.0), (result.Normal, result.StartAngle, result.EndAngle));
            // Afterwards the UCS is back to identity.
            Assert.Equal(Matrix3d.Identity.CoordinateSystem3d, ed.CurrentUserCoordinateSystem.CoordinateSystem3d);
        }

        /// <summary>
        /// Vertices run counter-clockwise around a 10 × 10 square. Closed adds the segment from
        /// vertex 3 back to vertex 0.
        /// </summary>
        static Polyline Square(bool closed)
        {
            Polyline pline = new Polyline { Closed = closed };
            Point2d[] points = { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10, 10), new Point2d(0, 10) };
            for (int i = 0; i < points.Length; i++)
                pline.AddVertexAt(i, points[i], 0, 0, 0);
            return pline;
        }

        /// <summary>
        /// Rounding absorbs floating error in the computed bulges.
        /// </summary>
        static double[] Bulges(Polyline pline) => Enumerable.Range(0, pline.NumberOfVertices).Select(i => Math.Round(pline.GetBulgeAt(i), 9)).ToArray();

        [Fact]
        public void CurvBendsEachPickedSegmentThroughTheClickedPointUntilEnter()
        {
            Polyline pline = Square(false);
            ObjectId id = Add(pline);
            // Bulge is sagitta over half the chord. A click at (5,5) is 5 from the 10-long bottom
            // chord, giving 5/5 = 1. A click at (12,5) is 2 from the right side, giving 2/5 = 0.4.
            Run("CurveSegment", (id, new Point3d(5, 0, 0)), new Point3d(5, 5, 0), (id, new Point3d(10, 5, 0)), new Point3d(12, 5, 0),
                (id, new Point3d(5, 10, 0)), new Point3d(20, 10, 0), Editor.Enter);

            // A half circle clockwise, then a sagitta of 2 on a chord of 10, counter-clockwise, then
            // a click in line with the segment, which makes no arc.
            Assert.Equal(new[] { -1, 0.4, 0, 0 }, Bulges(pline));
        }

        [Fact]
        public void RectiligneStraightensASegment_TheClosingSegmentBendsToo()
        {
            Polyline pline = Square(true);
            // The bottom segment becomes a half circle through (5,-5), so the pick there lands on
            // the arc.
            pline.SetBulgeAt(0, 1);
            ObjectId id = Add(pline);
            // The click at (-5,5) is 5 from the closing chord from (0,10) to (0,0), giving a bulge
            // of 5/5 = 1 at vertex 3.
            Run("CurveSegment", (id, new Point3d(5, -5, 0)), "Rectiligne", (id, new Point3d(0, 5, 0)), new Point3d(-5, 5, 0), Editor.Enter);

            Assert.Equal(new[] { 0, 0, 0, 1.0 }, Bulges(pline));
        }

        [Fact]
        public void CurvRefusesOtherEntitiesAVertexAndEsc_LeavingThePolylineAndUcsAsTheyWere()
        {
            Polyline pline = Square(false);
            ObjectId id = Add(pline);
            Matrix3d ucs = new Matrix3d(new double[] { 1, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            // The UCS is shifted by 1 along X.
            ed.CurrentUserCoordinateSystem = ucs;
            // The arc is refused with "Seulement une polyligne.". In this UCS, (9,0) falls on
            // vertex (10,0).
            Run("CurveSegment", (Add(NewArc()), Point3d.Origin), (id, new Point3d(9, 0, 0)));
            // (4,0) in this UCS is mid-segment at (5,0). Esc at the next prompt then leaves the
            // bulge unchanged.
            Run("CurveSegment", (id, new Point3d(4, 0, 0)), Editor.Esc);

            Assert.Contains("Seulement une polyligne.", output.ToString());
            Assert.Contains("Erreur: le point cliqué est sur un sommet.", output.ToString());
            // new double[4] is four zero bulges.
            Assert.Equal(new double[4], Bulges(pline));
            Assert.Equal(ucs, ed.CurrentUserCoordinateSystem);
        }
    }
}

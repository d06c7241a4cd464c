/*
 * Bends one polyline segment into an arc through a dragged point by changing the bulge of the
 * segment's start vertex; the keyword straightens the segment again.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;

namespace ArcEdit
{
    class PlineJig : EntityJig
    {
        Polyline _pline;
        int _index;
        Point3d _dragPt;
        Point2d _startPt;
        Point2d _endPt;
        Point2d _pt;
        Plane _plane;

        public PlineJig(Polyline pline, int index)
            : base(pline)
        {
            _pline = pline;
            _index = index;
            _startPt = pline.GetPoint2dAt(index);
            // The modulo makes the last segment of a closed polyline end at vertex 0.
            _endPt = pline.GetPoint2dAt((index + 1) % pline.NumberOfVertices);
            _plane = new Plane(Point3d.Origin, pline.Normal);
        }

        protected override bool Update()
        {
            // transform
            CircularArc2d gArc = new CircularArc2d(_startPt, _pt, _endPt);
            // The bulge is the tangent of a quarter of the included angle. The arc through (0,0),
            // (1,1) and (2,0) is a half circle, so b is tan(π/4) = 1; Clockwise then gives (1)(0)
            // − (2)(1) = −2, below zero, so b becomes −1.
            double b = Math.Tan((gArc.EndAngle - gArc.StartAngle) / 4.0);
            if (Clockwise(_startPt, _pt, _endPt))
                b = -b;

            _pline.SetBulgeAt(_index, b);
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jpo = new JigPromptPointOptions("\nSpécifiez un point sur l'arc [Rectiligne]: ", "Rectiligne");
            PromptPointResult ppr = prompts.AcquirePoint(jpo);

            // keyword
            if (ppr.Status == PromptStatus.Keyword)
            {
                // NoChange keeps Update from bending the segment again.
                _pline.SetBulgeAt(_index, 0);
                return SamplerStatus.NoChange;
            }
            else if (ppr.Status == PromptStatus.OK)
            {
                _pt = ppr.Value.Convert2d(_plane);

                // pas de drag
                // A point in line with the segment makes no arc either.
                if (ppr.Value.IsEqualTo(_dragPt) || _pt.IsEqualTo(_startPt) || _pt.IsEqualTo(_endPt) || new Line2d(_startPt, _endPt).IsOn(_pt))
                {
                    return SamplerStatus.NoChange;
                }

                _dragPt = ppr.Value;
                return SamplerStatus.OK;
            }

            return SamplerStatus.Cancel;
        }

        bool Clockwise(Point2d pt1, Point2d pt2, Point2d pt3)
        {
            // Sign of the 2D cross product of pt1→pt2 and pt1→pt3; a negative value means a
            // clockwise turn.
            return (pt2.X - pt1.X) * (pt3.Y - pt1.Y) - (pt3.X - pt1.X) * (pt2.Y - pt1.Y) < 0;
        }
    }
}

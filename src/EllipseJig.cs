/*
 * Drags the end angle of a partial ellipse around its center, like the arc jig: Sampler shifts
 * each prompted angle by the base angle and stores it, and Update applies it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcEdit
{
    class EllipseJig : EntityJig
    {
        Ellipse _ellipse;
        double _angBase;
        double _endAngle;
        string _msg;

        public EllipseJig(Ellipse ellipse, double angBase) : base(ellipse)
        {
            _ellipse = ellipse;
            _angBase = angBase;
            _endAngle = ellipse.EndAngle;
            _msg = "\nSpécifiez l'angle de fin: ";
        }

        protected override bool Update()
        {
            // An end angle the ellipse refuses is dropped, so the ellipse keeps its previous end
            // angle and the drag goes on.
            try
            {
                _ellipse.EndAngle = _endAngle;
            }
            catch { }
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptAngleOptions jpao = new JigPromptAngleOptions(_msg);
            jpao.UseBasePoint = true;
            jpao.BasePoint = _ellipse.Center.TransformBy(AcApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.Inverse());
            jpao.Cursor = CursorType.RubberBand;

            PromptDoubleResult pr = prompts.AcquireAngle(jpao);
            if (pr.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // An unchanged angle returns NoChange so the preview is not redrawn.
            if (_endAngle == (pr.Value + _angBase))
                return SamplerStatus.NoChange;

            _endAngle = pr.Value + _angBase;
            return SamplerStatus.OK;
        }
    }
}

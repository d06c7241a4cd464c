/*
 * Drags the end angle of an arc while its start stays fixed. Sampler reads an angle around the arc
 * center, shifts it by the base angle and stores it, and Update writes that stored value onto the
 * arc. The caller builds the arc and supplies the base angle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcEdit
{
    class ArcJig : EntityJig
    {
        Arc _arc;
        /// <summary>
        /// Added to each prompted angle to turn it into the arc's own end angle.
        /// </summary>
        double _angBase;
        double _endAngle;
        string _msg;

        public ArcJig(Arc arc, double angBase) : base(arc)
        {
            _arc = arc;
            _angBase = angBase;
            _endAngle = arc.EndAngle;
            _msg = "\nSpécifiez l'angle de fin: ";
        }

        protected override bool Update()
        {
            _arc.EndAngle = _endAngle;
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptAngleOptions jpao = new JigPromptAngleOptions(_msg);
            jpao.UseBasePoint = true;
            jpao.BasePoint = _arc.Center.TransformBy(AcApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.Inverse());
            jpao.Cursor = CursorType.RubberBand;

            PromptDoubleResult pr = prompts.AcquireAngle(jpao);
            if (pr.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            if (_endAngle == (pr.Value + _angBase))
                return SamplerStatus.NoChange;

            _endAngle = pr.Value + _angBase;
            return SamplerStatus.OK;
        }
    }
}

// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput), which no registry serves: the
// command line, where the user's answers come from a queue that the caller fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Keyword, Cancel, Error }

    public enum SamplerStatus { OK, NoChange, Cancel }

    public enum CursorType { RubberBand }

    public class Editor
    {
        /// <summary>The answers to queue for Enter and Esc.</summary>
        public static readonly object Enter = new object(), Esc = new object();
        readonly Queue<object> answers = new Queue<object>();
        readonly ViewTableRecord view = new ViewTableRecord();
        ObjectId[] implied = new ObjectId[0];

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>
        /// Queues what the user answers, in order: an entity picked at a point, as (ObjectId,
        /// Point3d) with the point in UCS coordinates; a Point3d; an angle in radians as a double,
        /// or as a Point3d where the prompt has a base point (both in UCS); a keyword; Enter or Esc.
        /// </summary>
        public void Answer(params object[] input)
        {
            foreach (object answer in input)
                answers.Enqueue(answer);
        }

        public void WriteMessage(string message) => Console.Write(message);
        public ViewTableRecord GetCurrentView() => view;
        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects;

        /// <summary>The pickfirst set answers first, when it holds an object that the filter lets through.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            // One pick ends the selection and the options' flags change nothing, while AutoCAD
            // keeps taking objects until Enter unless SingleOnly is set.
            ObjectId[] ids = implied.Where(filter.Allows).ToArray();
            implied = new ObjectId[0];
            if (ids.Length == 0)
            {
                object pick = Ask(options, a => a is (ObjectId id, Point3d) && filter.Allows(id), out PromptStatus status);
                if (status != PromptStatus.OK)
                    return new PromptSelectionResult(status, null);
                ids = new[] { (((ObjectId, Point3d))pick).Item1 };
            }
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            object answer = Ask(options, a => a is (ObjectId id, Point3d) && (options.Allows(id.Object) || Refuse(options.RejectMessage)), out PromptStatus status);
            (ObjectId id, Point3d point) = answer as (ObjectId, Point3d)? ?? default;
            return new PromptEntityResult(status, id, point);
        }

        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            object answer = Ask(options, a => a is double || options.UseBasePoint && a is Point3d, out PromptStatus status);
            Point3d b = options.BasePoint;
            return new PromptDoubleResult(status, answer is Point3d p ? Math.Atan2(p.Y - b.Y, p.X - b.X) : answer as double? ?? 0);
        }

        /// <summary>
        /// The next answer is the final click or keyword: the jig's sampler takes it, then Update
        /// applies it when the sampler reports a change.
        /// </summary>
        public PromptResult Drag(EntityJig jig)
        {
            JigPrompts prompts = new JigPrompts(this);
            if (jig.Sampler(prompts) == SamplerStatus.OK)
                jig.Update();
            return new PromptResult(prompts.Status);
        }

        /// <summary>
        /// Takes answers until one fits: a keyword only where the options offer it. When the
        /// answers run out, the user presses Esc.
        /// </summary>
        internal object Ask(PromptOptions options, Func<object, bool> accepts, out PromptStatus status)
        {
            WriteMessage(options.Message);
            while (true)
            {
                object answer = answers.Count > 0 ? answers.Dequeue() : Esc;
                status = answer == Esc ? PromptStatus.Cancel
                    : answer == Enter ? PromptStatus.None
                    : answer is string word && options.Keywords.Contains(word) ? PromptStatus.Keyword
                    : accepts(answer) ? PromptStatus.OK : PromptStatus.Error;
                if (status != PromptStatus.Error)
                    return answer;
            }
        }

        bool Refuse(string message)
        {
            WriteMessage("\n" + message);
            return false;
        }
    }

    public abstract class EntityJig
    {
        /// <summary>Nothing is drawn here, so the entity is not kept.</summary>
        protected EntityJig(Entity entity) { }

        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool Update();
    }

    public class JigPrompts
    {
        readonly Editor editor;

        internal JigPrompts(Editor editor) { this.editor = editor; }

        internal PromptStatus Status { get; private set; }

        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            PromptDoubleResult result = editor.GetAngle(options);
            Status = result.Status;
            return result;
        }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            object answer = editor.Ask(options, a => a is Point3d, out PromptStatus status);
            Status = status;
            return new PromptPointResult(status, answer as Point3d? ?? default);
        }
    }

    public class PromptOptions
    {
        public PromptOptions(string messageAndKeywords, string globalKeywords = "")
        {
            SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }

        public string Message { get; private set; }
        internal string[] Keywords { get; private set; }

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords = globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class PromptAngleOptions : PromptOptions
    {
        public PromptAngleOptions(string message) : base(message) { }

        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class JigPromptAngleOptions : PromptAngleOptions
    {
        public JigPromptAngleOptions(string message) : base(message) { }

        public CursorType Cursor { get; set; }
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public class PromptEntityOptions : PromptOptions
    {
        readonly List<(Type Type, bool ExactMatch)> allowed = new List<(Type, bool)>();

        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// No reject message is required first, unlike AutoCAD, which throws when AddAllowedClass
        /// comes before SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));

        internal bool Allows(DBObject obj) => allowed.Count == 0
            || allowed.Any(c => c.ExactMatch ? c.Type == obj.GetType() : c.Type.IsInstanceOfType(obj));
    }

    public class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base("\nChoix des objets: ") { }

        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool SelectEverythingInAperture { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    /// <summary>Lets through the objects whose DXF name is in the comma-separated DxfCode.Start list.</summary>
    public class SelectionFilter
    {
        readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value) { values = value; }

        /// <summary>
        /// Only DxfCode.Start entries are read and names must match exactly; AutoCAD also filters
        /// on the other group codes and accepts wildcards in the names.
        /// </summary>
        internal bool Allows(ObjectId id) => values.Where(v => v.TypeCode == (int)DxfCode.Start)
            .All(v => ((string)v.Value).Split(',').Contains(id.Object.GetRXClass().DxfName));
    }

    public class SelectionSet
    {
        readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }

        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }

        public PromptStatus Status { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status) { Value = value; }

        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d pickedPoint) : base(status)
        {
            ObjectId = id; PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }

        public SelectionSet Value { get; }
    }
}

// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), which no registry serves: the
// types through which AutoCAD loads the plug-in, finds its commands and tells its classes apart.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2 }

    public enum LispDataType { Text = 5005, T_atom = 5021 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public class RXObject
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
        public RXClass GetRXClass() => GetClass(GetType());
    }

    public sealed record RXClass(Type Type)
    {
        public string DxfName => Type == typeof(Polyline) ? "LWPOLYLINE" : Type.Name.ToUpperInvariant();
    }
}

/*
 * Stands in for AutoCAD: the parts of Autodesk.AutoCAD.Runtime that the plug-in and the host
 * program use. The host reads the assembly attributes to load the plug-in and its commands, and
 * the drawing stand-in throws Exception with an ErrorStatus wherever AutoCAD refuses a call.
 */
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }

    public sealed class RXClass
    {
        internal RXClass(string name, string dxfName)
        {
            Name = name;
            DxfName = dxfName;
        }

        public string Name { get; private set; }
        public string DxfName { get; private set; }
    }

    public enum ErrorStatus
    {
        NullObjectId,
        WasErased,
        KeyNotFound,
        DuplicateRecordName,
        OnLockedLayer,
        NotApplicable,
        InvalidExtents
    }

    /// <summary>
    /// The message is the status name with AutoCAD's "e" prefix, for example eWasErased.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base("e" + errorStatus)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; private set; }
    }
}

// Stand-in for the CAD host's runtime API (plug-in load, commands, the host's exception), so that
// the plug-in builds and runs without the host. Written from the plug-in's own calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Names the class the host creates and initializes when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>The host runs the method as the command of this name, case-insensitive.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        InvalidKey,
        DuplicateKey,
        KeyNotFound,
        NotOpenForWrite,
    }

    /// <summary>The host's refusal; the stand-in throws it for its own refusals too.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
}

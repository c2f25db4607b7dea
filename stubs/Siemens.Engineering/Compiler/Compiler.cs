// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the compile service and its result: one message per object compiled, naming it.
using System.Linq;

namespace Siemens.Engineering.Compiler
{
    public interface ICompilable
    {
        CompilerResult Compile();
    }

    /// <summary>
    /// The compile service of an object (returned by CreateService for typeof(ICompilable)). Compiling walks the
    /// target and every named object below it and gives one message per object: Error when the object's
    /// attribute "HasCompileError" is true, Warning when "HasCompileWarning" is true, else Success (the text
    /// of the attribute "CompileMessage", when set, is added to the description). An object that has the
    /// attribute "IsConsistent" gets it set to true when it compiled without error.
    /// </summary>
    internal sealed class Compilable : ICompilable
    {
        private readonly EngineeringObject _target;

        internal Compilable(EngineeringObject target)
        {
            _target = target;
        }

        public CompilerResult Compile()
        {
            var result = new CompilerResult();
            var root = result.Messages.Append(_target.NameValue ?? _target.GetType().Name, string.Empty, CompilerResultState.Success);
            var errors = 0;
            var warnings = 0;
            foreach (var item in ModelPath.Content(_target).Where(item => item.NameValue != null))
            {
                var state = item.Get<bool>("HasCompileError") || IsInconsistent(item) ? CompilerResultState.Error
                    : item.Get<bool>("HasCompileWarning") ? CompilerResultState.Warning
                    : CompilerResultState.Success;
                var detail = item.Get<string>("CompileMessage");
                var description = state == CompilerResultState.Error ? $"Error: '{item.NameValue}' could not be compiled."
                    : state == CompilerResultState.Warning ? $"Warning: '{item.NameValue}' was compiled with warnings."
                    : $"'{item.NameValue}' was compiled successfully.";
                if (!string.IsNullOrEmpty(detail))
                {
                    description += " " + detail;
                }
                var path = item == _target ? string.Empty : ModelPath.Of(item).Substring(ModelPath.Of(_target).Length).TrimStart('/');
                root.Messages.Append(path, description, state);
                errors += state == CompilerResultState.Error ? 1 : 0;
                warnings += state == CompilerResultState.Warning ? 1 : 0;
                if (state != CompilerResultState.Error && item.Attributes.ContainsKey("IsConsistent"))
                {
                    item.Attributes["IsConsistent"] = true;
                }
            }
            var total = errors > 0 ? CompilerResultState.Error : warnings > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
            root.Attributes["State"] = total;
            result.Messages.Append(string.Empty, $"Compiling finished (errors: {errors}; warnings: {warnings})", total);
            result.Attributes["State"] = total;
            return result;
        }

        private static bool IsInconsistent(EngineeringObject item)
        {
            var property = item.GetType().GetProperty("IsConsistent", typeof(bool));
            try
            {
                return property != null && property.GetMethod?.IsPublic == true && !(bool)property.GetValue(item);
            }
            catch (System.Reflection.TargetInvocationException)
            {
                return false;
            }
        }
    }

    public enum CompilerResultState
    {
        Success,
        Information,
        Warning,
        Error
    }

    public class CompilerResult : EngineeringObject
    {
        internal CompilerResult()
        {
            Attributes["State"] = CompilerResultState.Success;
        }

        public CompilerResultState State => Get<CompilerResultState>("State");

        public CompilerResultMessageComposition Messages => Composition<CompilerResultMessageComposition>("Messages");
    }

    public class CompilerResultMessage : EngineeringObject
    {
        internal CompilerResultMessage()
        {
            Attributes["Path"] = string.Empty;
            Attributes["Description"] = string.Empty;
            Attributes["State"] = CompilerResultState.Success;
        }

        public string Path => Get<string>("Path");

        public string Description => Get<string>("Description");

        public CompilerResultState State => Get<CompilerResultState>("State");

        public CompilerResultMessageComposition Messages => Composition<CompilerResultMessageComposition>("Messages");
    }

    public class CompilerResultMessageComposition : Composition<CompilerResultMessage>
    {
        internal CompilerResultMessageComposition()
        {
        }

        /// <summary>Adds a message (messages have no name, so none replaces another).</summary>
        internal CompilerResultMessage Append(string path, string description, CompilerResultState state)
        {
            var message = new CompilerResultMessage();
            message.Attributes["Path"] = path ?? string.Empty;
            message.Attributes["Description"] = description ?? string.Empty;
            message.Attributes["State"] = state;
            return Add(message);
        }
    }
}

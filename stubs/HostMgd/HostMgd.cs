// Stand-in for the CAD host's managed API, application part (the host is not rebuilt): the open
// documents, modal windows, the editor's implied selection, and commands run by name through
// their [CommandMethod] attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CadStub;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace HostMgd.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static HostWindow MainWindow { get; } = new HostWindow();

        /// <summary>
        /// Only calls ShowDialog. This stub ignores owner and persistSizeAndPosition, unlike the
        /// host, which sets the owner and keeps the window's size and position. Here the window
        /// gets no owner, and nothing is remembered.
        /// </summary>
        public static bool? ShowModalWindow(IntPtr owner, Window window, bool persistSizeAndPosition)
        {
            return window.ShowDialog();
        }

        /// <summary>
        /// Runs the command of that name: the method marked with its [CommandMethod], on a new
        /// instance of its class.
        /// </summary>
        public static void RunCommand(string name)
        {
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Application).Assembly.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Unknown command " + name);
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        }
    }

    public class HostWindow
    {
        /// <summary>
        /// This stub always gives IntPtr.Zero, unlike the host, whose main window gives its real
        /// window handle.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentCollection
    {
        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;

        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;

        public Document MdiActiveDocument { get; private set; }

        public bool DocumentActivationEnabled { get; set; } = true;

        /// <summary>
        /// Opens the drawing as the active document.
        /// </summary>
        public Document Open(Drawing drawing)
        {
            MdiActiveDocument = new Document(drawing);
            StandInHost.ActiveDrawing = drawing;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            return MdiActiveDocument;
        }

        public void Close()
        {
            if (MdiActiveDocument == null)
                return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = null;
            StandInHost.ActiveDrawing = null;
        }
    }

    public class Document
    {
        private readonly Drawing _drawing;

        public Document(Drawing drawing)
        {
            _drawing = drawing;
            Database = new Database(drawing);
            Editor = new Editor();
        }

        public object AcadDocument => _drawing;

        public Database Database { get; }

        public Editor Editor { get; }

        public string Name => System.IO.Path.GetFileName(_drawing.FullName);

        /// <summary>
        /// Queues each command of the text, to run after the current one ends; a space or a line
        /// end ends a command's name.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The host feeds this text to its command line as typed input. This stub instead runs
            // every word separated by a space or a line end as a command name, and it ignores the
            // three flags.
            foreach (var name in command.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Application.RunCommand(name)));
        }
    }
}

namespace HostMgd.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Error,
        Cancel,
        None
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        public SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds() => _ids.ToArray();
    }

    public class PromptSelectionResult
    {
        public PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    /// <summary>
    /// The implied selection: the objects selected before a command starts.
    /// </summary>
    public class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];

        public PromptSelectionResult SelectImplied()
        {
            return _implied.Any()
                ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied))
                : new PromptSelectionResult(PromptStatus.Error, null);
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = selectedObjects.ToArray();
        }
    }
}

/*
 * Stands in for AutoCAD: the application, its documents and the editor of
 * Autodesk.AutoCAD.ApplicationServices(.Core) and Autodesk.AutoCAD.EditorInput. The host program
 * raises Idle, sets the command system variables, sets the pickfirst selection and answers the
 * selection prompt; everything else is what the plug-in calls. Messages go to standard output.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly ConcurrentDictionary<string, object> SystemVariables = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDACTIVE"] = 0,
            ["CMDNAMES"] = "",
            ["ACADVER"] = "25.0s"
        };

        public static event EventHandler Idle;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// Stand-in only: the host calls it on its main thread while it waits for input.
        /// </summary>
        public static void RaiseIdle()
        {
            EventHandler handler = Idle;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }

        public static object GetSystemVariable(string name)
        {
            object value;
            return SystemVariables.TryGetValue(name, out value) ? value : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private int _created;
        private Document _active;

        public Document MdiActiveDocument
        {
            get { lock (_documents) return _active; }
            set { lock (_documents) _active = value; }
        }

        public int Count
        {
            get { lock (_documents) return _documents.Count; }
        }

        /// <summary>
        /// Opens a new empty drawing named Drawing1.dwg, Drawing2.dwg and so on; the template is
        /// not read. The new drawing does not become the active one by itself.
        /// </summary>
        public Document Add(string templateFileName)
        {
            lock (_documents)
            {
                _created += 1;
                var document = new Document("Drawing" + _created + ".dwg");
                _documents.Add(document);
                return document;
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (_documents) return _documents.ToList().GetEnumerator();
        }

        internal void Remove(Document document)
        {
            lock (_documents)
            {
                _documents.Remove(document);
                if (_active == document)
                {
                    _active = _documents.LastOrDefault();
                }
            }
        }
    }

    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(this);
        }

        public string Name { get; private set; }
        public Database Database { get; private set; }
        public Editor Editor { get; private set; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        /// <summary>
        /// Closes the drawing without saving; another open drawing, if any, becomes active.
        /// </summary>
        public void CloseAndDiscard()
        {
            Core.Application.DocumentManager.Remove(this);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        Error
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId objectId)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; private set; }
    }

    public sealed class SelectionSet : IEnumerable
    {
        private readonly List<SelectedObject> _objects;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _objects = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public ObjectId[] GetObjectIds()
        {
            return _objects.Select(item => item.ObjectId).ToArray();
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, ObjectId[] ids)
        {
            Status = status;
            Value = status == PromptStatus.OK ? new SelectionSet(ids) : null;
        }

        public PromptStatus Status { get; private set; }
        public SelectionSet Value { get; private set; }
    }

    public sealed class Editor
    {
        private readonly ApplicationServices.Document _document;
        private ObjectId[] _implied = new ObjectId[0];
        private ViewTableRecord _view = new ViewTableRecord { Width = 1000, Height = 1000 };

        internal Editor(ApplicationServices.Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Stand-in only: the host's answer to a selection prompt, given the prompt's message. A
        /// null or empty answer cancels; so does having no host to ask.
        /// </summary>
        public static Func<string, string> SelectionPrompt { get; set; }

        /// <summary>
        /// False while a command runs, which the host marks with CMDACTIVE.
        /// </summary>
        public bool IsQuiescent
        {
            get { return Convert.ToInt32(ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) == 0; }
        }

        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        public PromptSelectionResult SelectAll()
        {
            return Result(FindObjects("ALL"));
        }

        public PromptSelectionResult SelectImplied()
        {
            return Result(_implied.Where(id => !id.IsErased).ToArray());
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = selectedObjects;
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string answer = SelectionPrompt == null ? null : SelectionPrompt(options.MessageForAdding);
            if (string.IsNullOrWhiteSpace(answer))
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            return Result(FindObjects(answer));
        }

        /// <summary>
        /// Stand-in only: the model-space entities that the text picks, ALL or handles separated
        /// by spaces, as a person picks them with the mouse.
        /// </summary>
        public ObjectId[] FindObjects(string text)
        {
            var words = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return _document.Database.ModelSpace.Entities
                .Where(entity => words.Any(word => word.Equals("ALL", StringComparison.OrdinalIgnoreCase) || word.Equals(entity.Handle.ToString(), StringComparison.OrdinalIgnoreCase)))
                .Select(entity => entity.ObjectId)
                .ToArray();
        }

        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord { CenterPoint = _view.CenterPoint, Width = _view.Width, Height = _view.Height };
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            _view = new ViewTableRecord { CenterPoint = value.CenterPoint, Width = value.Width, Height = value.Height };
        }

        private static PromptSelectionResult Result(ObjectId[] ids)
        {
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, ids);
        }
    }
}

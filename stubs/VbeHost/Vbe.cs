// Stand-in for the VBA editor's object model (Microsoft.Vbe.Interop, "VBIDE"), which only an Office
// install on Windows provides. It keeps one host's projects and their module text in memory so an
// add-in reads and writes real code; it is not a rebuild of the VBE. The members are those the
// add-in calls, statically or late-bound by name. Where late binding on a COM object yields another
// shape than the typed interop (a component's Type comes back as a number through IDispatch), the
// class shows the late-bound shape and the interface keeps the typed one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType
    {
        vbext_ct_StdModule = 1,
        vbext_ct_ClassModule = 2,
        vbext_ct_MSForm = 3,
        vbext_ct_Document = 100
    }

    /// <summary>The editor itself, as the host hands it to an add-in's OnConnection.</summary>
    public class VBE
    {
        private VBProject activeProject;

        /// <param name="mainWindowHandle">Handle the host gives its main window (non-zero).</param>
        public VBE(int mainWindowHandle)
        {
            VBProjects = new VBProjects();
            MainWindow = new Window(mainWindowHandle);
            CommandBars = CommandBars.CreateEditorBars();
        }

        public VBProjects VBProjects { get; }

        public Window MainWindow { get; }

        public CommandBars CommandBars { get; }

        public VBProject ActiveVBProject
        {
            get { return activeProject ?? (VBProjects.Count > 0 ? VBProjects.Item(1) : null); }
            set { activeProject = value; }
        }

        public CodePane ActiveCodePane { get; set; }

        /// <summary>The component whose code pane is active (the stand-in has no project window).</summary>
        public VBComponent SelectedVBComponent
        {
            get { return ActiveCodePane?.CodeModule.Parent; }
        }

        /// <summary>Opens a document's project in the editor, as the Office application does when it
        /// opens the file. Not a VBIDE member: the host program's way in.</summary>
        public VBProject OpenProject(string name, string fileName)
        {
            var project = new VBProject(name, fileName);
            VBProjects.Attach(project);
            return project;
        }
    }

    public class Window
    {
        internal Window(int hWnd)
        {
            HWnd = hWnd;
        }

        public int HWnd { get; }
    }

    /// <summary>Marker for the add-in's own entry that the VBE hands to OnConnection.</summary>
    public class AddIn
    {
    }

    public class VBProjects : IEnumerable
    {
        private readonly List<VBProject> projects = new List<VBProject>();

        public int Count => projects.Count;

        /// <summary>1-based index or project name.</summary>
        public VBProject Item(object index)
        {
            if (index is string name)
            {
                var found = projects.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                return found ?? throw SubscriptOutOfRange();
            }
            int position = Convert.ToInt32(index);
            if (position < 1 || position > projects.Count) throw SubscriptOutOfRange();
            return projects[position - 1];
        }

        public IEnumerator GetEnumerator() => projects.ToArray().GetEnumerator();

        internal void Attach(VBProject project) => projects.Add(project);

        internal static COMException SubscriptOutOfRange() =>
            new COMException("Subscript out of range", unchecked((int)0x8002000B));
    }

    public class VBProject
    {
        internal VBProject(string name, string fileName)
        {
            Name = name;
            FileName = fileName;
            Description = string.Empty;
            VBComponents = new VBComponents();
        }

        public string Name { get; set; }

        /// <summary>Full path of the host document.</summary>
        public string FileName { get; }

        public string Description { get; set; }

        public VBComponents VBComponents { get; }
    }

    /// <summary>
    /// A project's modules. Late-bound callers pass the type number to Add, as IDispatch takes it.
    /// </summary>
    public class VBComponents : IEnumerable
    {
        private readonly List<VBComponentObject> components = new List<VBComponentObject>();

        public int Count => components.Count;

        /// <summary>1-based index or component name; an unknown one throws, as in the VBE.</summary>
        public VBComponent Item(object index)
        {
            if (index is string name)
            {
                return Find(name) ?? throw VBProjects.SubscriptOutOfRange();
            }
            int position = Convert.ToInt32(index);
            if (position < 1 || position > components.Count) throw VBProjects.SubscriptOutOfRange();
            return components[position - 1];
        }

        public VBComponent Add(int ComponentType)
        {
            var type = (vbext_ComponentType)ComponentType;
            string prefix;
            switch (type)
            {
                case vbext_ComponentType.vbext_ct_StdModule: prefix = "Module"; break;
                case vbext_ComponentType.vbext_ct_ClassModule: prefix = "Class"; break;
                case vbext_ComponentType.vbext_ct_MSForm: prefix = "UserForm"; break;
                default: throw new COMException("Invalid procedure call or argument", unchecked((int)0x800A0005));
            }
            int number = 1;
            while (Find(prefix + number) != null) number++;
            var component = new VBComponentObject(this, prefix + number, type, null);
            components.Add(component);
            return component;
        }

        public void Remove(VBComponent VBComponent)
        {
            var component = (VBComponentObject)VBComponent;
            if (((VBComponent)component).Type == vbext_ComponentType.vbext_ct_Document)
            {
                throw new COMException("Can't remove a document module", unchecked((int)0x800A0005));
            }
            components.Remove(component);
        }

        /// <summary>Reads an exported .bas/.cls/.frm file into a new component, dropping the header
        /// (VERSION/Begin block and Attribute VB_ lines) and naming it from Attribute VB_Name. A .cls
        /// carrying Attribute VB_Base was exported from a document module and comes back as one,
        /// since the stand-in has no host document to attach it to.</summary>
        public VBComponent Import(string FileName)
        {
            var file = ModuleFile.Read(FileName);
            string name = file.Name;
            if (Find(name) != null)
            {
                int number = 1;
                while (Find(name + number) != null) number++;
                name += number;
            }
            var component = new VBComponentObject(this, name, file.Type, file.Header);
            component.CodeModule.SetText(file.Code);
            components.Add(component);
            return component;
        }

        public IEnumerator GetEnumerator() => components.ToArray().GetEnumerator();

        internal VBComponentObject Find(string name) =>
            components.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A module as the typed interop shows it.</summary>
    public interface VBComponent
    {
        string Name { get; set; }
        vbext_ComponentType Type { get; }
        CodeModule CodeModule { get; }
        object Designer { get; }
        void Export(string FileName);
    }

    /// <summary>The component object behind <see cref="VBComponent"/>; late-bound access sees its
    /// Type as the number IDispatch returns.</summary>
    public class VBComponentObject : VBComponent
    {
        private readonly vbext_ComponentType type;
        private readonly ModuleHeader header;
        private string name;

        internal VBComponentObject(VBComponents collection, string name, vbext_ComponentType type, ModuleHeader header)
        {
            Collection = collection;
            this.name = name;
            this.type = type;
            this.header = header ?? ModuleHeader.Default(type, name);
            CodeModule = new CodeModule(this);
            Designer = type == vbext_ComponentType.vbext_ct_MSForm ? new MSForms.UserForm(name) : null;
        }

        public string Name
        {
            get { return name; }
            set
            {
                var other = Collection.Find(value);
                if (other != null && other != this)
                {
                    throw new COMException("Name conflicts with existing module, project, or object library", unchecked((int)0x800A9C68));
                }
                name = value;
            }
        }

        public int Type => (int)type;

        vbext_ComponentType VBComponent.Type => type;

        public CodeModule CodeModule { get; }

        /// <summary>A UserForm's designer (its form and controls); null for other components.</summary>
        public object Designer { get; }

        internal VBComponents Collection { get; }

        /// <summary>Writes the module to a file with its header, as File &gt; Export does.</summary>
        public void Export(string FileName)
        {
            ModuleFile.Write(FileName, header, name, CodeModule.Lines[1, CodeModule.CountOfLines]);
        }
    }

    public class CodeModule
    {
        private readonly List<string> lines = new List<string>();

        internal CodeModule(VBComponent parent)
        {
            Parent = parent;
            CodePane = new CodePane(this);
            Lines = new CodeLines(lines);
        }

        public VBComponent Parent { get; }

        public CodePane CodePane { get; }

        public int CountOfLines => lines.Count;

        /// <summary>Lines[startLine, count]: the text of count lines from startLine (1-based).</summary>
        public CodeLines Lines { get; }

        public void InsertLines(int Line, string Code)
        {
            if (Line < 1 || Line > lines.Count + 1) throw new ArgumentOutOfRangeException(nameof(Line));
            lines.InsertRange(Line - 1, Split(Code));
        }

        public void DeleteLines(int StartLine, int Count = 1)
        {
            if (StartLine < 1 || Count < 0 || StartLine - 1 + Count > lines.Count) throw new ArgumentOutOfRangeException(nameof(StartLine));
            lines.RemoveRange(StartLine - 1, Count);
        }

        internal void SetText(string code)
        {
            lines.Clear();
            if (!string.IsNullOrEmpty(code)) lines.AddRange(Split(code));
        }

        private static string[] Split(string code) =>
            (code ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    public class CodeLines
    {
        private readonly List<string> lines;

        internal CodeLines(List<string> lines)
        {
            this.lines = lines;
        }

        public string this[int StartLine, int Count]
        {
            get
            {
                if (Count == 0) return string.Empty;
                if (StartLine < 1 || Count < 0 || StartLine - 1 + Count > lines.Count) throw new ArgumentOutOfRangeException(nameof(StartLine));
                return string.Join("\r\n", lines.GetRange(StartLine - 1, Count));
            }
        }
    }

    public class CodePane
    {
        private int startLine = 1, startColumn = 1, endLine = 1, endColumn = 1;

        internal CodePane(CodeModule codeModule)
        {
            CodeModule = codeModule;
        }

        public CodeModule CodeModule { get; }

        /// <summary>The first line shown in the pane.</summary>
        public int TopLine { get; set; } = 1;

        public void GetSelection(out int StartLine, out int StartColumn, out int EndLine, out int EndColumn)
        {
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        public void SetSelection(int StartLine, int StartColumn, int EndLine, int EndColumn)
        {
            startLine = StartLine;
            startColumn = StartColumn;
            endLine = EndLine;
            endColumn = EndColumn;
        }
    }
}

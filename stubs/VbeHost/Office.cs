// Stand-in for the Office command bars (Microsoft.Office.Core, office.dll), which only an Office
// install on Windows provides: the VBA editor's menus and buttons, kept in memory. A button's
// Execute raises its Click event as a user's press would. Members are those the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoButtonState
    {
        msoButtonUp = 0,
        msoButtonDown = -1
    }

    public enum MsoControlType
    {
        msoControlButton = 1,
        msoControlPopup = 10
    }

    public enum MsoBarType
    {
        msoBarTypeNormal = 0,
        msoBarTypeMenuBar = 1,
        msoBarTypePopup = 2
    }

    public enum MsoAutomationSecurity
    {
        msoAutomationSecurityLow = 1,
        msoAutomationSecurityByUI = 2,
        msoAutomationSecurityForceDisable = 3
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class CommandBars : IEnumerable
    {
        private readonly List<CommandBar> bars = new List<CommandBar>();

        /// <summary>The bars the VBA editor starts with: its menu bar (with the top-level menus), its
        /// standard toolbar and the code and project window context menus.</summary>
        internal static CommandBars CreateEditorBars()
        {
            var commandBars = new CommandBars();
            var menuBar = new CommandBar("Menu Bar", MsoBarType.msoBarTypeMenuBar);
            foreach (string caption in new[] { "&File", "&Edit", "&View", "&Insert", "F&ormat", "&Debug", "&Run", "&Tools", "&Add-Ins", "&Window", "&Help" })
            {
                var menu = (CommandBarPopup)menuBar.Controls.Add(MsoControlType.msoControlPopup);
                menu.Caption = caption;
            }
            commandBars.bars.Add(menuBar);
            commandBars.bars.Add(new CommandBar("Standard", MsoBarType.msoBarTypeNormal));
            commandBars.bars.Add(new CommandBar("Code Window", MsoBarType.msoBarTypePopup));
            commandBars.bars.Add(new CommandBar("Project Window", MsoBarType.msoBarTypePopup));
            return commandBars;
        }

        public int Count => bars.Count;

        /// <summary>1-based index or bar name.</summary>
        public CommandBar this[object Index]
        {
            get
            {
                if (Index is string name)
                {
                    return bars.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw OutOfRange();
                }
                int position = Convert.ToInt32(Index);
                if (position < 1 || position > bars.Count) throw OutOfRange();
                return bars[position - 1];
            }
        }

        public IEnumerator GetEnumerator() => bars.ToArray().GetEnumerator();

        internal static COMException OutOfRange() => new COMException("Invalid index", unchecked((int)0x80070057));
    }

    public class CommandBar
    {
        internal CommandBar(string name, MsoBarType type)
        {
            Name = name;
            Type = type;
            Controls = new CommandBarControls();
        }

        public string Name { get; }

        public MsoBarType Type { get; }

        public CommandBarControls Controls { get; }
    }

    public class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> controls = new List<CommandBarControl>();

        public int Count => controls.Count;

        public CommandBarControl this[object Index]
        {
            get
            {
                if (Index is string caption)
                {
                    return controls.Find(c => string.Equals(c.Caption, caption, StringComparison.OrdinalIgnoreCase)) ?? throw CommandBars.OutOfRange();
                }
                int position = Convert.ToInt32(Index);
                if (position < 1 || position > controls.Count) throw CommandBars.OutOfRange();
                return controls[position - 1];
            }
        }

        /// <summary>Adds a button or a popup menu; Before is the 1-based position to insert at
        /// (Missing: at the end). Id, Parameter and Temporary change nothing in memory.</summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            var type = Type == null || Type == System.Type.Missing ? MsoControlType.msoControlButton : (MsoControlType)Convert.ToInt32(Type);
            CommandBarControl control;
            switch (type)
            {
                case MsoControlType.msoControlButton: control = new CommandBarButton(this); break;
                case MsoControlType.msoControlPopup: control = new CommandBarPopup(this); break;
                default: throw new COMException("Control type not supported by the stand-in", unchecked((int)0x80070057));
            }
            if (Before == null || Before == System.Type.Missing)
            {
                controls.Add(control);
            }
            else
            {
                int position = Convert.ToInt32(Before);
                if (position < 1 || position > controls.Count + 1) throw CommandBars.OutOfRange();
                controls.Insert(position - 1, control);
            }
            return control;
        }

        public IEnumerator GetEnumerator() => controls.ToArray().GetEnumerator();

        internal void Remove(CommandBarControl control) => controls.Remove(control);
    }

    public class CommandBarControl
    {
        private readonly CommandBarControls owner;

        internal CommandBarControl(CommandBarControls owner)
        {
            this.owner = owner;
            Caption = string.Empty;
            Enabled = true;
        }

        public string Caption { get; set; }

        public bool Enabled { get; set; }

        public void Delete(object Temporary = null) => owner.Remove(this);
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton(CommandBarControls owner) : base(owner)
        {
        }

        public MsoButtonState State { get; set; }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>Presses the button: each Click handler runs in turn with a shared CancelDefault.
        /// A disabled button cannot be pressed.</summary>
        public void Execute()
        {
            if (!Enabled) throw new COMException("The control is disabled", unchecked((int)0x80004005));
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        internal CommandBarPopup(CommandBarControls owner) : base(owner)
        {
            Controls = new CommandBarControls();
        }

        public CommandBarControls Controls { get; }
    }

    /// <summary>Combo box control; named by the add-in's using directives only.</summary>
    public class CommandBarComboBox : CommandBarControl
    {
        internal CommandBarComboBox(CommandBarControls owner) : base(owner)
        {
        }
    }
}

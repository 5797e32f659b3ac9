// Stand-in for a UserForm's designer in the VBA editor (the Microsoft Forms 2.0 object library,
// MSForms), which only an Office install on Windows provides: the form object that a UserForm
// component hands out as its Designer, with its controls, a frame's controls and a page control's
// pages, kept in memory. Collections index from 0, as in MSForms. The members are those the add-in
// reaches, late-bound by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MSForms
{
    /// <summary>The form as its designer shows it.</summary>
    public class UserForm
    {
        public UserForm(string name)
        {
            Name = name;
            Caption = name;
            Controls = new Controls();
        }

        public string Name { get; set; }

        public string Caption { get; set; }

        public float Width { get; set; } = 240f;

        public float Height { get; set; } = 180f;

        public Controls Controls { get; }
    }

    /// <summary>The controls directly on a form, frame or page.</summary>
    public class Controls : IEnumerable
    {
        private readonly List<Control> controls = new List<Control>();

        public int Count => controls.Count;

        /// <summary>0-based index or control name; an unknown one throws, as in MSForms.</summary>
        public Control Item(object index)
        {
            if (index is string name)
            {
                return Find(name) ?? throw InvalidArgument();
            }
            int position = Convert.ToInt32(index);
            if (position < 0 || position >= controls.Count) throw InvalidArgument();
            return controls[position];
        }

        /// <summary>Adds a control by its ProgID ("Forms.CommandButton.1"); without a name it is
        /// named from the type and the first free number, as the designer does.</summary>
        public Control Add(string bstrProgID, string Name = null, bool Visible = true)
        {
            string[] parts = (bstrProgID ?? string.Empty).Split('.');
            if (parts.Length != 3 || parts[0] != "Forms") throw InvalidArgument();
            if (string.IsNullOrEmpty(Name))
            {
                int number = 1;
                while (Find(parts[1] + number) != null) number++;
                Name = parts[1] + number;
            }
            else if (Find(Name) != null)
            {
                throw new COMException("Ambiguous name detected", unchecked((int)0x800A0092));
            }
            var control = new Control(bstrProgID, parts[1], Name) { Visible = Visible };
            controls.Add(control);
            return control;
        }

        /// <summary>0-based index or control name.</summary>
        public void Remove(object index)
        {
            controls.Remove(Item(index));
        }

        public IEnumerator GetEnumerator() => controls.ToArray().GetEnumerator();

        private Control Find(string name) =>
            controls.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        internal static COMException InvalidArgument() =>
            new COMException("Invalid argument", unchecked((int)0x800A0005));
    }

    /// <summary>A control; a frame holds controls and a page control (MultiPage) holds pages, of
    /// which a new one has two, as in the designer.</summary>
    public class Control
    {
        internal Control(string progId, string typeName, string name)
        {
            ProgID = progId;
            Name = name;
            Caption = name;
            Width = 72f;
            Height = 24f;
            if (typeName == "Frame") Controls = new Controls();
            if (typeName == "MultiPage")
            {
                Pages = new Pages();
                Pages.Add();
                Pages.Add();
            }
        }

        /// <summary>The ProgID it was added under (not an MSForms member: the stand-in's record of
        /// the control's type).</summary>
        public string ProgID { get; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public bool Visible { get; set; }

        /// <summary>A frame's controls; null for other controls.</summary>
        public Controls Controls { get; }

        /// <summary>A page control's pages; null for other controls.</summary>
        public Pages Pages { get; }
    }

    public class Pages : IEnumerable
    {
        private readonly List<Page> pages = new List<Page>();

        public int Count => pages.Count;

        /// <summary>0-based index or page name.</summary>
        public Page Item(object index)
        {
            if (index is string name)
            {
                return pages.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw Controls.InvalidArgument();
            }
            int position = Convert.ToInt32(index);
            if (position < 0 || position >= pages.Count) throw Controls.InvalidArgument();
            return pages[position];
        }

        /// <summary>Appends a page named from the first free number ("Page3").</summary>
        public Page Add()
        {
            int number = 1;
            while (pages.Exists(p => string.Equals(p.Name, "Page" + number, StringComparison.OrdinalIgnoreCase))) number++;
            var page = new Page("Page" + number);
            pages.Add(page);
            return page;
        }

        /// <summary>0-based index or page name.</summary>
        public void Remove(object index)
        {
            pages.Remove(Item(index));
        }

        public IEnumerator GetEnumerator() => pages.ToArray().GetEnumerator();
    }

    public class Page
    {
        internal Page(string name)
        {
            Name = name;
            Caption = name;
            Controls = new Controls();
        }

        public string Name { get; set; }

        public string Caption { get; set; }

        public Controls Controls { get; }
    }
}

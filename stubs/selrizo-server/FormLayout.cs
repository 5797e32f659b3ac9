// Part of the selrizo-server stand-in (see Program.cs): the UserForm YAML layout that
// preview_userform_yaml/apply_userform_yaml check and get_userform_protocol_yaml describes,
// in the shape of the CLI's own sample (Program.YamlSelfTest): form {name, rect} and controls
// [{type, name, rect, properties...}].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.RepresentationModel;

namespace selrizo_server
{
    internal sealed class FormLayout
    {
        internal static readonly string[] ControlTypes = { "Label", "TextBox", "ComboBox", "ListBox", "CheckBox", "OptionButton", "ToggleButton", "Frame", "CommandButton", "TabStrip", "MultiPage", "Page", "ScrollBar", "SpinButton", "Image" };
        internal static readonly string[] ContainerTypes = { "Frame", "MultiPage", "Page" };
        private static readonly Regex Identifier = new Regex(@"^[\p{L}_][\p{L}\p{N}_]*$");

        internal string FormName { get; private set; }
        internal List<string> Errors { get; } = new List<string>();
        internal SortedDictionary<string, int> ControlCounts { get; } = new SortedDictionary<string, int>(StringComparer.Ordinal);
        internal int ControlCount => ControlCounts.Values.Sum();

        /// <summary>The protocol text, written from the same tables the check uses.</summary>
        internal static string ProtocolYaml()
        {
            var text = new StringBuilder();
            text.AppendLine("# UserForm YAML layout checked by the selrizo-server stand-in");
            text.AppendLine("form:");
            text.AppendLine("  required: [name, rect]");
            text.AppendLine("  name: VBA identifier of the UserForm");
            text.AppendLine("  rect: [left, top, width, height]  # numbers in points; width and height > 0");
            text.AppendLine("controls:");
            text.AppendLine("  required: [type, name, rect]");
            text.AppendLine("  types: [" + string.Join(", ", ControlTypes) + "]");
            text.AppendLine("  containers: [" + string.Join(", ", ContainerTypes) + "]  # may hold their own controls list");
            text.AppendLine("  names: unique VBA identifiers across the form");
            text.AppendLine("  other keys: control properties, e.g. Caption, Value");
            return text.ToString();
        }

        internal static FormLayout Check(string yaml)
        {
            var layout = new FormLayout();
            var stream = new YamlStream();
            try { stream.Load(new StringReader(yaml ?? "")); }
            catch (Exception ex)
            {
                layout.Errors.Add("YAML does not parse: " + ex.Message);
                return layout;
            }
            var root = stream.Documents.Count == 1 ? stream.Documents[0].RootNode as YamlMappingNode : null;
            if (root == null) { layout.Errors.Add("expected one YAML document holding a mapping with form and controls"); return layout; }
            var form = Child(root, "form") as YamlMappingNode;
            if (form == null) { layout.Errors.Add("form: mapping missing"); return layout; }
            layout.FormName = Scalar(form, "name");
            if (layout.FormName == null || !Identifier.IsMatch(layout.FormName)) layout.Errors.Add("form.name must be a VBA identifier");
            layout.CheckRect(form, "form");
            layout.CheckControls(Child(root, "controls"), "controls", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return layout;
        }

        private void CheckControls(YamlNode node, string path, HashSet<string> names)
        {
            if (node == null) return;
            var list = node as YamlSequenceNode;
            if (list == null) { Errors.Add(path + " must be a list"); return; }
            for (int i = 0; i < list.Children.Count; i++)
            {
                string at = path + "[" + i + "]";
                var control = list.Children[i] as YamlMappingNode;
                if (control == null) { Errors.Add(at + " must be a mapping"); continue; }
                string type = Scalar(control, "type"), name = Scalar(control, "name");
                if (!ControlTypes.Contains(type)) Errors.Add(at + ".type '" + type + "' is not one of the protocol types");
                else ControlCounts[type] = ControlCounts.TryGetValue(type, out int count) ? count + 1 : 1;
                if (name == null || !Identifier.IsMatch(name)) Errors.Add(at + ".name must be a VBA identifier");
                else if (!names.Add(name)) Errors.Add(at + ".name '" + name + "' is used twice");
                CheckRect(control, at);
                var children = Child(control, "controls");
                if (children != null && !ContainerTypes.Contains(type)) Errors.Add(at + " (" + type + ") cannot hold controls");
                else CheckControls(children, at + ".controls", names);
            }
        }

        private void CheckRect(YamlMappingNode node, string path)
        {
            var rect = Child(node, "rect") as YamlSequenceNode;
            var values = rect?.Children.Select(v => double.TryParse((v as YamlScalarNode)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : double.NaN).ToList();
            if (values == null || values.Count != 4 || values.Any(double.IsNaN)) Errors.Add(path + ".rect must be [left, top, width, height]");
            else if (values[2] <= 0 || values[3] <= 0) Errors.Add(path + ".rect width and height must be > 0");
        }

        private static YamlNode Child(YamlMappingNode node, string key)
        {
            return node.Children.TryGetValue(new YamlScalarNode(key), out YamlNode value) ? value : null;
        }

        private static string Scalar(YamlMappingNode node, string key) => (Child(node, key) as YamlScalarNode)?.Value;
    }
}

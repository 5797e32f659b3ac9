using System;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using quarerix;

namespace AddIn.Tests
{
    // Tests begin behind the add-in's licence check: start-up ends at its manifest check here, so
    // these are the steps Connect.OnConnection takes after it.
    internal static class BehindTheGate
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static Connect Attach(VBE vbe, bool setInstance = true, bool attachMenu = true)
        {
            var connect = new Connect();
            typeof(Connect).GetField("vbe", Members).SetValue(connect, vbe);
            typeof(Connect).GetField("addIn", Members).SetValue(connect, new Microsoft.Vbe.Interop.AddIn());
            if (setInstance) typeof(Connect).GetMethod("SetInstance", Members).Invoke(null, new object[] { connect });
            if (attachMenu) typeof(Connect).GetMethod("AttachMenu", Members).Invoke(connect, null);
            return connect;
        }

        // The name of the Connect method a menu button's Click reaches.
        internal static string ClickTarget(CommandBarButton button)
        {
            return ((Delegate)typeof(CommandBarButton).GetField("Click", Members).GetValue(button)).Method.Name;
        }

        internal static CommandBarButton MenuButton(VBE vbe, string handler)
        {
            return vbe.CommandBars[1].Controls.Cast<CommandBarControl>().OfType<CommandBarPopup>()
                .SelectMany(menu => menu.Controls.Cast<CommandBarControl>()).OfType<CommandBarButton>()
                .Single(button => ClickTarget(button) == handler);
        }
    }
}

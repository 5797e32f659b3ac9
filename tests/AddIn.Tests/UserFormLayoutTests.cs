using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using quarerix;
using Xunit;

namespace AddIn.Tests
{
	// UserForm layouts: the layout parser, the control-type registry and the apply of a
	// layout to a stand-in UserForm. Hidden strings answer with their id's text, so each path is
	// followed up to the first hidden element or member name, where it stops on this machine.
	public class UserFormLayoutTests
	{
		// A form with a page control (one page holding a text box), a frame (holding a check box) and
		// a button.
		private const string Layout =
			"<UserForm Name=\"OrderForm\" Caption=\"Orders\" Width=\"300\" Height=\"200\">" +
			"<Controls>" +
			"<Control Type=\"MultiPage\" Name=\"pgMain\"><Pages><Control Type=\"Page\" Name=\"General\">" +
			"<Control Type=\"TextBox\" Name=\"txtCustomer\" Left=\"6\" Top=\"6\" /></Control></Pages></Control>" +
			"<Control Type=\"Frame\" Name=\"fraOptions\"><Controls><Control Type=\"CheckBox\" Name=\"chkGift\" /></Controls></Control>" +
			"<Control Type=\"CommandButton\" Name=\"btnOk\" Width=\"60\" />" +
			"</Controls></UserForm>";

		// The model that layout stands for.
		private static CallContext LayoutModel()
		{
			CallContext form = new CallContext();
			form.SetName("OrderForm");
			form.GetProperties()["Caption"] = "Orders";
			ConfigNode pages = Node(Strings.Get(-281331752), "pgMain");
			SyncState general = new SyncState();
			general.SetTitle("General");
			general.SetEntries(new List<ConfigNode> { Node("TextBox", "txtCustomer") });
			pages.GetPages().Add(general);
			ConfigNode frame = Node("Frame", "fraOptions");
			frame.SetChildren(new List<ConfigNode> { Node("CheckBox", "chkGift") });
			form.SetControls(new List<ConfigNode> { pages, frame, Node("CommandButton", "btnOk") });
			return form;
		}

		private static ConfigNode Node(string type, string name)
		{
			ConfigNode node = new ConfigNode();
			node.SetControlType(type);
			node.SetName(name);
			return node;
		}

		[Fact]
		public void ParsingALayoutStopsAtTheHiddenRootNameAndTheModelIsWrittenBackAsText()
		{
			// The root must be named by a hidden string, whose id text is no XML name: every layout
			// is refused before any control is read.
			InvalidDataException refused = Assert.Throws<InvalidDataException>(() => SchemaLoader.ParseText(Layout));
			Assert.Equal(Strings.Get(-281457533), refused.Message);

			// Back: the model the layout stands for is written as indented text, a page's and a
			// frame's controls four spaces deeper than their container, in document order.
			string[] lines = quarerix.ConfigFormatter.Format(LayoutModel()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
			string[] names = { "pgMain", "General", "txtCustomer", "fraOptions", "chkGift", "btnOk" };
			int[] at = names.Select(name => Array.FindIndex(lines, line => line.Contains(name))).ToArray();
			Assert.Equal(at.OrderBy(index => index), at);
			Assert.DoesNotContain(-1, at);
			int[] indents = at.Select(index => lines[index].Length - lines[index].TrimStart(' ').Length).ToArray();
			Assert.Equal(new[] { 2, 2, 6, 2, 6, 2 }, indents);
			Assert.Contains(lines, line => line.Contains("Caption") && line.EndsWith("Orders"));
			Assert.Throws<InvalidOperationException>(() => quarerix.ConfigFormatter.Format(new CallContext()));
		}

		[Fact]
		public void ControlTypeRegistryMapsTypesToAliasesAndRegistersNewTypes()
		{
			// The page control's alias is the ProgID a layout's controls are added under.
			Assert.Equal(Strings.Get(-281381543), ComTypeDocumenter.GetAlias(Strings.Get(-281331752)));
			Assert.True(ComTypeDocumenter.IsKnownName(Strings.Get(-281392602)));
			Assert.False(ComTypeDocumenter.IsKnownName(null));
			Assert.Null(ComTypeDocumenter.GetAlias("SpinWheel"));

			// A new type is known and registered from then on; its first alias stays.
			ComTypeDocumenter.RegisterName("SpinWheel", "Forms.SpinWheel.1");
			ComTypeDocumenter.RegisterName("SpinWheel", "Forms.SpinWheel.2");
			Assert.True(ComTypeDocumenter.IsKnownName("spinwheel"));
			Assert.Equal("Forms.SpinWheel.1", ComTypeDocumenter.GetAlias("SpinWheel"));
			Assert.Contains("SpinWheel", ComTypeDocumenter.GetRegisteredNames());
			// A preset type gets no second entry among the registered ones.
			ComTypeDocumenter.RegisterName(Strings.Get(-281331752), "Forms.Other.1");
			Assert.DoesNotContain(Strings.Get(-281331752), ComTypeDocumenter.GetRegisteredNames());
			Assert.Equal(Strings.Get(-281381543), ComTypeDocumenter.GetAlias(Strings.Get(-281331752)));

			// A live control is keyed by its runtime type name when no alias maps it; null has a fixed key.
			MSForms.UserForm designer = new MSForms.UserForm("F");
			Assert.Equal("Control", ComTypeDocumenter.GetTypeKey(designer.Controls.Add("Forms.CommandButton.1", "b", true)));
			Assert.Equal(Strings.Get(-281387748), ComTypeDocumenter.GetTypeKey(null));
		}

		[Fact]
		public void ApplyingALayoutClearsTheStandInFormAndStopsAtTheHiddenControlsMember()
		{
			VBE vbe = new VBE(1);
			VBProject project = vbe.OpenProject("Book1", "/tmp/Book1.xlsm");
			VBComponent existing = project.VBComponents.Add(3);
			existing.Name = "orderform";
			MSForms.UserForm designer = (MSForms.UserForm)existing.Designer;
			designer.Controls.Add("Forms.Label.1", "lblOld", true);
			List<string> log = new List<string>();

			object applied = DynamicCallSites7.ResolveValue(LayoutModel(), project, log.Add);

			// The form of that name (any case) is reused and emptied before the rebuild.
			Assert.Same(existing, applied);
			Assert.Equal(1, project.VBComponents.Count);
			Assert.Equal(0, designer.Controls.Count);
			// Each top-level control fails at the hidden name of the designer's controls, and the
			// failure is logged under the control's name; the next one is still tried.
			string[] stops = log.Where(line => line.StartsWith(Strings.Get(-281466701))).ToArray();
			Assert.Equal(3, stops.Length);
			Assert.Contains("pgMain", stops[0]);
			Assert.Contains("fraOptions", stops[1]);
			Assert.Contains("btnOk", stops[2]);
			Assert.All(stops, line => Assert.Contains(Strings.Get(-281345361), line));

			// A form the project lacks is added under the layout's name.
			VBComponent added = (VBComponent)DynamicCallSites7.ResolveValue(LayoutModel(), vbe.OpenProject("Book2", "/tmp/Book2.xlsm"), null);
			Assert.Equal("OrderForm", added.Name);
			Assert.Equal(vbext_ComponentType.vbext_ct_MSForm, added.Type);
		}
		[Fact]
		public void CreatingOrRestoringAFormFromXmlStopsAtTheParser()
		{
			CachedBinderHelper helper = new CachedBinderHelper();
			// A new form's layout is parsed before the backup picture or the build, so it ends there.
			Dictionary<string, object> created = (Dictionary<string, object>)helper.DescribeUserForm(Layout, true);
			Assert.False((bool)created["success"]);
			Assert.Equal("Failed to parse form files: " + Strings.Get(-281457533), created["error"]);
			// Without a layout, only a held one can be built again, and none is held.
			Dictionary<string, object> reattached = (Dictionary<string, object>)helper.DescribeUserForm(null, false);
			Assert.Equal("No VBE backup handle is available", reattached["error"]);
		}

		[Fact]
		public void TheConverterButtonStopsAtTheHiddenComponentTypeAndReportsEachClick()
		{
			const BindingFlags members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			VBE vbe = new VBE(1);
			VBProject project = vbe.OpenProject("Book1", Path.Combine(Path.GetTempPath(), "u11-" + Guid.NewGuid().ToString("N") + ".xlsm"));
			VBComponent form = project.VBComponents.Add(3);
			Connect connect = BehindTheGate.Attach(vbe);
			Array custom = new object[0];
			try
			{
				CommandBarButton converter = BehindTheGate.MenuButton(vbe, "OnExportClick");

				// No component selected: the first check refuses. The click releases its run, so the
				// second click gets as far as the selected form's type, read through a hidden name.
				string noSelection = ReportOf(converter.Execute);
				vbe.ActiveCodePane = form.CodeModule.CodePane;
				string hiddenType = ReportOf(converter.Execute);

				Assert.Contains(Strings.Get(-281391111) + ": " + Strings.Get(-281391180), noSelection);
				Assert.Contains(Strings.Get(-281391111) + ": ", hiddenType);
				Assert.Contains(Strings.Get(-281345310), hiddenType);
				Assert.Equal(0, (int)typeof(Connect).GetField("exportInProgress", members).GetValue(connect));
			}
			finally
			{
				connect.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_UserClosed, ref custom);
			}
		}

		/// <summary>Runs click and answers the error box it opens; returns the box's caption and text.</summary>
		private static string ReportOf(Action click)
		{
			string report = null;
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (sender, e) =>
				{
					Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().DeclaringType == typeof(MessageBox));
					if (box != null)
					{
						timer.Stop();
						report = box.Text + "|" + string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
						box.Close();
					}
				};
				timer.Start();
				click();
			}
			Assert.NotNull(report);
			return report;
		}
	}
}

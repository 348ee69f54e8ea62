/*
 * Runs the customization jobs the way the host calls them, each test in its own temporary folder,
 * then checks the saved XML files and the lines the jobs queued. The constructor points
 * ACAD_QUEUE_LOG, MENUNAME and WSCURRENT at that folder. Write and Partial create customization
 * files stamped with a fixed write time, so a save shows up as a changed time. Queued and Tabs
 * read the results back, and Dispose deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using StartupLoaderHelper;
using Xunit;

namespace CUIHandlers.Tests
{
	/// <summary>
	/// Each test runs the jobs as the host calls them, on its own main customization file in a
	/// temporary folder, and reads what was queued from the file that ACAD_QUEUE_LOG names.
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// The exact lines a reload of the main file is expected to queue; tests compare whole
		/// sequences, so any change in order or spacing fails them.
		/// </summary>
		private static readonly string[] Reload =
		{
			"(setvar \"CMDECHO\" 0)",
			"(Command \"_UNDO\" \"_Control\" \"_None\")",
			"(Command \"FILEDIA\" \"0\")",
			"(Command \"_CUIUNLOAD\" \"acad\")",
			"(Command \"_CUILOAD\" \"acad\")",
			"(Command \"FILEDIA\" \"1\")",
			"(Command \"_UNDO\" \"_All\")",
			"(setvar \"CMDECHO\" 1)",
		};

		/// <summary>
		/// The lines expected when switching to the Drafting workspace, which also run
		/// LoadOsnapMenuItems inside the same undo bracket.
		/// </summary>
		private static readonly string[] SwitchToDrafting =
		{
			"(setvar \"CMDECHO\" 0)",
			"(Command \"_UNDO\" \"_Control\" \"_None\")",
			"(Command \"WSCURRENT\" \"Drafting\")",
			"(Command \"LoadOsnapMenuItems\")",
			"(Command \"_UNDO\" \"_All\")",
			"(setvar \"CMDECHO\" 1)",
		};

		/// <summary>
		/// A fixed old write time put on every file a test writes; a different time afterwards
		/// means the job saved the file.
		/// </summary>
		private static readonly DateTime Unsaved = new DateTime(2000, 1, 1);

		/// <summary>
		/// A random name gives each test instance its own folder, so no queue log or customization
		/// file carries over between tests.
		/// </summary>
		private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		private readonly string m_QueueLog;

		public JobTests()
		{
			Directory.CreateDirectory(m_Folder);
			m_QueueLog = Path.Combine(m_Folder, "queue.log");
			Environment.SetEnvironmentVariable("ACAD_QUEUE_LOG", m_QueueLog);
			// The host gives the main file's path without its extension.
			Application.SetSystemVariable("MENUNAME", Path.Combine(m_Folder, "acad"));
			// The default current workspace; a test that needs another one sets it before calling
			// the job.
			Application.SetSystemVariable("WSCURRENT", "Drafting");
		}

		public void Dispose()
		{
			// Recursive, so the queue log and every customization file go with the folder.
			Directory.Delete(m_Folder, true);
		}

		private string Write(string fileName, string content)
		{
			string path = Path.Combine(m_Folder, fileName);
			File.WriteAllText(path, "<CustomizationSection>" + content + "</CustomizationSection>");
			// Without this stamp a freshly written file would look just saved.
			File.SetLastWriteTime(path, Unsaved);
			return path;
		}

		/// <summary>
		/// The partial file's entry as the host stores it: a Windows path.
		/// </summary>
		private string Partial(string fileName)
		{
			Write(fileName, "");
			// The entry uses backslashes; the section class turns them back into folder separators
			// when it opens the file.
			return "<PartialCuiFile>" + Path.Combine(m_Folder, fileName).Replace('/', '\\') + "</PartialCuiFile>";
		}

		private string[] Queued()
		{
			// No log file means nothing was queued, read as an empty list.
			return File.Exists(m_QueueLog) ? File.ReadAllLines(m_QueueLog) : new string[0];
		}

		private static string[] Tabs(XDocument main, string ribbonWorkspaceId)
		{
			// Single throws if the id is missing or repeated, so a lost or duplicated ribbon
			// workspace fails the test.
			return main.Root.Elements("RibbonWorkspace").Single(workspace => (string)workspace.Attribute("Id") == ribbonWorkspaceId)
				.Elements("Tab").Select(tab => (string)tab.Attribute("TabSourceId")).ToArray();
		}

		[Fact]
		public void UnloadPartialCUIsStartingWithRemovesTheMatchingFileNamesIgnoringCase()
		{
			// With prefix "Ast" and case ignored, ASTModel.cui and astDocuments.cui match and go,
			// while MyAstTools.cui stays.
			string main = Write("acad.cui", Partial("ASTModel.cui") + Partial("MyAstTools.cui") + Partial("astDocuments.cui"));

			new AstCUIHandler.AstCUIHandler().UnloadPartialCUIsStartingWith("Ast");

			string[] left = XDocument.Load(main).Root.Elements("PartialCuiFile").Select(partial => partial.Value).ToArray();
			Assert.Equal(new[] { Path.Combine(m_Folder, "MyAstTools.cui").Replace('/', '\\') }, left);
		}

		[Fact]
		public void RefreshCurrentWorkspaceQueuesTheEscapedCurrentWorkspace()
		{
			Application.SetSystemVariable("WSCURRENT", "My \"3D\" \\ Space");

			new AstCUIHandler.AstRibbonHandler().RefreshCurrentWorkspace();

			// Trace: My "3D" \ Space becomes My \"3D\" \\ Space, with each quote and backslash
			// escaped, and two spaces follow "WSCURRENT".
			Assert.Equal(new[] { "(Command \"WSCURRENT\"  \"My \\\"3D\\\" \\\\ Space\")" }, Queued());
		}

		[Fact]
		public void UpdateAcadCUISavesTheMainFileAndQueuesItsReload()
		{
			string main = Write("acad.cui", "<Workspace Name=\"Drafting\" />");

			new AcadMainCUIHandler().UpdateAcadCUI();

			Assert.NotEqual(Unsaved, File.GetLastWriteTime(main));
			Assert.Equal(Reload, Queued());

			// As the first native call of a new host process, each expression still ends at its NUL.
			File.Delete(m_QueueLog);
			// HostExample runs as a separate process so the queue call is the first native call in
			// that process. The arguments are the main file's path without extension, the
			// workspace, the class and the method.
			ProcessStartInfo host = new ProcessStartInfo("mono", "\"" + typeof(HostExample.Program).Assembly.Location + "\" \"" + Path.Combine(m_Folder, "acad") + "\" Drafting AcadMainCUIHandler UpdateAcadCUI");
			host.UseShellExecute = false;
			Process.Start(host).WaitForExit();
			Assert.Equal(Reload, Queued());
		}

		[Fact]
		public void GetCurrentWorkspaceNameReturnsWSCURRENT()
		{
			Assert.Equal("Drafting", new AcadMainCUIHandler().GetCurrentWorkspaceName());
		}

		[Fact]
		public void SetCurrentWorkspaceQueuesTheSwitchOnlyToAWorkspaceOfTheMainFile()
		{
			Write("acad.cui", "<Workspace Name=\"3D\" /><Workspace Name=\"Drafting\" />");
			AcadMainCUIHandler handler = new AcadMainCUIHandler();

			// An unknown workspace returns false and queues nothing.
			Assert.False(handler.SetCurrentWorkspace("Missing"));
			Assert.Empty(Queued());
			Assert.True(handler.SetCurrentWorkspace("Drafting"));
			Assert.Equal(SwitchToDrafting, Queued());
		}

		[Fact]
		public void GetFirstValidWorkspaceNameSkipsEmptyNames()
		{
			// The empty name is skipped and the first non-empty one wins, so the later "3D" is
			// never reached.
			Write("acad.cui", "<Workspace Name=\"\" /><Workspace Name=\"Drafting\" /><Workspace Name=\"3D\" />");

			Assert.Equal("Drafting", new AcadMainCUIHandler().GetFirstValidWorkspaceName());
		}

		[Fact]
		public void UnloadASRibbonsFromAcad2009RemovesTheAddOnTabsFromEveryRibbonWorkspace()
		{
			// The expected results keep ID_AstAdvanceModel in WS2, so only the upper-case add-on
			// ids are removed.
			string main = Write("acad.cui", "<Workspace Name=\"Drafting\" />"
				+ "<RibbonWorkspace Id=\"WS1\" Title=\"Drafting\"><Tab TabSourceId=\"ID_ASTADVANCEMODEL\" /><Tab TabSourceId=\"x_ASTADVANCEDOCUMENTS\" />"
				+ "<Tab TabSourceId=\"ID_Home\" /><Tab TabSourceId=\"ASTADVANCEMENU_1\" /></RibbonWorkspace>"
				+ "<RibbonWorkspace Id=\"WS2\" Title=\"3D\"><Tab TabSourceId=\"ID_Insert\" /><Tab TabSourceId=\"ID_AstAdvanceModel\" /></RibbonWorkspace>");
			AcadMainCUIHandler handler = new AcadMainCUIHandler();

			handler.UnloadASRibbonsFromAcad2009();

			XDocument saved = XDocument.Load(main);
			Assert.Equal(new[] { "ID_Home" }, Tabs(saved, "WS1"));
			Assert.Equal(new[] { "ID_Insert", "ID_AstAdvanceModel" }, Tabs(saved, "WS2"));
			// A removal queues a reload first, then the switch back to the current workspace.
			Assert.Equal(Reload.Concat(SwitchToDrafting), Queued());

			// With nothing left to remove, the file is left alone and nothing is queued.
			File.Delete(m_QueueLog);
			// Restamped so a second save would show.
			File.SetLastWriteTime(main, Unsaved);
			handler.UnloadASRibbonsFromAcad2009();
			Assert.Equal(Unsaved, File.GetLastWriteTime(main));
			Assert.Empty(Queued());
		}

		[Fact]
		public void AMainFileThatIsOnlyACuixIsOpenedByTheJobsThatTryIt()
		{
			// Only the .cuix name exists, so the jobs must find the main file under that
			// extension.
			string main = Write("acad.cuix", "<Workspace Name=\"\" /><Workspace Name=\"Drafting\" />" + Partial("AstModel.cui"));
			AcadMainCUIHandler handler = new AcadMainCUIHandler();

			new AstCUIHandler.AstCUIHandler().UnloadPartialCUIsStartingWith("ast");
			Assert.Empty(XDocument.Load(main).Root.Elements("PartialCuiFile"));
			Assert.Equal("Drafting", handler.GetFirstValidWorkspaceName());
			Assert.True(handler.SetCurrentWorkspace("Drafting"));
			handler.UpdateAcadCUI();
			// The queued lines follow the order of the calls.
			Assert.Equal(SwitchToDrafting.Concat(Reload), Queued());
		}

		[Fact]
		public void AMissingMainFileEndsEveryJobQuietly()
		{
			// No main file is written in this test.
			AcadMainCUIHandler handler = new AcadMainCUIHandler();

			new AstCUIHandler.AstCUIHandler().UnloadPartialCUIsStartingWith("ast");
			handler.UpdateAcadCUI();
			Assert.False(handler.SetCurrentWorkspace("Drafting"));
			Assert.Equal("", handler.GetFirstValidWorkspaceName());
			handler.UnloadASRibbonsFromAcad2009();
			Assert.Empty(Queued());
		}
	}
}

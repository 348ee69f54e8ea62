// Stand-in for the CAD host's AcCui assembly: the host is a whole program and is not rebuilt here.
// It holds only the members that this project's code calls, on a plain XML file that serves both
// .cui and .cuix names:
//   <CustomizationSection>
//     <PartialCuiFile>AstModel.cui</PartialCuiFile>
//     <Workspace Name="Drafting"/>
//     <RibbonWorkspace Id="..." Title="..."><Tab TabSourceId="..."/></RibbonWorkspace>
//   </CustomizationSection>
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Ribbon;

namespace Autodesk.AutoCAD.Customization
{
	public class CustomizationSection
	{
		private readonly string m_FileName;
		private readonly XDocument m_Document;

		/// <summary>
		/// Opens the file named exactly, backslashes read as folder separators; a missing file throws.
		/// </summary>
		public CustomizationSection(string fileName)
		{
			m_FileName = fileName;
			m_Document = XDocument.Load(LocalPath);
			foreach (XElement partial in m_Document.Root.Elements("PartialCuiFile"))
			{
				PartialCuiFiles.Add(partial.Value);
			}
			foreach (XElement workspace in m_Document.Root.Elements("Workspace"))
			{
				Workspaces.Add(new Workspace((string)workspace.Attribute("Name")));
			}
			// The ribbon workspaces are copies: their edits reach the file only through UpdateWSRibbon.
			MenuGroup = new MenuGroup(new RibbonCollection(new RibbonContent(m_Document.Root.Elements("RibbonWorkspace").Select(element => new XElement(element)))));
		}

		private string LocalPath => m_FileName.Replace('\\', Path.DirectorySeparatorChar);

		public StringCollection PartialCuiFiles { get; } = new StringCollection();

		public WorkspaceCollection Workspaces { get; } = new WorkspaceCollection();

		public MenuGroup MenuGroup { get; }

		public string CUIFileBaseName => Path.GetFileNameWithoutExtension(LocalPath);

		/// <summary>
		/// Drops the partial file entry whose path is the partial section's file name.
		/// </summary>
		public void RemovePartialMenu(CustomizationSection partialSection)
		{
			PartialCuiFiles.Remove(partialSection.m_FileName);
			m_Document.Root.Elements("PartialCuiFile").FirstOrDefault(partial => partial.Value == partialSection.m_FileName)?.Remove();
		}

		/// <summary>
		/// Puts the text of a saved ribbon workspace back in place of the one with that id.
		/// </summary>
		public string UpdateWSRibbon(string title, string id, string content)
		{
			m_Document.Root.Elements("RibbonWorkspace").First(element => (string)element.Attribute("Id") == id).ReplaceWith(XElement.Parse(content));
			return id;
		}

		public void Save()
		{
			m_Document.Save(LocalPath);
		}
	}

	public class Workspace
	{
		internal Workspace(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class WorkspaceCollection : CollectionBase
	{
		internal void Add(Workspace workspace)
		{
			List.Add(workspace);
		}

		/// <summary>
		/// Returns the index of the workspace with that name, or -1.
		/// </summary>
		public int IndexOfWorkspaceName(string name)
		{
			for (int i = 0; i < Count; i++)
			{
				if (((Workspace)List[i]).Name == name)
				{
					return i;
				}
			}
			return -1;
		}
	}

	public class MenuGroup
	{
		internal MenuGroup(RibbonCollection ribbonCollection)
		{
			RibbonCollection = ribbonCollection;
		}

		public RibbonCollection RibbonCollection { get; }
	}

	public class RibbonCollection
	{
		internal RibbonCollection(RibbonContent ribbonContents)
		{
			RibbonContents = ribbonContents;
		}

		public RibbonContent RibbonContents { get; }
	}
}

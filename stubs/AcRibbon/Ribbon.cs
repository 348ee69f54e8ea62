// Stand-in for the CAD host's AcRibbon assembly: the host is a whole program and is not rebuilt
// here. It holds only the members that this project's code calls. A ribbon workspace is the
// <RibbonWorkspace Id="..." Title="..."> element of the AcCui stand-in's file, with one
// <Tab TabSourceId="..."/> a tab.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Autodesk.Windows;

[assembly: InternalsVisibleTo("AcCui")]

namespace Autodesk.AutoCAD.Ribbon
{
	public class RibbonContent
	{
		internal RibbonContent(IEnumerable<XElement> workspaces)
		{
			Workspaces = new RibbonWorkspaceCollection(workspaces.Select(element => new RibbonWorkspace(element)).ToList());
		}

		public RibbonWorkspaceCollection Workspaces { get; }
	}

	public class RibbonWorkspaceCollection
	{
		private readonly List<RibbonWorkspace> m_Workspaces;

		internal RibbonWorkspaceCollection(List<RibbonWorkspace> workspaces)
		{
			m_Workspaces = workspaces;
		}

		public int Count => m_Workspaces.Count;

		public RibbonWorkspace this[int index] => m_Workspaces[index];
	}

	public class RibbonWorkspace
	{
		private readonly XElement m_Element;

		internal RibbonWorkspace(XElement element)
		{
			m_Element = element;
			Tabs = new RibbonWorkspaceTabCollection(element);
		}

		public string Id => (string)m_Element.Attribute("Id");

		public string Title => (string)m_Element.Attribute("Title");

		public RibbonWorkspaceTabCollection Tabs { get; }

		/// <summary>
		/// Returns the workspace as text, in the form the customization file holds it.
		/// </summary>
		public string Save()
		{
			return m_Element.ToString();
		}
	}

	public class RibbonWorkspaceTabCollection
	{
		private readonly XElement m_Workspace;

		internal RibbonWorkspaceTabCollection(XElement workspace)
		{
			m_Workspace = workspace;
		}

		public int Count => m_Workspace.Elements("Tab").Count();

		public RibbonWorkspaceTab this[int index] => new RibbonWorkspaceTab(m_Workspace.Elements("Tab").ElementAt(index));

		/// <summary>
		/// Removes the first tab with that source id.
		/// </summary>
		public void Remove(string tabSourceId)
		{
			m_Workspace.Elements("Tab").First(tab => (string)tab.Attribute("TabSourceId") == tabSourceId).Remove();
		}
	}

	public class RibbonWorkspaceTab
	{
		internal RibbonWorkspaceTab(XElement element)
		{
			TabSourceId = (string)element.Attribute("TabSourceId");
		}

		public string TabSourceId { get; }
	}

	public class RibbonCommandButton : RibbonItem
	{
		public string Macro { get; set; }
	}

	public class RibbonPaletteSet
	{
		public RibbonControl RibbonControl { get; } = new RibbonControl();
	}

	public static class RibbonServices
	{
		public static RibbonPaletteSet RibbonPaletteSet { get; private set; }

		public static event EventHandler RibbonPaletteSetCreated;

		/// <summary>
		/// The host's part: it makes the palette set and tells the subscribers.
		/// </summary>
		public static void CreateRibbonPaletteSet()
		{
			RibbonPaletteSet = new RibbonPaletteSet();
			RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
		}
	}
}

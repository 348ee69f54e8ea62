// Stand-in for the CAD host's AdWindows assembly: the host is a whole program and is not rebuilt
// here. It holds the members that this project's code calls, and the tabs, panels and items that
// FindItem searches; there is no renderer.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Windows
{
	public class RibbonItem
	{
		public string Id { get; set; }
		public string Text { get; set; }
		public string ToolTip { get; set; }
		public ImageSource Image { get; set; }
		public ImageSource LargeImage { get; set; }
	}

	public class RibbonPanel
	{
		public List<RibbonItem> Items { get; } = new List<RibbonItem>();
	}

	public class RibbonTab
	{
		public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
	}

	public class RibbonControl
	{
		public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

		/// <summary>
		/// Returns the first item with the id in the tabs' panels, with its panel and tab, or null.
		/// </summary>
		public RibbonItem FindItem(string id, bool searchAllTabs, out RibbonPanel panel, out RibbonTab tab)
		{
			foreach (RibbonTab ribbonTab in Tabs)
			{
				foreach (RibbonPanel ribbonPanel in ribbonTab.Panels)
				{
					RibbonItem item = ribbonPanel.Items.Find(candidate => candidate.Id == id);
					if (item != null)
					{
						panel = ribbonPanel;
						tab = ribbonTab;
						return item;
					}
				}
			}
			panel = null;
			tab = null;
			return null;
		}

		/// <summary>
		/// Nothing is drawn here, so there is no layout to update.
		/// </summary>
		public void UpdateLayout()
		{
		}
	}
}

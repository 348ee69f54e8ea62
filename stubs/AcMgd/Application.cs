// Stand-in for the CAD host's AcMgd assembly: the host is a whole program and is not rebuilt here.
// It holds only the members that this project's code calls.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
	/// <summary>
	/// The host's system variables, kept in memory; one that was never set reads as null.
	/// </summary>
	public static class Application
	{
		private static readonly Dictionary<string, object> m_SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public static object GetSystemVariable(string name)
		{
			object value;
			m_SystemVariables.TryGetValue(name, out value);
			return value;
		}

		/// <summary>
		/// The host's part: it sets the variables that the code reads.
		/// </summary>
		public static void SetSystemVariable(string name, object value)
		{
			m_SystemVariables[name] = value;
		}
	}
}

/*
 * COM-visible contract for ribbon button replacement; RefreshCurrentWorkspace is not reachable
 * through it.
 */
using System;
using System.Runtime.InteropServices;

namespace AstCUIHandler
{
	[Guid("121EACD9-EB2B-4f21-937C-9E1094CABA9D"), ComVisible(true)]
	public interface IAstRibbonHandler
	{
		void ReplaceToolbarRibbon(string sRibbonButtonID, string sResourceDllName, string sNewSmallBitmap, string sNewLargeBitmap, string sNewName, string sNewDescription, string sNewCommandMacro);
	}
}

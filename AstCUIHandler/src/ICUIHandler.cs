/*
 * Contract for unloading partial customization files by file-name prefix.
 */
using System;
using System.Runtime.InteropServices;

namespace AstCUIHandler
{
	[Guid("BE58DF57-03E4-4f9b-9D42-8CB2C80FE6F3")]
	public interface ICUIHandler
	{
		void UnloadPartialCUIsStartingWith(string strFilter);
	}
}

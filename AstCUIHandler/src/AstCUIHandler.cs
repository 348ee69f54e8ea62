/*
 * Unloads every loaded partial customization file whose file name starts with a given prefix,
 * reaching the customization API only through reflection on the AcMgd and AcCui assemblies. It
 * reads the MENUNAME system variable and opens the main customization section as that name plus
 * ".cui", falling back to ".cuix". It then gathers the matching partial files, removes each from
 * the main section, and saves the main section once. Every failure is swallowed, so the caller
 * gets no signal of success or failure.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AstCUIHandler
{
	[Guid("4FBC7548-1ED8-442d-83FD-C6DD3634C9CC")]
	public class AstCUIHandler : ICUIHandler
	{
		public AstCUIHandler()
		{
		}

		/// <summary>
		/// Returns the text after the last backslash, e.g. "C:\menus\AstTools.cuix" gives
		/// "AstTools.cuix"; a path with no backslash comes back unchanged, and forward slashes are
		/// not treated as separators.
		/// </summary>
		private string GetFileName(string strFilePath)
		{
			int nPos = strFilePath.LastIndexOf('\\');
			if (nPos < 0)
			{
				return strFilePath;
			}
			return strFilePath.Substring(nPos + 1);
		}

		/// <summary>
		/// Matching is a case-insensitive prefix test on the bare file name; an empty filter
		/// matches every partial file, and a null filter throws inside the outer try, so nothing is
		/// unloaded.
		/// </summary>
		public void UnloadPartialCUIsStartingWith(string strFilter)
		{
			try 
			{
				// 1. use reflection to get the current menu file
				Assembly acMgdAssembly = Assembly.Load("AcMgd");
				if (acMgdAssembly != null)
				{
					Type typeOfApplication = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
					if (typeOfApplication != null)
					{
						// Static call with a null target; the result is treated as a path without
						// extension, since ".cui" is appended below.
						string strNewMenuFileName = (string)typeOfApplication.InvokeMember(
							"GetSystemVariable",
							BindingFlags.InvokeMethod,
							null,
							null,
							new string[] { "MENUNAME" }
						);
						Assembly acCuiAssembly = Assembly.Load("AcCui");
						if (acCuiAssembly != null)
						{
							Type typeOfCustomizationSection = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.CustomizationSection");
							if (typeOfCustomizationSection != null)
							{
								strNewMenuFileName += ".cui";
								// This single-string constructor opens both the main section and,
								// later, each partial file to be removed.
								ConstructorInfo customizationCtor = typeOfCustomizationSection.GetConstructor(new Type[] { typeof(string) });
								object mainCustomizationSection = null;
								if (customizationCtor != null)
								{
									object[] fileNames = new object[] { strNewMenuFileName };
									// first try to find .cui
									bool foundExceptionOnLoadingCui = false;
									try
									{
										mainCustomizationSection = customizationCtor.Invoke(fileNames);
									}
									catch (Exception)
									{
										foundExceptionOnLoadingCui = true;
									}
									if (foundExceptionOnLoadingCui)
									{
										// .cui could not be found, try .cuix instead
										foundExceptionOnLoadingCui = false;
										// Appending "x" turns the already suffixed ".cui" name
										// into ".cuix"; this depends on the ".cui" append above.
										strNewMenuFileName += "x";
										fileNames[0] = strNewMenuFileName;
										try
										{
											mainCustomizationSection = customizationCtor.Invoke(fileNames);
										}
										catch (Exception)
										{
											foundExceptionOnLoadingCui = true;
										}
									}

									// Both attempts failed or gave no object, so the method leaves
									// without touching anything.
									if (foundExceptionOnLoadingCui || (mainCustomizationSection == null))
									{
										// failure. do nothing.
										return;
									}

									// Lowered once here because each partial file name is lowered
									// before the comparison.
									strFilter = strFilter.ToLower();

									// 2. use the main customization section to retrieve the partial cui files
									// that are loaded
									ArrayList listOfFilesToUnload = new ArrayList();
									StringCollection partialCustomizationFiles = (StringCollection)typeOfCustomizationSection.InvokeMember(
										"PartialCuiFiles",
										BindingFlags.GetProperty,
										null,
										mainCustomizationSection,
										null
									);
									foreach (string strPartialCuiFile in partialCustomizationFiles)
									{
										// find the partial customization files with the
										// required prefix
										string strPartialCuiFileName = GetFileName(strPartialCuiFile).ToLower();
										// IndexOf returning 0 means the name begins with the
										// filter: "ast" matches "asttools.cuix" but not
										// "myast.cui".
										if (strPartialCuiFileName.IndexOf(strFilter) == 0)
										{
											// mark the partial cui file for unloading
											listOfFilesToUnload.Add(strPartialCuiFile);
										}
									}
									// Matches are gathered first, so the enumeration of
									// PartialCuiFiles is finished before any RemovePartialMenu
									// call runs.
									if (listOfFilesToUnload.Count > 0)
									{
										bool didRemove = false;
										foreach (string strPartialCuiFile in listOfFilesToUnload)
										{
											fileNames[0] = strPartialCuiFile;
											object[] partialCuiToUnload = new object[1];
											// Each partial file is opened as its own section
											// object, reusing the fileNames array, because
											// RemovePartialMenu receives a section rather than a
											// path.
											partialCuiToUnload[0] = customizationCtor.Invoke(fileNames);
											// unload it
											typeOfCustomizationSection.InvokeMember(
												"RemovePartialMenu",
												BindingFlags.InvokeMethod,
												null,
												mainCustomizationSection,
												partialCuiToUnload
											);
											didRemove = true;
										}
										// Save runs once, after all removals, and only when at
										// least one was made.
										if (didRemove)
										{
											// save the main cui
											typeOfCustomizationSection.InvokeMember(
												"Save",
												BindingFlags.InvokeMethod,
												null,
												mainCustomizationSection,
												null
											);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

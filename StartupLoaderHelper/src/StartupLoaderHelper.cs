using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections;


namespace StartupLoaderHelper
{
    /// <summary>
    /// This is the COM-visible contract. Its GUID and member order identify it to COM clients, so
    /// renaming, reordering or changing signatures breaks existing callers.
    /// </summary>
    [Guid("820BAE82-F38E-401f-9259-3AF53A03A039")]
    public interface IAcadMainCUIHandler
    {
        void UpdateAcadCUI();
        string GetCurrentWorkspaceName();
        bool SetCurrentWorkspace(string wkToBeCurrent);
        string GetFirstValidWorkspaceName();
        void UnloadASRibbonsFromAcad2009();
    }

    /// <summary>
    /// The class GUID identifies this class to COM clients. The public parameterless constructor is
    /// what lets them create it.
    /// </summary>
    [Guid("9F6A67AE-C408-44d5-ACA0-06CF3F252264")]
    public class AcadMainCUIHandler : IAcadMainCUIHandler
    {
        /// <summary>
        /// ads_queueexpr is resolved from the host executable, so this class only works when loaded
        /// inside that process. Each call queues one expression to be evaluated later rather than
        /// running it at once.
        /// </summary>
        [DllImport("acad.exe", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ads_queueexpr(byte[] command);

        public AcadMainCUIHandler()
        {
        }

        // Escapes a value so it can be placed inside a quoted AutoLISP string
        private static string EscapeLispString(string value)
        {
            // A null value is passed through unchanged. When concatenated into the expression it
            // becomes an empty string.
            if (value == null) return value;
            // Backslashes are doubled first. If quotes were escaped first, the backslashes added
            // for them would then be doubled as well. Example: a\"b becomes a\\\"b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// This method reloads the main customization file named by MENUNAME. It saves the section
        /// first and then queues an unload and a load of it.
        /// </summary>
        public void UpdateAcadCUI()
        {
            try
            {
                // Loads AcCui.dll and AcMgd.dll
                Assembly acMgdAssembly = Assembly.Load("AcMgd");
                if (null != acMgdAssembly)
                {
                    // Every type is reached through reflection by name. A missing assembly or type
                    // ends the work quietly instead of failing to bind.
                    Type acAppType = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
                    if (null != acAppType)
                    {
                        object[] PropGetMenuValueArr = new object[1] { "MENUNAME" };
                        string acadCUIpath = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr);

                        // Now load the 'alias' CUI into memory
                        Assembly acCuiAssembly = Assembly.Load("AcCui");
                        if (null != acCuiAssembly)
                        {
                            Type csType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.CustomizationSection");
                            if (null != csType)
                            {
                                Type[] types = new Type[1] { typeof(string) };

                                ConstructorInfo ctor = csType.GetConstructor(types);
                                object objCS = null;
                                if (null != ctor)
                                {
                                    object[] parameters = new object[1] { acadCUIpath };
                                    bool failed = false;

                                    // First try with the value given by AutoCAD
                                    try {
                                        objCS = ctor.Invoke(parameters);
                                    } catch (System.Exception)   {
                                        failed = true;
                                    }


                                    if (failed == true) {
                                        // Next: to try appending "cui" to the value it gave
                                        // (on some machines, when the variable returns only the name, not the path)
                                        failed = false;
                                        // The suffixes build on each other. If MENUNAME gives
                                        // "acad", this attempt uses "acad.cui" and the next one
                                        // uses "acad.cuix", because "x" is appended to the already
                                        // extended value.
                                        acadCUIpath = acadCUIpath + ".cui";
                                        parameters[0] = acadCUIpath;
                                        try {
                                            objCS = ctor.Invoke(parameters);
                                        } catch (System.Exception) {
                                            failed = true;
                                        }
                                        if (failed == true) {
                                            // Next: to try appending "cuix" (3D)
                                            failed = false;
                                            // This is reached only when both the raw value and the
                                            // "cui" form threw. It appends to the already modified
                                            // path, so it yields the "cuix" form.
                                            acadCUIpath = acadCUIpath + "x";
                                            parameters[0] = acadCUIpath;
                                            try {
                                                objCS = ctor.Invoke(parameters);
                                            } catch (System.Exception) {
                                                failed = true;
                                            }
                                        }
                                    } // (failed == true)


                                    // The method stops when every constructor attempt failed or
                                    // produced null, so the Save below only runs on a loaded
                                    // section.
                                    if ((true == failed) || (null == objCS)) return;
                                }

                                // Have to save the 'MENU' section into the <menugroup>_alias.cui file, then use the _CUILOAD command
                                // so AutoCAD's own ribbons are created correctly.

                                csType.InvokeMember("Save", BindingFlags.InvokeMethod, null, objCS, null);

                                PropertyInfo CUIFileBaseNamePI = csType.GetProperty("CUIFileBaseName");
                                if (null != CUIFileBaseNamePI)
                                {
                                    string acadCUIname = (string)CUIFileBaseNamePI.GetValue(objCS, null);

                                    UnicodeEncoding enc = new UnicodeEncoding();
                                    // The expressions are queued, so they run in this order after
                                    // the current call returns, not inside it. CMDECHO 0 hides the
                                    // command echo and UNDO Control None keeps the reload out of
                                    // the undo history. FILEDIA 0 makes CUILOAD take the file name
                                    // from the command line rather than opening a dialog. Each
                                    // setting is reverted at the end in reverse order, so the
                                    // removal and reordering of any pair changes what the user is
                                    // left with.
                                    ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 0)\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_Control\" \"_None\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"FILEDIA\" \"0\")\0"));
                                    // The section is saved before this unload and load pair is
                                    // queued, so the reload reads the file as just written. The
                                    // base name is escaped because it is embedded inside a quoted
                                    // AutoLISP string.
                                    ads_queueexpr(enc.GetBytes("(Command \"_CUIUNLOAD\" \"" + EscapeLispString(acadCUIname) + "\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"_CUILOAD\" \"" + EscapeLispString(acadCUIname) + "\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"FILEDIA\" \"1\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_All\")\0"));
                                    ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 1)\0"));
                                } //  if (null != CUIFileBaseNamePI)
                            } // if (null != csType)
                        } // if (null != acCuiAssembly)
                    } //if (null != acAppType)
                } // if (null != acMgdAssembly)
            }
            catch (System.Exception)
            {
                // Every failure, including a failure to load the platform assemblies, is
                // swallowed. The caller gets no signal that the reload was not queued.
                return;
            }
        }

        public string GetCurrentWorkspaceName()
        {
            try
            {
                string currentWorkspaceName = "";

                Assembly acMgdAssembly = Assembly.Load("AcMgd");
                if (null != acMgdAssembly)
                {
                    Type acAppType = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
                    if (null != acAppType)
                    {
                        object[] PropGetMenuValueArr = new object[1] { "WSCURRENT" };
                        currentWorkspaceName = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr);
                    } // if (null != acAppType)
                } // if (null != acMgdAssembly)
                // This returns an empty string when AcMgd or the Application type is unavailable,
                // and also on any exception. Callers cannot tell those cases apart from a blank
                // WSCURRENT.
                return currentWorkspaceName;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// This method switches the current workspace to wkToBeCurrent, but only if that name
        /// exists in the main customization file. It returns true when the switch was queued.
        /// </summary>
        public bool SetCurrentWorkspace(string wkToBeCurrent)
        {
            try
            {
                bool changedWorkspace = false;

                // Changing the current workspace requires a number of steps:
                // 1) Loads AcCui.dll and AcMgd.dll.
                // 2) Locate the source .cui / .cuix file
                // 3) Have to first create a CustomizationSection based on that source file
                // 4) Only then you can iterate through the workspace names contained in the same file, checking if the one that is to be made current is there (if not, must not try to activate it!)
                // 5) Then queue the WSCURRENT command with the valid workspace name, as there is no C# .NET function / property to do it directly, otherwise!
                Assembly acMgdAssembly = Assembly.Load("AcMgd");
                if (null != acMgdAssembly)
                {
                    Type acAppType = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
                    if (null != acAppType)
                    {
                        object[] PropGetMenuValueArr = new object[1] { "MENUNAME" };
                        string acadCUIpath = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr);

                        // Now load the 'alias' CUI into memory
                        Assembly acCuiAssembly = Assembly.Load("AcCui");
                        if (null != acCuiAssembly)
                        {
                            Type csType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.CustomizationSection");
                            if (null != csType)
                            {
                                Type[] types = new Type[1] { typeof(string) };

                                ConstructorInfo ctor = csType.GetConstructor(types);
                                object objCS = null;
                                if (null != ctor)
                                {
                                    object[] parameters = new object[1] { acadCUIpath };
                                    bool failed = false;

                                    // First try with the value given by AutoCAD
                                    try {
                                        objCS = ctor.Invoke(parameters);
                                    } catch (System.Exception) {
                                        failed = true;
                                    }


                                    if (failed == true) {
                                        // Next: to try appending "cui" to the value it gave
                                        // (on some machines, when the variable returns only the name, not the path)
                                        failed = false;
                                        acadCUIpath = acadCUIpath + ".cui";
                                        parameters[0] = acadCUIpath;
                                        try {
                                            objCS = ctor.Invoke(parameters);
                                        } catch (System.Exception) {
                                            failed = true;
                                        }
                                        if (failed == true) {
                                            // Next: to try appending "cuix" (3D)
                                            failed = false;
                                            acadCUIpath = acadCUIpath + "x";
                                            parameters[0] = acadCUIpath;
                                            try {
                                                objCS = ctor.Invoke(parameters);
                                            } catch (System.Exception) {
                                                failed = true;
                                            }
                                        }
                                    } // (failed == true)


                                    if ((true == failed) || (null == objCS)) return false;
                                }

                                // A CUI file can have several Workspaces, each requiring to be validated, first, so we cannot queue WSCURRENT with wkToBeCurrent
                                // unless it's at least in the WorkspaceCollection. If not, it must raise 'unknown command' error, so better not to even try...
                                Type acCuiWorkspaceCollectionType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.WorkspaceCollection"); 
                                if (null != acCuiWorkspaceCollectionType)
                                {
                                    PropertyInfo WorkspacesPI = csType.GetProperty("Workspaces");
                                    if (null != WorkspacesPI)
                                    {
                                        object objCustomizationSectionWorkspaceCollection = WorkspacesPI.GetValue(objCS, null);

                                        // Keep in mind this is a CollectionBase (for each .cui we have ONE workspace collection)
                                        // Hence, if we do not find an existing Workspace, it is an error, and we do not know which one is the current one...
                                        // It may happen to find an empty workspace, it's heavily dependent on the source .dll and what lies inside of it
                                        PropertyInfo WsCountPI = acCuiWorkspaceCollectionType.GetProperty("Count");
                                        if (null != WsCountPI) {
                                            int wsCollCount = (int)WsCountPI.GetValue(objCustomizationSectionWorkspaceCollection, null);

                                            // The name is passed as given. Whether the lookup
                                            // ignores case is decided by IndexOfWorkspaceName.
                                            object[] parameters = new object[1] { wkToBeCurrent };
                                            int res = (int)acCuiWorkspaceCollectionType.InvokeMember("IndexOfWorkspaceName", BindingFlags.InvokeMethod, null, objCustomizationSectionWorkspaceCollection, parameters);
                                            // A workspace is switched to only when its name is
                                            // found in this file's workspace collection.
                                            // IndexOfWorkspaceName returns -1 for an unknown name,
                                            // and the upper bound guards against an index outside
                                            // Count. Otherwise nothing is queued and the method
                                            // returns false.
                                            if ((-1 < res) && (res < wsCollCount)) {
                                                // ONLY if the Workspace inside the .cui / .cuix file was valid, we are able to set it as current
                                                // We use Command here because neither Application.DocumentManager.MdiActiveDocument nor Editor have it as a method / property
                                                UnicodeEncoding enc = new UnicodeEncoding();
                                                ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 0)\0"));
                                                ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_Control\" \"_None\")\0"));
                                                // The true result only means that the commands were
                                                // queued. Whether WSCURRENT succeeds is known only
                                                // after they run.
                                                ads_queueexpr(enc.GetBytes("(Command \"WSCURRENT\" \"" + EscapeLispString(wkToBeCurrent) + "\")\0"));
                                                // LoadOsnapMenuItems is queued right after the
                                                // workspace switch, inside the same echo-off,
                                                // undo-off bracket.
                                                ads_queueexpr(enc.GetBytes("(Command \"LoadOsnapMenuItems\")\0"));
                                                ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_All\")\0"));
                                                ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 1)\0"));

                                                changedWorkspace = true;
                                            }
                                        }

                                    } // if (null != WorkspacesPI)
                                } // if (null != acCuiWorkspaceCollectionType)
                            } // if (null != csType)
                        } // if (null != acCuiAssembly)
                    } //if (null != acAppType)
                } // if (null != acMgdAssembly)

                return changedWorkspace;
            }
            catch (System.Exception)
            {
                // Any exception reports false, just like an unknown workspace name.
                return false;
            }
        }

        /// <summary>
        /// This method returns the first non-empty workspace name, in collection order, from the
        /// main customization file. It returns an empty string if there is none or if anything
        /// fails.
        /// </summary>
        public string GetFirstValidWorkspaceName()
        {
            try
            {
                string firstValidWorkspaceName = "";

                // Finding the first valid workspace requires a number of steps:
                // 1) Loads AcCui.dll and AcMgd.dll.
                // 2) Locate the source .cui / .cuix file
                // 3) Have to first create a CustomizationSection based on that source file
                // 4) Only then you can iterate through the workspace names contained in the same file
                Assembly acMgdAssembly = Assembly.Load("AcMgd");
                if (null != acMgdAssembly)
                {
                    Type acAppType = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
                    if (null != acAppType)
                    {
                        object[] PropGetMenuValueArr = new object[1] { "MENUNAME" };
                        string acadCUIpath = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr);

                        // Now load the 'alias' CUI into memory
                        Assembly acCuiAssembly = Assembly.Load("AcCui");
                        if (null != acCuiAssembly)
                        {
                            Type csType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.CustomizationSection");
                            if (null != csType)
                            {
                                Type[] types = new Type[1] { typeof(string) };

                                ConstructorInfo ctor = csType.GetConstructor(types);
                                object objCS = null;
                                if (null != ctor)
                                {
                                    object[] parameters = new object[1] { acadCUIpath };
                                    bool failed = false;

                                    // First try with the value given by AutoCAD
                                    try {
                                        objCS = ctor.Invoke(parameters);
                                    } catch (System.Exception) {
                                        failed = true;
                                    }


                                    if (failed == true) {
                                        // Next: to try appending "cui" to the value it gave
                                        // (on some machines, when the variable returns only the name, not the path)
                                        failed = false;
                                        acadCUIpath = acadCUIpath + ".cui";
                                        parameters[0] = acadCUIpath;
                                        try {
                                            objCS = ctor.Invoke(parameters);
                                        } catch (System.Exception) {
                                            failed = true;
                                        }
                                        if (failed == true) {
                                            // Next: to try appending "cuix" (3D)
                                            failed = false;
                                            acadCUIpath = acadCUIpath + "x";
                                            parameters[0] = acadCUIpath;
                                            try {
                                                objCS = ctor.Invoke(parameters);
                                            } catch (System.Exception) {
                                                failed = true;
                                            }
                                        }
                                    } // (failed == true)


                                    if ((true == failed) || (null == objCS)) return "";
                                }

                                Type acCuiWorkspaceCollectionType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.WorkspaceCollection");
                                if (null != acCuiWorkspaceCollectionType)
                                {
                                    PropertyInfo WorkspacesPI = csType.GetProperty("Workspaces");
                                    if (null != WorkspacesPI)
                                    {
                                        object objCustomizationSectionWorkspaceCollection = WorkspacesPI.GetValue(objCS, null);

                                        // Keep in mind this is a CollectionBase (for each .cui we have ONE workspace collection)
                                        PropertyInfo WsCountPI = acCuiWorkspaceCollectionType.GetProperty("Count");
                                        if (null != WsCountPI)
                                        {
                                            int wsCollCount = (int)WsCountPI.GetValue(objCustomizationSectionWorkspaceCollection, null);
                                        }

                                        // Enumeration relies on the collection deriving from
                                        // CollectionBase. If the cast fails, no workspace is read
                                        // and an empty string is returned.
                                        CollectionBase acCuiWorkspaceCollection_CollBase = objCustomizationSectionWorkspaceCollection as CollectionBase;
                                        if (null != acCuiWorkspaceCollection_CollBase) {
                                            foreach (object objWorkspace in acCuiWorkspaceCollection_CollBase) {
                                                Type acCuiWorkspaceType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.Workspace");
                                                if (null != acCuiWorkspaceType) {
                                                    PropertyInfo NamePI = acCuiWorkspaceType.GetProperty("Name");
                                                    if (null != NamePI) {
                                                        firstValidWorkspaceName = (string)NamePI.GetValue(objWorkspace, null);
                                                        // Workspaces with an empty name are skipped and the
                                                        // search continues. If every name is empty, or the
                                                        // collection is empty, the result stays empty.
                                                        if (firstValidWorkspaceName != "") break;
                                                    }
                                                } // if NULL != acCuiWorkspaceType
                                            } // foreach Item in WorkspaceCollection
                                        } //    if (null != acCuiWorkspaceCollection_CollBase)
                                    } // if (null != WorkspacesPI)
                                } // if (null != acCuiWorkspaceCollectionType)
                            } // if (null != csType)
                        } // if (null != acCuiAssembly)
                    } //if (null != acAppType)

                    // An empty string means no usable name was found. This covers a null
                    // Application type as well as a file without named workspaces.
                    return firstValidWorkspaceName;
                } // if (null != acMgdAssembly) 
            }
            catch (System.Exception)
            {
                return "";
            }

            // This is reached only when AcMgd could not be loaded. Every other path returns inside
            // the try block.
            return "";
        }

        /// <summary>
        /// This method removes matching ribbon tabs from every ribbon workspace in the main
        /// customization file. When anything was removed, it saves the file, queues a reload and
        /// restores the workspace that was current beforehand.
        /// </summary>
        public void UnloadASRibbonsFromAcad2009()
        {
            try {
                Assembly acMgdAssembly = Assembly.Load("AcMgd");
                // Each missing assembly, type, property or value ends the method. Nothing is saved
                // in that case, even if some tabs were already removed in memory.
                if (null == acMgdAssembly) return;

                Type acAppType = acMgdAssembly.GetType("Autodesk.AutoCAD.ApplicationServices.Application");
                if (null == acAppType) return;


                object[] PropGetMenuValueArr = new object[1] { "MENUNAME" };
                string acadCUIpath = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr);

                // Now load the 'alias' CUI into memory
                Assembly acCuiAssembly = Assembly.Load("AcCui");
                if (null == acCuiAssembly) return;

                Type csType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.CustomizationSection");
                if (null == csType) return;

                Type[] types = new Type[1] { typeof(string) };

                ConstructorInfo ctor = csType.GetConstructor(types);
                object objCS = null;
                if (null == ctor) return;

                object[] parameters = new object[1] { acadCUIpath };
                bool failed = false;

                // First try with the value given by AutoCAD
                try {
                    objCS = ctor.Invoke(parameters);
                } catch (System.Exception) {
                    failed = true;
                }


                if (failed == true) {
                    // Next: to try appending "cui" to the value it gave
                    // (on some machines, when the variable returns only the name, not the path)
                    failed = false;
                    // In this method only the "cui" suffix is tried after the raw value. There is
                    // no third attempt with "cuix" here. If both attempts throw, the method
                    // returns without touching anything.
                    acadCUIpath = acadCUIpath + ".cui";
                    parameters[0] = acadCUIpath;
                    try {
                        objCS = ctor.Invoke(parameters);
                    } catch (System.Exception) {
                        failed = true;
                    }
                } // (failed == true)


                if ((true == failed) || (null == objCS)) return;


                Type acCuiMenuGroupType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.MenuGroup");
                if (null == acCuiMenuGroupType) return;

                // csType has no 'RibbonCollection' property, we have to navigate a little while to get it (hence acCuiMenuGroupType for that purpose)
                PropertyInfo MenuGroupPI = csType.GetProperty("MenuGroup");
                if (null == MenuGroupPI) return;

                // The ribbon data sits under the section's MenuGroup and its RibbonCollection,
                // because the section exposes no ribbon collection of its own.
                object objCSmenugroup = MenuGroupPI.GetValue(objCS, null);
                if (null == objCSmenugroup) return;


                Type acCuiRibbonCollectionType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.RibbonCollection");
                if (null == acCuiRibbonCollectionType) return;

                // Since csType has no RibbonCollection property, we have to go through the acCuiMenuGroupType, like the code below
                PropertyInfo RibbonCollectionPI = acCuiMenuGroupType.GetProperty("RibbonCollection");
                if (null == RibbonCollectionPI) return;

                object objRibbonCollection = RibbonCollectionPI.GetValue(objCSmenugroup, null);
                if (null == objRibbonCollection) return;


                // The ribbon types live in AcRibbon.dll
                Assembly acRibbonAssembly = Assembly.Load("AcRibbon");
                if (null == acRibbonAssembly) return;

                Type acCuiRibbonContentType = acRibbonAssembly.GetType("Autodesk.AutoCAD.Ribbon.RibbonContent");
                if (null == acCuiRibbonContentType) return;

                PropertyInfo RibbonContentsPI = acCuiRibbonCollectionType.GetProperty("RibbonContents");
                if (null == RibbonContentsPI) return;

                object objRibbonContents = RibbonContentsPI.GetValue(objRibbonCollection, null);
                if (null == objRibbonContents) return;


                // RibbonContents have several Workspaces, one or more per RibbonContent instance
                Type acCuiRibbonContentWorkspacesType = acRibbonAssembly.GetType("Autodesk.AutoCAD.Ribbon.RibbonWorkspaceCollection");
                if (null == acCuiRibbonContentWorkspacesType) return;

                PropertyInfo WorkspacesPI = acCuiRibbonContentType.GetProperty("Workspaces");
                if (null == WorkspacesPI) return;

                object objRibbonContentWorkspaces = WorkspacesPI.GetValue(objRibbonContents, null);
                if (null == objRibbonContentWorkspaces) return;


                bool ribbonsRemoved = false;

                PropertyInfo CountPI = acCuiRibbonContentWorkspacesType.GetProperty("Count");
                if (null == CountPI) return;

                // The count is read once. It stays valid because this loop only edits tabs inside
                // a workspace and never adds or removes workspaces.
                int rcsCount = (int)CountPI.GetValue(objRibbonContentWorkspaces, null);
                for (int i = 0; i < rcsCount; i++) {
                    Type acCuiRibbonContentWorkspaceType = acRibbonAssembly.GetType("Autodesk.AutoCAD.Ribbon.RibbonWorkspace");
                    if (null == acCuiRibbonContentWorkspaceType) return;

                    // These are true instances of the RibbonWorkspace, which we can pick to remove some of their tabs if needed
                    PropertyInfo ItemPI = acCuiRibbonContentWorkspacesType.GetProperty("Item");
                    if (null == ItemPI) return;

                    object[] wsIndexParameters = new object[1] { i };
                    // Workspaces are read through the indexed Item property, so i must stay within
                    // 0 to rcsCount - 1.
                    object objRibbonContentWorkspace = ItemPI.GetValue(objRibbonContentWorkspaces, wsIndexParameters);

                    if (null != objRibbonContentWorkspace) {
                        Type acCuiRibbonContentWorkspaceTabsType = acRibbonAssembly.GetType("Autodesk.AutoCAD.Ribbon.RibbonWorkspaceTabCollection");
                        if (null == acCuiRibbonContentWorkspaceTabsType) return;

                        PropertyInfo TabsPI = acCuiRibbonContentWorkspaceType.GetProperty("Tabs");
                        if (null == TabsPI) return;

                        object objRibbonContentWorkspaceTabs = TabsPI.GetValue(objRibbonContentWorkspace, null);
                        if (null == objRibbonContentWorkspaceTabs) return;


                        bool removedATab = false;

                        PropertyInfo RcwtCountPI = acCuiRibbonContentWorkspaceTabsType.GetProperty("Count");
                        if (null == RcwtCountPI) return;

                        int rcwTabCount = (int)RcwtCountPI.GetValue(objRibbonContentWorkspaceTabs, null);
                        for (int j = 0; j < rcwTabCount; j++) {
                            Type acCuiRibbonContentWorkspaceTabType = acRibbonAssembly.GetType("Autodesk.AutoCAD.Ribbon.RibbonWorkspaceTab");
                            if (null == acCuiRibbonContentWorkspaceTabType) return;

                            // Tabs whose TabSourceId points to one of the problematic sources are removed here
                            PropertyInfo TabItemPI = acCuiRibbonContentWorkspaceTabsType.GetProperty("Item");
                            if (null == TabItemPI) return;

                            object[] tabIndexParameters = new object[1] { j };
                            object objRibbonContentWorkspaceTab = TabItemPI.GetValue(objRibbonContentWorkspaceTabs, tabIndexParameters);

                            if (null != objRibbonContentWorkspaceTab) {
                                PropertyInfo TabSourceIdPI = acCuiRibbonContentWorkspaceTabType.GetProperty("TabSourceId");
                                if (null == TabSourceIdPI) return;

                                object objTabSourceId = TabSourceIdPI.GetValue(objRibbonContentWorkspaceTab, null);
                                // Tabs with a null source id are kept.
                                if (null != objTabSourceId) {
                                    string stringTabSourceId = (string)objTabSourceId;

                                    // A tab is removed when its TabSourceId contains any of the
                                    // three markers. The match is a case-sensitive substring test,
                                    // so ids that merely embed a marker are removed too.
                                    if (stringTabSourceId.Contains("ASTADVANCEMODEL") || stringTabSourceId.Contains("ASTADVANCEDOCUMENTS") || stringTabSourceId.Contains("ASTADVANCEMENU")) {
                                        object[] removeParameters = new object[1] { objTabSourceId };
                                        // Remove is given the tab's source id, not its index. The
                                        // j adjustment below assumes that exactly one entry at
                                        // position j has gone.
                                        acCuiRibbonContentWorkspaceTabsType.InvokeMember("Remove", BindingFlags.InvokeMethod, null, objRibbonContentWorkspaceTabs, removeParameters);

                                        removedATab = true;

                                        // Removing the tab at index j shifts every later tab down
                                        // one place, so the index and the bound both step back.
                                        // Example: with 5 tabs and a match at index 2, j becomes 1
                                        // and the count becomes 4. The loop's j++ then revisits
                                        // index 2, which now holds the tab that was at 3.
                                        j--;    // Since one removed item means one less index position for a total counter, we must do this, so not to "jump" over the newly Tab which takes one existing position
                                        rcwTabCount--; // Ditto
                                    }
                                } // if Attribute was present
                            } // if (null != RcwTab)
                        } // for each Tab present in the workspace
                        // Only once we already edited and thus updated a workspace, there is a need to update the ribbon of that workspace in the CUI

                        if (removedATab) {
                            // The edited workspace is serialized and passed to UpdateWSRibbon
                            // together with its Title and Id. This is how the change reaches the
                            // customization section. The in-memory tab edits alone are not written
                            // out by the Save further down.
                            string savedWorkspaceContent = (string)acCuiRibbonContentWorkspaceType.InvokeMember("Save", BindingFlags.InvokeMethod, null, objRibbonContentWorkspace, null); // Non-parameterized = null

                            PropertyInfo TitlePI = acCuiRibbonContentWorkspaceType.GetProperty("Title");
                            if (null == TitlePI) return;

                            string wsTitleToBeUpdated = (string)TitlePI.GetValue(objRibbonContentWorkspace, null);

                            PropertyInfo IdPI = acCuiRibbonContentWorkspaceType.GetProperty("Id");
                            if (null == IdPI) return;

                            string wsNameOrIdToBeUpdated = (string)IdPI.GetValue(objRibbonContentWorkspace, null);

                            object[] updateParameters = new object[3] { wsTitleToBeUpdated, wsNameOrIdToBeUpdated, savedWorkspaceContent };
                            // The result of UpdateWSRibbon is not used. Only the fact that the
                            // call did not throw matters here.
                            csType.InvokeMember("UpdateWSRibbon", BindingFlags.InvokeMethod, null, objCS, updateParameters);

                            ribbonsRemoved = true;


                            // Stepping i back makes the loop process the same workspace again
                            // after it has been saved back into the section. On that second pass
                            // no tab matches any more, so removedATab stays false and the loop
                            // moves on to the next workspace. If a tab were not actually removed,
                            // the same workspace would be visited repeatedly.
                            i--;    // Revisit the same workspace to check its updated tabs

                        } // If removed a ribbon tab from this workspace, have to update the workspace ribbon in the CUI

                    } // if NULL != RcWS
                } // For each RibbonWorkspace


                // Now we can also update ACAD_CUI
                if (true == ribbonsRemoved) {
                    // The whole section is saved only when at least one workspace had a tab
                    // removed. If nothing matched, the file, the loaded customization and the
                    // current workspace are all left alone.
                    csType.InvokeMember("Save", BindingFlags.InvokeMethod, null, objCS, null);

                    // Eventually, we have to reload the proper .cui / .cuix into memory. Proper way: _CUIUNLOAD / _CUILOAD directly
                    //   We must do this with ads_queueexpr, or it won't work
                    PropertyInfo CUIFileBaseNamePI = csType.GetProperty("CUIFileBaseName");
                    if (null != CUIFileBaseNamePI) {
                        string acadCUIname = (string)CUIFileBaseNamePI.GetValue(objCS, null);

                        UnicodeEncoding enc = new UnicodeEncoding();
                        ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 0)\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_Control\" \"_None\")\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"FILEDIA\" \"0\")\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"_CUIUNLOAD\" \"" + EscapeLispString(acadCUIname) + "\")\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"_CUILOAD\" \"" + EscapeLispString(acadCUIname) + "\")\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"FILEDIA\" \"1\")\0"));
                        ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_All\")\0"));
                        ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 1)\0"));
                    } //  if (null != CUIFileBaseNamePI)

                    // Additionally to the CUIFileBaseName, because we're modifying the RibbonContent tabs, we have to restore the current workspace.
                    string originalWorkspaceName = "";
                    // The restore goes through the same name check and the same command bracket as
                    // SetCurrentWorkspace.
                    object[] PropGetMenuValueArr2 = new object[1] { "WSCURRENT" };
                    // WSCURRENT is read here, while the reload commands above are still only
                    // queued. The name captured is therefore the workspace that was current before
                    // the reload, and it is restored afterwards.
                    originalWorkspaceName = (string)acAppType.InvokeMember("GetSystemVariable", BindingFlags.InvokeMethod, null, null, PropGetMenuValueArr2); 
                    
                    Type acCuiWorkspaceCollectionType = acCuiAssembly.GetType("Autodesk.AutoCAD.Customization.WorkspaceCollection"); 
                    if (null != acCuiWorkspaceCollectionType) {
                        PropertyInfo CsWorkspacesPI = csType.GetProperty("Workspaces");
                        if (( null != CsWorkspacesPI)) {
                            object objCustomizationSectionWorkspaceCollection = CsWorkspacesPI.GetValue(objCS, null);

                            // Keep in mind this is a CollectionBase (for each .cui we have ONE workspace collection)
                            // Hence, if we do not find an existing Workspace, it is an error, and we do not know which one is the current one...
                            // It may happen to find an empty workspace, it's heavily dependent on the source .dll and what lies inside of it
                            PropertyInfo WsCountPI = acCuiWorkspaceCollectionType.GetProperty("Count");
                            if ((null != WsCountPI)) {
                                int wsCollCount = (int)WsCountPI.GetValue(objCustomizationSectionWorkspaceCollection, null);

                                object[] wsParameters = new object[1] { originalWorkspaceName };
                                int wsRes = (int)acCuiWorkspaceCollectionType.InvokeMember("IndexOfWorkspaceName", BindingFlags.InvokeMethod, null, objCustomizationSectionWorkspaceCollection, wsParameters);
                                // The previous workspace is restored only if its name still exists
                                // in the saved section. Otherwise the reload leaves whatever
                                // AutoCAD picks as current.
                                if ((-1 < wsRes) && (wsRes < wsCollCount)) {
                                    // ONLY if the Workspace inside the .cui / .cuix file was valid, we are able to set it as current
                                    // We use Command here because neither Application.DocumentManager.MdiActiveDocument nor Editor have it as a method / property
                                    UnicodeEncoding enc = new UnicodeEncoding();
                                    ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 0)\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_Control\" \"_None\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"WSCURRENT\" \"" + EscapeLispString(originalWorkspaceName) + "\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"LoadOsnapMenuItems\")\0"));
                                    ads_queueexpr(enc.GetBytes("(Command \"_UNDO\" \"_All\")\0"));
                                    ads_queueexpr(enc.GetBytes("(setvar \"CMDECHO\" 1)\0"));
                                }
                            } // if (null != WsCountPI)
                        } // if (null != CsWorkspacesPI)
                    } // if (null != acCuiWorkspaceCollectionType)
                } // if ribbonsRemoved
            } // Try
            catch (System.Exception) {
                // Exceptions stop the method at whatever step was reached. Tab removals made
                // before a failed Save are not written to the file.
                return;
            } //catch
        }
    }
}

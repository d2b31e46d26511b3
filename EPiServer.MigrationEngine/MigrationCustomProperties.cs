/*
 * Rebuilds custom page property types read from the source database as generated classes. Each
 * source row becomes a class that derives from the built-in EPiServer.Core property type chosen by
 * its Property code and carries the PageDefinitionTypePlugIn attribute; all the classes collect in
 * one CodeDOM compile unit. After the last row the unit is compiled into
 * AutoGenerateCustomProperty.dll in the target site's bin folder. Only if that build succeeds are
 * the SQL updates, gathered row by row, run to point the definitions at the new types.
 * ConvertCustomProperties is the entry point and calls DeleteFormPropertyFromPageDefinitionType
 * before reading.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.Migration
{
    internal class MigrationCustomProperties
    {
        #region Private Fields
        
        /// <summary>
        /// Alias names used in using-alias imports, emitted once in a global namespace; generated
        /// base type and attribute names are written through them, for example
        /// Auto_EPiServerCore_.PropertyBoolean.
        /// </summary>
        private const string _aliasEPiServerCore = "Auto_EPiServerCore_";
        private const string _aliasEPiServerPlugin = "Auto_EPiServerPlugIn_";
        private const string _namespace = "AutoGenerateNS";
        /// <summary>
        /// Combined with the provider's file extension to name the source file written next to the
        /// running application.
        /// </summary>
        private const string _fileName = "AutoGenerateCustomProperty.";
        /// <summary>
        /// Names both the compiled DLL and the assembly name stored by each SQL update.
        /// </summary>
        private const string _outputAssembly = "AutoGenerateCustomProperty";
        private const string _customAttributePlugin = "Auto_EPiServerPlugIn_.PageDefinitionTypePlugIn";

        /// <summary>
        /// Null until the first type is generated; later rows add to the same unit, so one build
        /// covers every type.
        /// </summary>
        private CodeCompileUnit _compileUnit;
        private CodeNamespace _customNamespace;
        private DataAccess _access;
        private Dictionary<int, string>  _baseType;
        /// <summary>
        /// Makes sure the alias imports are added only once per instance.
        /// </summary>
        private bool _headerGenerated;
        /// <summary>
        /// SQL text for all rows, concatenated and run in a single call after a successful build.
        /// </summary>
        private string sqlUpdate = "";

        #endregion

        #region Public Constructors

        /// <summary>
        /// Maps the Property code of each row to a base class, from 0 for PropertyBoolean to 8 for
        /// PropertyCategory; any other code makes the lookup in ReadCustomProperties throw
        /// KeyNotFoundException.
        /// </summary>
        public MigrationCustomProperties()
        {
            //Set the base type according to the PageDefinitionType.Type
            _baseType = new Dictionary<int, string>(9);
            _baseType.Add(0, "Auto_EPiServerCore_.PropertyBoolean");
            _baseType.Add(1, "Auto_EPiServerCore_.PropertyNumber");
            _baseType.Add(2, "Auto_EPiServerCore_.PropertyFloatNumber");
            _baseType.Add(3, "Auto_EPiServerCore_.PropertyPageType");
            _baseType.Add(4, "Auto_EPiServerCore_.PropertyPageReference");
            _baseType.Add(5, "Auto_EPiServerCore_.PropertyDate");
            _baseType.Add(6, "Auto_EPiServerCore_.PropertyString");
            _baseType.Add(7, "Auto_EPiServerCore_.PropertyLongString");
            _baseType.Add(8, "Auto_EPiServerCore_.PropertyCategory");

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The DataAccess is built lazily from the source configuration and then reused.
        /// </summary>
        public void ConvertCustomProperties(bool verbal)
        {
            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

            // Runs before the rows are read, so the rows are read after this deletion.
            _access.DeleteFormPropertyFromPageDefinitionType();

            ReadCustomProperties(verbal);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Generates the global header.
        /// </summary>
        private void GenerateGlobalHeader()
        {
            if (_headerGenerated)
                return;

            _headerGenerated = true;

            if (_compileUnit == null)
                _compileUnit = new CodeCompileUnit();

            CodeNamespace globalNamespace = new CodeNamespace();
            globalNamespace.Imports.Add(new CodeNamespaceImport(string.Format("{0}= EPiServer.Core",_aliasEPiServerCore)));
            globalNamespace.Imports.Add(new CodeNamespaceImport(string.Format("{0}= EPiServer.PlugIn", _aliasEPiServerPlugin)));
            _compileUnit.Namespaces.Add(globalNamespace);
        }

        /// <summary>
        /// Reads the custom properties.
        /// </summary>
        private void ReadCustomProperties(bool verbal)
        {
            Hashtable sqls = new Hashtable();
            if(_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
            System.Data.DataSet customPropsDs = _access.ReadCustomProperties();

            // A null data set or an empty first table leaves everything unchanged: nothing is
            // built and no SQL runs.
            if (customPropsDs != null && customPropsDs.Tables[0].Rows.Count > 0)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Converting Custom Property's types and Assemblies...");
                foreach (System.Data.DataRow row in customPropsDs.Tables[0].Rows)
                {
                    // Columns are read by position, as set in columns, so the query must return
                    // PkID, Property, Name, TypeName and AssemblyName in that order.
                    int typeId = Convert.ToInt32(row[(int)columns.PkID].ToString());
                    int type = Convert.ToInt32(row[(int)columns.Property].ToString());
                    string name = row[(int)columns.Name].ToString();
                    string typeName = row[(int)columns.TypeName].ToString();
                    string assemblyName = row[(int)columns.AssemblyName].ToString();
                    string propertyOrListingType = typeName;
                    string namespaceString = propertyOrListingType;
                    string clsName = propertyOrListingType;
                    // Rows without an assembly, and rows named WebPart in any letter case, are
                    // skipped and keep their current definition.
                    if (assemblyName == string.Empty || string.Equals("WebPart", name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Splits at the last dot: My.Props.Color gives namespace My.Props and class
                    // Color. With no dot, or a dot only at the start, both parts stay the whole
                    // type name.
                    int dotIndex = propertyOrListingType.LastIndexOf(".");
                    if (dotIndex > 0)
                    {
                        namespaceString = propertyOrListingType.Substring(0, dotIndex > 0 ? dotIndex : propertyOrListingType.Length);
                        clsName = propertyOrListingType.Substring(dotIndex + 1);
                    }
                    if (verbal)
                        MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, namespaceString + "-----" + clsName + "-------------" + _baseType[Convert.ToInt32(row[(int)columns.Property])]);

                    string generatedFile = string.Format("{0}{1}",row[(int)columns.TypeName].ToString(), row[(int)columns.AssemblyName].ToString());
                    // Generates a type once per type name plus assembly pair. A repeat uses the
                    // full type name generated for the first row in its SQL.
                    if (sqls[generatedFile] == null)
                    {
                        sqls.Add(generatedFile, GenerateCustomPropertyAssembly(row[(int)columns.AssemblyName].ToString(), namespaceString, clsName, _baseType[Convert.ToInt32(row[(int)columns.Property])]));
                    }
                    typeName = (string)sqls[generatedFile];

                    // The format receives the row's name, the generated full type name, the output
                    // assembly name and the row id as arguments 0 to 3.
                    sqlUpdate += string.Format(_access.UpdatePropertiesStatement, name, typeName, _outputAssembly, typeId);
                }
                // Null when every row was skipped, in which case nothing is compiled and no SQL
                // runs.
                if (_compileUnit != null)
                {
                    bool buildSuccess = GenerateAssembly(Path.Combine(MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.SiteLocation, "bin"), true);
                    // The SQL runs only after a successful build, so definitions are repointed
                    // only once the DLL holding the new types has been built.
                    if (buildSuccess)
                        _access.UpdateCustomProperties(sqlUpdate);
                }
            }
        }

        enum columns
        {
            PkID = 0,
            Property = 1,
            Name = 2,
            TypeName = 3,
            AssemblyName = 4
        }

        /// <summary>
        /// Generates the custom property assembly.
        /// </summary>
        /// <param name="assemblyName">Current name of the assembly.</param>
        /// <param name="namespaceString">Namespace string for the new assembly.</param>
        /// <param name="clsName">Name of the CLS.</param>
        /// <param name="baseType">Type of the base type base type should be the EPiServer.Core.PropertyXXXX</param>
        private string GenerateCustomPropertyAssembly(string assemblyName, string namespaceString, string clsName, string baseType)
        {
            // Adds the alias imports on first use and creates the compile unit if none exists yet.
            GenerateGlobalHeader();
            if (_compileUnit == null)
                _compileUnit = new CodeCompileUnit();

            // Prefixes the assembly name unless the namespace already starts with it, ignoring
            // case: assembly MySite with namespace Props gives MySite.Props, while MySite.Props
            // stays as it is.
            if (!namespaceString.StartsWith(assemblyName, StringComparison.OrdinalIgnoreCase))
                namespaceString = string.Format("{0}.{1}", assemblyName, namespaceString);

            // Each call adds a new namespace block, even for a name used before; C# merges blocks
            // with the same name when compiling.
            _customNamespace = new CodeNamespace(namespaceString);

            _customNamespace.Imports.Add(new CodeNamespaceImport("System"));
            _compileUnit.Namespaces.Add(_customNamespace);

            CodeTypeDeclaration propertyClass = new CodeTypeDeclaration(clsName);
            propertyClass.BaseTypes.Add(baseType);

            CodeAttributeDeclaration cadTypePlugin = new CodeAttributeDeclaration(_customAttributePlugin);

            propertyClass.CustomAttributes.Add(cadTypePlugin);

            _customNamespace.Types.Add(propertyClass);

            // This full type name is what the SQL update stores for the row, and for later rows
            // with the same type and assembly.
            return namespaceString + "." + clsName;
        }

        /// <summary>
        /// Generates the assembly.
        /// </summary>
        /// <param name="assemblyPath">The assembly path.</param>
        /// <param name="generateOutputFile">if set to <c>true</c> [generate output file].</param>
        private bool GenerateAssembly(string assemblyPath, bool generateOutputFile)
        {
            Microsoft.CSharp.CSharpCodeProvider cp = new Microsoft.CSharp.CSharpCodeProvider();
            // The provider's extension is cs without a dot, hence the trailing dot in _fileName;
            // the file lands in the application base directory.
            string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _fileName) + cp.FileExtension;

            IndentedTextWriter outputFile = new IndentedTextWriter(new StreamWriter(filename, false));
            if (generateOutputFile)
            {
                // The written file is a readable copy only; the compilation below works from the
                // compile unit itself.
                cp.GenerateCodeFromCompileUnit(_compileUnit, outputFile, new CodeGeneratorOptions());
                outputFile.Close();
            }

            System.CodeDom.Compiler.CompilerParameters cps = new System.CodeDom.Compiler.CompilerParameters();

            cps.ReferencedAssemblies.Add("System.dll");

            // References System.dll and the assembly that defines PageData, against which the
            // generated base classes must resolve.
            cps.ReferencedAssemblies.Add(typeof(PageData).Assembly.Location);

            cps.GenerateExecutable = false;
            // The DLL is written into the bin folder passed in.
            cps.OutputAssembly = Path.Combine(assemblyPath, _outputAssembly + ".dll");

            System.CodeDom.Compiler.CompilerResults cr = cp.CompileAssemblyFromDom(cps, _compileUnit);
            if (cr.Errors.Count > 0)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, string.Format("Errors building {0} into {1}\r\n", filename, cr.PathToAssembly));
                foreach (CompilerError ce in cr.Errors)
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, string.Format("  {0}\r\n", ce.ToString()));
                }
            }
            else
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Source {0} built into {1} successfully.\r\n", filename, cr.PathToAssembly));
            }
            // Only real errors fail the build: Errors also holds warnings, which HasErrors
            // ignores, so a build with only warnings logs them and still returns true.
            if (cr.Errors.HasErrors) return false;
            else return true;
        }

        #endregion
    }
}

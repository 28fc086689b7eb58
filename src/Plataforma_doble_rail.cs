/*
 * Builds a helper library from a template file and forwards four parameterless calls to one object
 * created from it. The static constructor compares file times to decide whether to compile, fills
 * three placeholders in the template, and compiles it with CompileCodes. InitializeMethods then
 * loads the library and caches the method handles and a single instance. Every instance of this
 * class shares those static fields, so all calls reach the same object. A failure in any step
 * surfaces as a type initialization error when the class is first used.
 */
namespace Subassembly
{
    using System;
    using System.IO;
    using System.Linq;
    using System.CodeDom.Compiler;
    using System.Reflection;
    using System.Windows.Forms;
    using Microsoft.CSharp;

    internal class Plataforma_doble_rail
    {
        /// <summary>
        /// Single object created in InitializeMethods; the four public methods run against it.
        /// </summary>
        private static Object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static Plataforma_doble_rail()
        {
            // The library sits next to the assembly holding this class, while the template is
            // looked up next to the host executable, and these two folders can differ.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(folder, "c4a9477fc949451894f4a562f332cb3b_Proxy.dll");
            string templateFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(templateFolder, "ProxyDllTemplate.tpl") ;
            bool needToCompile = false ;
            // The library is rebuilt when it is missing, or when the template is strictly newer.
            // Otherwise the existing library is loaded, even without a template.
            if (!File.Exists(dllFile))
                needToCompile = true ;
            else if (File.Exists(templateFile))
            {
                System.DateTime dllLastModifiedTime = File.GetLastWriteTime(dllFile);
                System.DateTime templateLastModifiedTime = File.GetLastWriteTime(templateFile);
                if (dllLastModifiedTime < templateLastModifiedTime)
                    needToCompile = true ;
            }

            if (needToCompile)
            {
                // This is also reached when both the library and the template are missing, and
                // then this read throws and type initialization fails.
                string sourceCodes = File.ReadAllText(templateFile);
                
                // replace the name of the class in the file
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "Plataforma_doble_rail");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "c4a9477fc949451894f4a562f332cb3b");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.5.131.0");

                string[] referencedFiles = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" } ;

                // Deleting first means that a compile which throws leaves no older library in
                // place for a later load to pick up.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);

                CompileCodes(sourceCodes, referencedFiles, dllFile);
            }

            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any failure while loading or creating the instance escapes this static
                // constructor, so the class cannot be initialized.
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, and the catch below
                // wraps that error.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Plataforma_doble_rail", true);
                // GetMethod with only a name returns null when no such public method exists and
                // throws when the name is overloaded.
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch( Exception e )
            {
                throw new ApplicationException("Failed to load the proxy library!", e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            //  use this C# code provider to compile source code
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            // The provider is disposed in the finally block whether compilation succeeds or
            // throws.
            CSharpCodeProvider pvdr = new CSharpCodeProvider();
            CompilerResults cr ;
            try
            {
                cr = pvdr.CompileAssemblyFromSource(parameters, sourceCodes);
                if( cr.Errors.HasErrors )
                {
                    // All compiler messages are joined one per line into the exception text, so
                    // the static constructor fails with the full list.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
            finally
            {
                if (pvdr != null)
                    ((IDisposable)pvdr).Dispose();
            }
        }
        
        public void Draw()
        {
            // The call passes no arguments and drops any return value, and exceptions raised
            // inside the proxy arrive wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
        
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
        
        /// <summary>
        /// Like the other forwarders, this relies on the handle cached by InitializeMethods.
        /// </summary>
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}

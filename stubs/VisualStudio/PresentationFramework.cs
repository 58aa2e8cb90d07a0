// Stand-in for the PresentationFramework assembly, which Mono lacks: System.Windows.Application, whose
// Current is null, as the Visual Studio Shell library asks for it, and empty types that the extension names.
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Threading;

namespace VisualStudio
{
    static class PresentationFramework
    {
        static readonly Lazy<Assembly> Assembly = new Lazy<Assembly>(Emit);

        /// <summary>
        /// Hands the stand-in to whoever asks for PresentationFramework and finds none.
        /// </summary>
        public static void Register() =>
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == nameof(PresentationFramework) ? Assembly.Value : null;

        static Assembly Emit()
        {
            var name = new AssemblyName(nameof(PresentationFramework)) { Version = new Version(4, 0, 0, 0) };
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            var application = assembly.DefineDynamicModule(name.Name)
                .DefineType("System.Windows.Application", TypeAttributes.Public | TypeAttributes.Class, typeof(DispatcherObject));
            var getCurrent = application.DefineMethod("get_Current",
                MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.HideBySig, application, Type.EmptyTypes);
            var il = getCurrent.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ret);
            application.DefineProperty("Current", PropertyAttributes.None, application, null).SetGetMethod(getCurrent);
            application.DefineDefaultConstructor(MethodAttributes.Public);
            application.CreateType();
            // The WPF types that the extension's window classes derive from or hold, empty, so that
            // code naming those classes compiles; the windows themselves can't be made here.
            var module = (ModuleBuilder)application.Module;
            foreach (string type in new[] { "Controls.UserControl", "Controls.Grid", "Controls.StackPanel", "Controls.TextBlock", "Documents.Hyperlink", "Documents.Run" })
            {
                module.DefineType("System.Windows." + type, TypeAttributes.Public | TypeAttributes.Class, typeof(DispatcherObject)).CreateType();
            }
            return assembly;
        }
    }
}

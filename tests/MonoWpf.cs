using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Tests
{
    /// <summary>
    /// Mono has no WPF. A connector's entry class, whose static GetKey its channels call, loads
    /// only once FrameworkElement (named by IConfigurable) resolves: an empty type stands for it.
    /// Nothing in the tests uses that type itself.
    /// </summary>
    internal static class MonoWpf
    {
        static Assembly wpf;

        static MonoWpf()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (!e.Name.StartsWith("PresentationFramework,")) return null;
                lock (typeof(MonoWpf))
                {
                    if (wpf == null)
                    {
                        var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(
                            new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
                        ab.DefineDynamicModule("m").DefineType("System.Windows.FrameworkElement",
                            TypeAttributes.Public).CreateType();
                        wpf = ab;
                    }
                    return wpf;
                }
            };
        }

        /// <summary>Installs the stand-in type resolution (once).</summary>
        public static void Ensure() { }
    }
}

// Stand-in for the maker's licensing library, which can't be had. It never finds a key, so every
// component runs as an unlicensed evaluation copy.
using System;
using System.Reflection;
using System.Windows.Forms;

namespace C1.Util.Licensing
{
    /// <summary>
    /// Stand-in for the licence key check.
    /// </summary>
    public static class C1LicenseProvider
    {
        /// <summary>
        /// Looks for a runtime licence key of the calling assembly. The stand-in has no keys, so it
        /// always answers false.
        /// </summary>
        public static bool CheckRuntimeKey(Assembly callingAssembly, bool runtime, Type licensedType)
        {
            return false;
        }
    }

    /// <summary>
    /// Stand-in for what a component does when it has no licence, and for its About dialog.
    /// </summary>
    public static class ProviderInfo
    {
        /// <summary>
        /// Called when no key was found: the component runs as an unlicensed evaluation copy.
        /// </summary>
        public static void Validate(Type type, object instance)
        {
            Console.Error.WriteLine(type.FullName + " runs without a licence, as an evaluation copy.");
        }

        /// <summary>
        /// Shows the About dialog of a component.
        /// </summary>
        public static void ShowAboutBox(object component)
        {
            Type type = component.GetType();
            MessageBox.Show(type.FullName + "\nVersion " + type.Assembly.GetName().Version + "\nUnlicensed evaluation copy",
                "About " + type.Name);
        }
    }
}

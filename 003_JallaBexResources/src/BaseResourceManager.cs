/*
 * Loads WPF resource dictionaries, finds the cultures that have satellite resource assemblies, and
 * reads strings from a strings type's public static properties by reflection. Setting
 * CurrentCulture writes the static Culture property of TStrings and then refreshes the
 * ObjectDataProvider stored under TStrings' short type name. Bindings made by SetResourceBinding
 * use that provider as their source, so they re-read values after a culture change. Provider
 * lookup needs Application.Current; LoadApplicationRessources creates an application only when
 * none exists yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace JallaBex.Resources
{
    public abstract class BaseResourceManager
    {
        public static String ConvertKey(String key)
        {
            // Each dot-separated part gets an upper-case first letter and the parts are joined, so
            // "main.title" becomes "MainTitle". Every part must be non-empty, because part[0] is
            // read.
            return String.Concat(key.Split('.').Select(part => Char.ToUpper(part[0]) + part.Substring(1)));
        }

        public static void LoadApplicationRessources(params Uri[] ressources)
        {
            // When an application already exists, nothing is merged.
            if (Application.Current == null)
            {
                Application application = new Application();
                // The created application must not shut down on its own, because only its
                // resources are used.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                foreach (Uri ressource in ressources)
                {
                    // Creating the Application sets Application.Current. A loaded component that
                    // is not a ResourceDictionary adds null through the as cast.
                    Application.Current.Resources.MergedDictionaries.Add(Application.LoadComponent(ressource) as ResourceDictionary);
                }
            }
        }

        protected static IEnumerable<CultureInfo> FindSupportedCultures(CultureInfo defaultCultrue)
        {
            var supportedCultures = new List<CultureInfo>();

            // This is the assembly of the immediate caller, and satellite folders are searched
            // beside its file.
            var assembly = Assembly.GetCallingAssembly();

            // The default culture always comes first, even when no satellite folders exist.
            supportedCultures.Add(defaultCultrue);            

            if (assembly != null)
            {
                var directory = Path.GetDirectoryName(assembly.Location);
                var assemblyName = assembly.GetName().Name;

                foreach (var directoryPath in Directory.GetDirectories(directory))
                {
                    try
                    {
                        var directoryInfo = new DirectoryInfo(directoryPath);
                        // Folder names that are not culture names throw CultureNotFoundException,
                        // an ArgumentException, and the catch below skips them.
                        var culture = CultureInfo.GetCultureInfo(directoryInfo.Name);

                        var satelliteAssemblies = directoryInfo.GetFiles($"{assemblyName}.resources.dll");

                        if (satelliteAssemblies.Length > 0)
                        {
                            supportedCultures.Add(culture);
                        }
                    }
                    catch (ArgumentException)
                    {
                    }                    
                }
            }

            return supportedCultures;
        }
        internal static ObjectDataProvider GetDataProvider<TResource>()
        {
            if(Application.Current == null)
            {
                return null;
            }

            // The provider must be registered under the type's short Name; FindResource throws
            // when that key is missing.
            return (ObjectDataProvider)Application.Current.FindResource(typeof(TResource).Name);
        }
    }

    public abstract class BaseResourceManager<TStrings> : BaseResourceManager
    {
        /// <summary>
        /// Static fields are per closed generic type, so each TStrings keeps its own culture.
        /// </summary>
        private static CultureInfo currentCulture = CultureInfo.CurrentCulture;

        public abstract TStrings GetStrings();

        public static void Initialize(String cultureName)
        {
            try
            {
                // An unknown culture name leaves the current culture and resources unchanged.
                CurrentCulture = CultureInfo.GetCultureInfo(cultureName);
            }
            catch (Exception)
            {                
            }
        }

        public static CultureInfo CurrentCulture
        {
            get { return currentCulture; }
            set
            {
                currentCulture = value;
                // The Culture property is written before the provider refresh so that bound values
                // are read in the new culture.
                UpdateResources<TStrings>(value);                               
            }
        }

        public static String GetString(String key)
        {
            return (String)GetValue(typeof(TStrings), key);
        }

        public static String GetString(String key, params Object[] args)
        {
            return String.Format(GetString(key), args);
        }

        public static Boolean TryGetString(String key, out String value)
        {
            return TryGetValue(typeof(TStrings), key, out value);
        }

        public static Boolean TryGetString(String key, out String value, params Object[] args)
        {
            var found = TryGetString(key, out value);

            if (found)
            {
                value = String.Format(value, args);
            }

            return found;
        }        

        private static Object GetValue(Type type, string key)
        {            
            // The key must equal a public static property name exactly, for example one produced
            // by ConvertKey.
            return type.GetProperty(key, BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
        }

        private static Boolean TryGetValue<TValue>(Type type, string key, out TValue value)
        {            
            // A missing property yields false and a default value instead of an exception.
            var propertyInfo = type.GetProperty(key, BindingFlags.Static | BindingFlags.Public);

            if (propertyInfo != null)
            {
                value = (TValue)propertyInfo.GetValue(null, null);

                return true;
            }

            value = default(TValue);

            return false;
        }

        private static void UpdateResources<TResource>(CultureInfo culture)
        {            
            // TResource must expose a public static Culture property.
            var propertyInfo = typeof(TResource).GetProperty("Culture", BindingFlags.Static | BindingFlags.Public);
            var dataProvider = GetDataProvider<TResource>();            

            propertyInfo.SetValue(null, culture, null);

            if(dataProvider != null)
            {
                dataProvider.Refresh();
            }            
        }
    }

    public static class ResourceExtensions
    {
        public static void SetResourceBinding<T>(
                this FrameworkElement element,
                DependencyProperty property,
                String key)
        {                        
                // The key becomes the property path on the provider's object. With OneWay mode, a
                // provider refresh pushes new values to the element.
                element.SetBinding(property, new Binding
                {
                    Path = new PropertyPath(key),
                    Source = BaseResourceManager.GetDataProvider<T>(),
                    Mode = BindingMode.OneWay
                });            
        }
    }
}

/*
 * A resource dictionary whose Source string is formatted with the brand assembly prefix before it
 * is applied. It can also be limited so that it loads only inside a designer.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace JallaBex.UI.Support
{
    public class AssemblyResourceDictionary : ResourceDictionary
    {

        private string source;

        public bool DesignModeOnly { get; set; }

        public string Source
        {
            get => source;
            set
            {
                source = string.Format(value, ApplicationInfo.BrandAssemblyPrefix);

                // With DesignModeOnly set, the formatted string is still stored, but the base
                // Source is loaded only in design mode.
                if (!DesignModeOnly || GetIsInDesignMode())
                {
                    base.Source = new Uri(source);
                }
            }
        }

        private static bool GetIsInDesignMode()
        {
            return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
        }

    }
}

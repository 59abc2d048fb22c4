using System.Windows;

// Themes/Generic.xaml holds the default styles of this assembly's controls (MagicWindow's
// template); WPF looks them up there through this attribute.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

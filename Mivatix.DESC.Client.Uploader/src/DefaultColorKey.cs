namespace Mivatix.DESC.Client;

/// <summary>Keys of the colours in Colors.xaml that code picks by name.</summary>
public enum DefaultColorKey
{
   BrandPrimary,
   WarningText,
   DangerButton,
}

// Stand-in for the CommunityToolkit.Maui package, which no registry serves here. It holds only what
// the DESC Uploader calls: UseMauiCommunityToolkit, the folder picker (its picking is done by the
// hosting platform, which hands in its own IFolderPicker) and InvertedBoolConverter.
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The app calls FolderPicker.Default and the converter directly, so there is nothing to register.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>Holds the toolkit's views; the app uses none of them.</summary>
    internal static class ViewsNamespace
    {
    }
}

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>Turns true into false and false into true, both ways.</summary>
    public sealed class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    /// <summary>A folder the person picked.</summary>
    public sealed record Folder(string Path);

    /// <summary>The outcome of a pick: the folder, or why there is none.</summary>
    public sealed record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null && Folder is not null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>The platform's folder picker; a hosting platform hands in its own with <see cref="SetDefault"/>.</summary>
    public static class FolderPicker
    {
        public static IFolderPicker Default { get; private set; } = new UnavailableFolderPicker();

        public static void SetDefault(IFolderPicker picker) => Default = picker ?? throw new ArgumentNullException(nameof(picker));

        private sealed class UnavailableFolderPicker : IFolderPicker
        {
            public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult(new FolderPickerResult(null, new NotSupportedException("This platform has no folder picker.")));
        }
    }
}

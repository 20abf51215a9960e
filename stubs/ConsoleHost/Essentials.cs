// Part of the stand-in for the Windows platform: what MAUI Essentials asks of the platform —
// preferences and the app data folder kept on disk, the clipboard, the browser, and the file and
// folder pickers, answered on the console.
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Mivatix.DESC.Client.ConsoleHost;

internal static class Essentials
{
    /// <summary>Hands the host's implementations to MAUI Essentials and the toolkit.</summary>
    public static void Install(string dataDirectory, HostConsole console)
    {
        SetDefault(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        SetDefault(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(dataDirectory, "preferences.json")));
        SetDefault(typeof(Clipboard), "SetDefault", new HostClipboard(console));
        SetDefault(typeof(Browser), "SetDefault", new HostBrowser(console));
        SetDefault(typeof(FilePicker), "SetDefault", new HostFilePicker(console));
        FolderPicker.SetDefault(new HostFolderPicker(console));
    }

    private static void SetDefault(Type type, string method, object implementation) =>
        (type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
         ?? throw new MissingMethodException(type.FullName, method)).Invoke(null, [implementation]);

    private sealed class HostFileSystem(string dataDirectory) : IFileSystem
    {
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "AppData")).FullName;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "Cache")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Preferences in one JSON file, written on every change so they survive a restart.</summary>
    private sealed class HostPreferences(string file) : IPreferences
    {
        private readonly object _lock = new();

        public bool ContainsKey(string key, string? sharedName = null) => Read().ContainsKey(Key(key, sharedName));

        public void Remove(string key, string? sharedName = null) => Change(values => values.Remove(Key(key, sharedName)));

        /// <summary>
        /// Unlike MAUI Preferences, which clears only the named shared container, this stub ignores
        /// sharedName and removes every stored key.
        /// </summary>
        public void Clear(string? sharedName = null) => Change(values => values.Clear());

        /// <summary>
        /// Any JSON-serializable T is stored here, whereas MAUI Preferences throws
        /// NotSupportedException for types outside its fixed list.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null) =>
            Change(values => values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            Read().TryGetValue(Key(key, sharedName), out JsonElement value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;

        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        private Dictionary<string, JsonElement> Read()
        {
            lock (_lock)
                return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? [] : [];
        }

        private void Change(Action<Dictionary<string, JsonElement>> change)
        {
            lock (_lock)
            {
                var values = Read();
                change(values);
                File.WriteAllText(file, JsonSerializer.Serialize(values));
            }
        }
    }

    private sealed class HostClipboard(HostConsole console) : IClipboard
    {
        /// <summary>
        /// The text lives only in this object and is printed, never reaching the system clipboard
        /// as in MAUI, so it is lost on exit.
        /// </summary>
        private string? _text;

        public bool HasText => !string.IsNullOrEmpty(_text);

        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? text)
        {
            _text = text;
            console.Print($"[clipboard] {text}");
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(_text);
    }

    private sealed class HostBrowser(HostConsole console) : IBrowser
    {
        /// <summary>
        /// Nothing is opened: the address is printed and true returned, where MAUI Browser launches
        /// it.
        /// </summary>
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            console.Print($"[browser] opens {uri}");
            return Task.FromResult(true);
        }
    }

    private sealed class HostFilePicker(HostConsole console) : IFilePicker
    {
        public async Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            string? path = await console.AskAsync($"[file picker] {options?.PickerTitle ?? "Select a file"}: type a path (empty cancels)");
            return string.IsNullOrWhiteSpace(path) ? null : new FileResult(Path.GetFullPath(path.Trim()));
        }

        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
        {
            string? paths = await console.AskAsync($"[file picker] {options?.PickerTitle ?? "Select files"}: type paths separated by ';' (empty cancels)");
            return string.IsNullOrWhiteSpace(paths)
                ? []
                : paths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => new FileResult(Path.GetFullPath(p))).ToList();
        }
    }

    private sealed class HostFolderPicker(HostConsole console) : IFolderPicker
    {
        public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            string? path = await console.AskAsync("[folder picker] Select a folder: type a path (empty cancels)");
            if (string.IsNullOrWhiteSpace(path))
                return new FolderPickerResult(null, new OperationCanceledException("No folder was selected."));
            string full = Path.GetFullPath(path.Trim());
            return new FolderPickerResult(new Folder(full), null);
        }
    }
}

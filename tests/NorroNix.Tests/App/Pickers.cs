using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace NorroNix.Tests.App;

/// <summary>
/// The file pickers of every window, answered from <see cref="Answers"/> instead of a person,
/// through Avalonia's storage-provider factory: an open picker takes a path (or several), a save
/// picker a path, a folder picker a folder. With nothing queued a picker is cancelled. Avalonia's
/// storage interfaces can't be implemented in code, so the provider and its files are proxies.
/// </summary>
internal sealed class Pickers : IStorageProviderFactory
{
    public static readonly Queue<object> Answers = new();

    /// <summary>
    /// Binds the factory in Avalonia's locator, which its public surface hides; each headless test
    /// has a locator scope of its own, so each test that picks files calls this.
    /// </summary>
    public static void Use()
    {
        Answers.Clear();
        const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", any)!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind", any)!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant", any)!.MakeGenericMethod(typeof(Pickers)).Invoke(binding, [new Pickers()]);
    }

    /// <summary>A file as a picker or a drop hands it over.</summary>
    public static IStorageFile File(string path) => Proxy.Make<IStorageFile>(path);

    public IStorageProvider CreateProvider(TopLevel topLevel) => Proxy.Make<IStorageProvider>(null);

    public class Proxy : DispatchProxy
    {
        private string? _path;

        public static T Make<T>(string? path) where T : class
        {
            var made = Create<T, Proxy>();
            ((Proxy)(object)made)._path = path;
            return made;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Answers.TryDequeue(out var answer) ? answer switch
            {
                string[] paths => paths.Select(Make<IStorageFile>).ToList(),
                _ => [Make<IStorageFile>((string)answer)],
            } : []),
            "SaveFilePickerAsync" => Task.FromResult(Answers.TryDequeue(out var answer) ? Make<IStorageFile>((string)answer) : null),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(
                Answers.TryDequeue(out var answer) ? [Make<IStorageFolder>((string)answer)] : []),
            "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(Make<IStorageFolder>(((Uri)args![0]!).LocalPath)),
            "get_Name" => Path.GetFileName(_path),
            "get_Path" => new Uri(_path!),
            "Dispose" => null,
            // Anything else finds nothing: no well-known folder, no bookmark.
            _ => method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()).Invoke(null, [null])
                : method.ReturnType == typeof(bool) ? false : null,
        };
    }
}

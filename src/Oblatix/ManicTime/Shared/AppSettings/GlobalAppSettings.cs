/*
 * Keeps settings as one JSON file per scope list in the data folder. Snapshots read a freshly
 * loaded document; an updater edits its own loaded copy in memory, and only CommitAsync writes the
 * whole document back. Commits to the global scope, the empty scope list, push a copy to
 * subscribers.
 */
using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Server.AppSettings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Name, string Value);

public static class SettingsScopesFactory
{
    /// <summary>
    /// Example: user 5 maps to the file settings.User.5.json.
    /// </summary>
    public static SettingsScope[] Create(int userId) => [new("User", userId.ToString())];
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>Reads a dotted path such as "a.b"; an empty path reads the whole document.</summary>
    T? Get<T>(string path);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set(string path, object? value);
    void Delete(string key, DeleteOptions options);
    string[] GetAllRootKeys();
    Task CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// One JSON document per scope in the data folder. Commits of the global scope are pushed to subscribers.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
    private readonly DataFolder _dataFolder;
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
    private readonly object _syncRoot = new();

    public GlobalAppSettings(DataFolder dataFolder)
    {
        _dataFolder = dataFolder;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope();

    /// <summary>
    /// Loads the file on every call, so the snapshot shows the last commit but no later ones.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => new Snapshot(Load([]));

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([], cancellationToken);

    /// <summary>
    /// Null scopes mean the global scope.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[]? scopes = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this, scopes ?? [], Load(scopes ?? [])));

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

    /// <summary>
    /// Example: no scopes give "settings.json"; [User, 5] gives "settings.User.5.json".
    /// </summary>
    private string GetFile(SettingsScope[] scopes) =>
        _dataFolder.GetFile("settings" + string.Concat(scopes.Select(a => $".{a.Name}.{a.Value}")) + ".json");

    private JObject Load(SettingsScope[] scopes)
    {
        lock (_syncRoot)
        {
            var file = GetFile(scopes);
            // A missing file reads as an empty document.
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }
    }

    private void Save(SettingsScope[] scopes, JObject document)
    {
        lock (_syncRoot)
        {
            // The whole document replaces the file, so of two updaters loaded from the same file
            // the later commit wins.
            File.WriteAllText(GetFile(scopes), document.ToString());
        }

        // Only the global scope notifies, outside the lock; subscribers get a deep clone so later
        // Set calls on the updater do not reach them.
        if (scopes.Length == 0)
            _changes.OnNext(new Snapshot((JObject)document.DeepClone()));
    }

    private class Snapshot(JObject document) : IGlobalAppSettingsSnapshot
    {
        protected JObject Document { get; } = document;

        public T? Get<T>(string path)
        {
            // An empty path returns the whole document; other paths such as "a.b" go through
            // SelectToken.
            var token = path == "" ? Document : Document.SelectToken(path);
            // A missing path or JSON null gives default(T), so an unset bool reads as false.
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }
    }

    private sealed class Updater(GlobalAppSettings settings, SettingsScope[] scopes, JObject document) : Snapshot(document), IGlobalAppSettingsUpdater
    {
        public void Set(string path, object? value)
        {
            var names = path.Split('.');
            var parent = Document;
            foreach (var name in names[..^1])
                parent = parent[name] as JObject ?? (JObject)(parent[name] = new JObject());
            // Null is stored as JSON null, which Get later reads as default.
            parent[names[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        /// <summary>
        /// Removes only a top-level key of the document.
        /// </summary>
        public void Delete(string key, DeleteOptions options) => Document.Remove(key);

        public string[] GetAllRootKeys() => Document.Properties().Select(a => a.Name).ToArray();

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            settings.Save(scopes, Document);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to release; uncommitted changes are discarded with the updater.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

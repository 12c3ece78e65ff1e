using Newtonsoft.Json;
using Oblatix.ManicTime.Infrastructure.Paths;

namespace Oblatix.ManicTime.Shared.Database;

/// <summary>
/// Keeps all rows of one kind in one JSON file of the data folder: load all, change, save all, under a lock.
/// </summary>
public class JsonStore<T>
{
    private readonly string _path;
    private readonly object _syncRoot = new();

    public JsonStore(DataFolder dataFolder, string fileName)
    {
        _path = dataFolder.GetFile(fileName);
    }

    public T[] GetAll()
    {
        lock (_syncRoot)
        {
            return Load().ToArray();
        }
    }

    public TResult Change<TResult>(Func<List<T>, TResult> change)
    {
        lock (_syncRoot)
        {
            var rows = Load();
            var result = change(rows);
            File.WriteAllText(_path, JsonConvert.SerializeObject(rows, Formatting.Indented));
            return result;
        }
    }

    public void Change(Action<List<T>> change) => Change(rows => { change(rows); return 0; });

    public static int NextId(IEnumerable<int> ids) => ids.DefaultIfEmpty().Max() + 1;

    /// <summary>
    /// Adds a row whose id is 0 under the next free id; a row with any other id replaces the row with that id.
    /// </summary>
    public static T Save(List<T> rows, T row, Func<T, int> getId, Func<T, int, T> withId)
    {
        if (getId(row) == 0)
            row = withId(row, NextId(rows.Select(getId)));
        rows.RemoveAll(a => getId(a) == getId(row));
        rows.Add(row);
        return row;
    }

    private List<T> Load()
    {
        return File.Exists(_path)
            ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(_path)) ?? []
            : [];
    }
}

using System;
using System.Collections.Concurrent;
using System.Linq;
using LazyCache;

namespace Plugin.App.Helpers;

/// <summary>
/// Текущий экран iiko, запомненный обработчиком смены экранов под ключом <see cref="Constants.IikoCurrentScreenKey"/>
/// </summary>
public static class IikoScreenHelper
{
    private static readonly ConcurrentDictionary<(string, Type), bool> _matches = new();

    /// <summary>
    /// Открыт ли сейчас экран типа T: запомнено имя класса экрана, реализующего T.
    /// </summary>
    public static bool IsCurrent<T>(IAppCache appCache)
    {
        var screenName = appCache.Get<string>(Constants.IikoCurrentScreenKey);
        if (string.IsNullOrEmpty(screenName)) return false;

        return _matches.GetOrAdd((screenName, typeof(T)), key =>
            key.Item1 == key.Item2.Name ||
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(LoadableTypes)
                .Any(t => t.Name == key.Item1 && key.Item2.IsAssignableFrom(t)));
    }

    private static Type[] LoadableTypes(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<Type>();
        }
    }
}

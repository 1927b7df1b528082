using System;

namespace Plugin.App.Interfaces;

/// <summary>
/// Воспроизведение звуковых оповещений
/// </summary>
public interface ISoundService
{
    /// <summary>
    /// Проигрывает звук по адресу или пути к файлу
    /// </summary>
    /// <param name="url">Адрес (http/https) или путь к файлу wav</param>
    /// <param name="onError">Вызывается с текстом ошибки, если звук не удалось проиграть</param>
    void PlaySound(string url, Action<string> onError);
}

/*
 * Plays a wav alert from an http or https address or from a file path. Any failure, including an
 * empty address, is logged as a warning and passed to the optional onError callback instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Media;
using System.Net;
using Plugin.App.Interfaces;
using Serilog;

namespace Plugin.App.Services.Integrations;

/// <summary>
/// Проигрывает звуковые оповещения (wav) по адресу или из файла
/// </summary>
public sealed class SoundService : ISoundService
{
    private readonly ILogger _logger;

    public SoundService(ILogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public void PlaySound(string url, Action<string> onError)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("Не указан адрес звука");

            // Адрес http(s) скачивается целиком, путь к файлу читается как есть.
            var isWeb = Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            // A web sound is downloaded completely into memory before playing starts.
            using var stream = isWeb
                ? new MemoryStream(new WebClient().DownloadData(uri))
                : (Stream)File.OpenRead(url);
            using var player = new SoundPlayer(stream);
            // Load runs before Play, so a bad wav surfaces inside the try and reaches onError.
            player.Load();
            player.Play();
            _logger.Information("Проигран звук {Url}", url);
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Не удалось проиграть звук {Url}", url);
            onError?.Invoke($"Не удалось проиграть звук: {e.Message}");
        }
    }
}

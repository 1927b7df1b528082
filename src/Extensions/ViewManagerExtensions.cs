/*
 * Changes the progress bar message only while the given disposables exist and are not disposed and
 * a view manager is present, and logs instead of throwing on failure.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Extensions
{
	public static class ViewManagerExtensions
	{
		public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, CompositeDisposable disposables, ILogger logger)
		{
			try
			{
				if (disposables is { IsDisposed: false } && viewManager != null)
				{
					viewManager.ChangeProgressBarMessage(message);
				}
			}
			catch (Exception exception)
			{
				// The exception is logged and swallowed so the caller carries on; the logger
				// itself must not be null.
				logger.Error(exception, "Обращение к ViewManager выдало ошибку {ErrorMessage}", exception.Message);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Теги гостя в окне лояльности. Окно лояльности создаёт модель и подписывается на изменение тегов;
    /// в окне теги не меняются, поэтому изменение не наступает.
    /// </summary>
    public class TagsViewModel : ReactiveObject
    {
        public TagsViewModel(ILogger logger, IViewService viewService, IViewManager viewManager,
            ISailPlayUserService sailPlayUserService, IOrder order, string phone, string card, IScreen screen,
            Action<bool> visibilityChange)
        {
        }

        /// <summary>
        /// Теги гостя изменены.
        /// </summary>
        public IObservable<List<TagModel>> TagsUpdated { get; } = Observable.Never<List<TagModel>>();
    }
}

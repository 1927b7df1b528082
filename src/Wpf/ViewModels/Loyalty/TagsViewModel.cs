using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Теги гостя в окне лояльности: показ тегов из SailPlay и добавление тега вручную.
    /// </summary>
    public class TagsViewModel : ReactiveObject
    {
        private readonly ILogger _logger;
        private readonly IViewManager _viewManager;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrder _order;
        private readonly string _phone;
        private readonly string _card;
        private readonly Action<bool> _visibilityChange;
        private readonly Subject<List<TagModel>> _tagsUpdated = new Subject<List<TagModel>>();

        public TagsViewModel(ILogger logger, IViewService viewService, IViewManager viewManager,
            ISailPlayUserService sailPlayUserService, IOrder order, string phone, string card, IScreen screen,
            Action<bool> visibilityChange)
        {
            _logger = logger;
            _viewManager = viewManager;
            _sailPlayUserService = sailPlayUserService;
            _order = order;
            _phone = phone;
            _card = card;
            _visibilityChange = visibilityChange;

            AddTagCommand = ReactiveCommand.Create(AddTag);
            AddTagCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));

            Tags = LoadTags();
        }

        /// <summary>
        /// Теги гостя.
        /// </summary>
        [Reactive]
        public List<TagModel> Tags { get; set; }

        /// <summary>
        /// Теги гостя изменены.
        /// </summary>
        public IObservable<List<TagModel>> TagsUpdated => _tagsUpdated;

        /// <summary>
        /// Добавление тега вручную.
        /// </summary>
        public ReactiveCommand<Unit, Unit> AddTagCommand { get; }

        private List<TagModel> LoadTags()
        {
            var userData = string.IsNullOrEmpty(_phone)
                ? _sailPlayUserService.GetUserData(_card)
                : _sailPlayUserService.GetUserDataByPhone(_phone);
            return (userData?.Tags ?? new List<string>())
                .Select(x => new TagModel { TagValue = x, TagCategory = TagCategoryName.Visible })
                .ToList();
        }

        /// <summary>
        /// Запрашивает у кассира тег (окно лояльности на это время скрыто) и добавляет его гостю.
        /// </summary>
        private void AddTag()
        {
            _visibilityChange(false);
            string tag;
            try
            {
                tag = _viewManager.ShowKeyboard("Введите тег гостя", string.Empty);
            }
            finally
            {
                _visibilityChange(true);
            }

            if (string.IsNullOrWhiteSpace(tag)) return;

            if (!_sailPlayUserService.TryAddTagsToUser(new List<string> { tag.Trim() }, _phone, _card))
            {
                _viewManager.ShowOkPopup("Теги", "Не удалось добавить тег гостю.");
                return;
            }

            _logger.Information("Гостю заказа {Num}:{Id} добавлен тег {Tag}", _order.Number, _order.Id, tag);
            Tags = LoadTags();
            _tagsUpdated.OnNext(Tags);
        }
    }
}

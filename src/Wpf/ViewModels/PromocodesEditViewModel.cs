using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Plugin.App.Interfaces;
using Plugin.App.Wpf.Models;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Диалог редактирования промокодов заказа: промокоды с их маркетинговыми акциями, лишние удаляются,
/// оставленные возвращаются при сохранении.
/// </summary>
public class PromocodesEditViewModel : ReactiveObject, IRoutableViewModel
{
    public PromocodesEditViewModel(IOrderPromocodeService promocodeService, IOrder order, string phone, IScreen screen)
    {
        HostScreen = screen;
        Promocodes = new ObservableCollection<PromocodeModel>(promocodeService.GetPromocodes(order)
            .Select(code => new PromocodeModel
            {
                Name = code,
                MarketingActionsNames = promocodeService.GetPromocodeInfo(code, phone)?.MarketingActionsNames
            }));

        RemoveCommand = ReactiveCommand.Create<PromocodeModel>(promocode => Promocodes.Remove(promocode));
        SaveCommand = ReactiveCommand.Create(Save);
        CancelCommand = ReactiveCommand.Create(Close);
    }

    public string UrlPathSegment => "PromocodesEditView";

    public IScreen HostScreen { get; }

    /// <summary>
    /// Промокоды заказа
    /// </summary>
    public ObservableCollection<PromocodeModel> Promocodes { get; }

    /// <summary>
    /// Оставленные промокоды; null, пока диалог не сохранён
    /// </summary>
    public List<PromocodeModel> Result { get; private set; }

    /// <summary>
    /// Удалить промокод из списка
    /// </summary>
    public ReactiveCommand<PromocodeModel, Unit> RemoveCommand { get; }

    /// <summary>
    /// Сохранить список и закрыть диалог
    /// </summary>
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    /// <summary>
    /// Закрыть диалог без изменений
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private void Save()
    {
        Result = Promocodes.ToList();
        Close();
    }

    private void Close() => (HostScreen as AppRouterScreen)?.View.Close();
}

using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс для работы с промокодами в заказе
/// </summary>
public interface IOrderPromocodeService
{
    /// <summary>
    /// Добавить промокод в заказ
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="promocode">Промокод</param>
    void AddPromocode(IOrder order, string promocode);
    
    /// <summary>
    /// Установить промокоды в заказ
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="promocodes">Промокоды</param>
    void SetPromocodes(IOrder order, List<string> promocodes);
    
    /// <summary>
    /// Получить последний применённый промокод
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    string GetLastPromocode(IOrder order);
    
    /// <summary>
    /// Получить список добавленных в корзину промокодов
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <returns>Лист промокодов</returns>
    List<string> GetPromocodes(IOrder order);
    
    /// <summary>
    /// Проверка статуса промокода
    /// </summary>
    /// <param name="promocode">Проверяемый промокод</param>
    /// <param name="phone">Телефон</param>
    /// <returns>Статус промокода</returns>
    PromocodeStatus CheckPromocode(string promocode, string phone = null);
    
    /// <summary>
    /// Получить информацию о промокоде
    /// </summary>
    /// <param name="promocode">Промокод</param>
    /// <param name="phone">Телефон</param>
    /// <returns>Информация о промокоде</returns>
    Promocode GetPromocodeInfo(string promocode, string phone = null);
}

/*
 * Keeps a client's loyalty tag in an order's external data. Both reads and writes go through the
 * given service under one key built from the client id, so an order can hold a separate tag for
 * each client it has had.
 */
using System;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// The order's loyalty tag for a client, kept in the order's external data.
    /// </summary>
    public static class OrderExtensions
    {
        public static bool IsTagExists(this IOrder order, IExternalDataService externalDataService, Guid clientId)
        {
            return order.GetClientTag(externalDataService, clientId) is not null;
        }

        public static string? GetClientTag(this IOrder order, IExternalDataService externalDataService, Guid clientId)
        {
            return externalDataService.TryGetOrderExternalDataByKey(order, TagKey(clientId));
        }

        public static void AddClientTag(this IOrder order, IExternalDataService externalDataService, string tag, Guid clientId)
        {
            externalDataService.AddOrderExternalData(order, TagKey(clientId), tag);
        }

        private static string TagKey(Guid clientId) => $"GuestScreen.LoyaltyTag.{clientId}";
    }
}

/*
 * Looks up a client's bonus balance for an order. It takes the client's phone, finds which loyalty
 * program owns the configured wallet among the order's program payments, and then returns the
 * balance of the guest wallet with that program's name, found by phone.
 */
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Enum;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Linq;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ClientExtensions
    {
        public static decimal GetBalance(this IClient client, IOrder order)
        {
            try
            {
                // Получение основной программы лояльности и основного кошелька программы лояльности.
                var phone = client.Phones.OrderByDescending(item => item.IsMain).FirstOrDefault().Value;
                var mainWalletId = PluginContext.PosConfig?.WalletId ?? Guid.Empty;
                var programName = PluginContext.PaymentClient
                    .GetPayments(order.Id, DiscountsMode.ProgramsOnly)
                    .Data.Infos.FirstOrDefault(info => info.WalletId == mainWalletId)?.ProgramName;

                // Получение кошелька программы лояльности по номеру телефона клиента.
                var wallets = PluginContext.GuestClient
                    .GetWallets(phone, SearchScopeMode.ByPhone).Data.Wallets;

                // Wallet names are matched without regard to case. A null wallet list gives zero
                // through the ?? operator.
                return wallets?.FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))
                           .Balance ?? decimal.Zero;
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message);
                return decimal.Zero;
            }
        }
    }
}

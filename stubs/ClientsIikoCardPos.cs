// Stand-in for the maker's iikoCard POS client library (Clients.IikoCard.Pos, not served): the
// clients deliver each call to the POS server stand-in registered at the config's Server:Port and
// throw AuthenticationException on a wrong login or password.
using System;
using System.Collections.Generic;
using System.Net;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;
using RestSharp;
using StandIns;

namespace Clients.IikoCard.Pos.Enum
{
    public enum DiscountsMode
    {
        WithDiscounts,
        ProgramsOnly,
        Apply
    }

    public enum SearchScopeMode
    {
        ByPhone
    }
}

namespace Clients.IikoCard.Pos.Exceptions
{
    public class AuthenticationException : System.Security.Authentication.AuthenticationException
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class WalletIdNotFoundException : Exception
    {
        public WalletIdNotFoundException() : base("Wallet not found.") { }
    }

    public class PaymentLimitNotFoundException : Exception
    {
        public PaymentLimitNotFoundException() : base("Payment limit not found.") { }
    }
}

namespace Clients.IikoCard.Pos.Models
{
    public class PaymentLimit
    {
        public decimal MaxSum { get; set; }
        public decimal MinSum { get; set; }
    }

    public class ApplicableMarketingCampaignInfo
    {
        public Guid WalletId { get; set; }
        public string ProgramName { get; set; }
        public PaymentLimit PaymentLimit { get; set; }
    }

    public class PaymentsData
    {
        public List<ApplicableMarketingCampaignInfo> Infos { get; set; }
    }

    public class Wallet
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Balance { get; set; }
    }

    public class WalletsData
    {
        public List<Wallet> Wallets { get; set; }
    }
}

namespace Clients.IikoCard.Pos.Models.Configs
{
    public class IikoCardPosConfig : IIikoCardPosConfig
    {
        public string Server { get; set; }
        public int? Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}

namespace Clients.IikoCard.Pos.Interfaces
{
    public interface IIikoCardPosConfig
    {
        string Server { get; set; }
        int? Port { get; set; }
        string Login { get; set; }
        string Password { get; set; }
    }

    public interface IAuthClient
    {
    }

    public interface IPaymentClient
    {
        IRestResponse<PaymentsData> GetPayments(Guid orderId, DiscountsMode mode);
        PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId);
    }

    public interface IGuestClient
    {
        IRestResponse<WalletsData> GetWallets(string phone, SearchScopeMode mode = SearchScopeMode.ByPhone);
    }
}

namespace Clients.IikoCard.Pos.Clients
{
    public class AuthClient : IAuthClient
    {
        public AuthClient(IIikoCardPosConfig config)
        {
            Config = config;
        }

        protected IIikoCardPosConfig Config { get; }

        /// <summary>The POS server at the config's address, logged in with its login and password.</summary>
        protected PosServer Server()
        {
            var server = Network.Find<PosServer>(Config.Server, Config.Port);
            server.Authenticate(Config.Login, Config.Password);
            return server;
        }

        protected static IRestResponse<T> Call<T>(Func<T> call)
        {
            var response = new RestResponse<T> { ResponseStatus = ResponseStatus.Completed };
            try
            {
                response.Data = call();
                response.StatusCode = HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                response.ResponseStatus = ResponseStatus.Error;
                response.ErrorException = e;
                response.ErrorMessage = e.Message;
            }
            return response;
        }
    }

    public class PaymentClient : AuthClient, IPaymentClient
    {
        public PaymentClient(IIikoCardPosConfig config) : base(config) { }

        public IRestResponse<PaymentsData> GetPayments(Guid orderId, DiscountsMode mode) => Call(() => Server().GetPayments(orderId));

        public PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId) => Server().GetPaymentLimit(orderId, walletId);
    }

    public class GuestClient : AuthClient, IGuestClient
    {
        public GuestClient(IIikoCardPosConfig config) : base(config) { }

        public IRestResponse<WalletsData> GetWallets(string phone, SearchScopeMode mode = SearchScopeMode.ByPhone) => Call(() => Server().GetWallets(phone));
    }
}

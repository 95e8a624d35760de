// Stand-in for the iikoCard POS server (a loyalty server that can't be reached from here): plain,
// in process. One login and password, loyalty programmes (wallet, name, the share of an order's sum
// payable with points) and guests' balances by phone; limits are worked out from the order as the
// terminal holds it: MaxSum = min(guest balance, ResultSum × share), MinSum 0.
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;
using Resto.Front.Api;

namespace StandIns
{
    public class PosServer
    {
        private readonly IOperationService terminal;
        private readonly List<(Guid WalletId, string Name, decimal Share)> programs = new List<(Guid, string, decimal)>();
        private readonly Dictionary<(string Phone, Guid WalletId), decimal> balances = new Dictionary<(string, Guid), decimal>();

        public PosServer(IOperationService terminal, string login, string password)
        {
            this.terminal = terminal;
            Login = login;
            Password = password;
        }

        public string Login { get; set; }
        public string Password { get; set; }

        public void AddProgram(Guid walletId, string name, decimal share)
        {
            lock (programs) programs.Add((walletId, name, share));
        }

        public void SetBalance(string phone, Guid walletId, decimal balance)
        {
            lock (balances) balances[(Digits(phone), walletId)] = balance;
        }

        public void Authenticate(string login, string password)
        {
            if (login != Login || password != Password)
                throw new AuthenticationException("Wrong POS login or password.");
        }

        /// <summary>One info a programme for the order; none for an order the terminal doesn't have.</summary>
        public PaymentsData GetPayments(Guid orderId)
        {
            var order = terminal.TryGetOrderById(orderId);
            lock (programs)
                return new PaymentsData
                {
                    Infos = order == null
                        ? new List<ApplicableMarketingCampaignInfo>()
                        : programs.Select(program => new ApplicableMarketingCampaignInfo
                        {
                            WalletId = program.WalletId,
                            ProgramName = program.Name,
                            PaymentLimit = new PaymentLimit { MaxSum = Math.Min(GuestBalance(order, program.WalletId), order.ResultSum * program.Share), MinSum = 0 }
                        }).ToList()
                };
        }

        public PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId)
            => GetPayments(orderId).Infos.FirstOrDefault(info => info.WalletId == walletId)?.PaymentLimit ?? throw new WalletIdNotFoundException();

        public WalletsData GetWallets(string phone)
        {
            lock (programs)
                return new WalletsData
                {
                    Wallets = programs.Select(program => new Wallet { Id = program.WalletId, Name = program.Name, Balance = Balance(phone, program.WalletId) }).ToList()
                };
        }

        private decimal GuestBalance(Resto.Front.Api.Data.Orders.IOrder order, Guid walletId)
        {
            var phone = order.CustomerIds.Select(terminal.TryGetClientById).FirstOrDefault()?.Phones.FirstOrDefault(item => item.IsMain)?.Value;
            return phone == null ? 0 : Balance(phone, walletId);
        }

        private decimal Balance(string phone, Guid walletId)
        {
            lock (balances) return balances.TryGetValue((Digits(phone), walletId), out var balance) ? balance : 0;
        }

        private static string Digits(string phone) => new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}

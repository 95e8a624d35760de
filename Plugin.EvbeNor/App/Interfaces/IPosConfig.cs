/*
 * Declares the POS settings: server address and port, credentials, an enable switch and wallet
 * ids. ToAuthenticateData is what the DI module calls to bind IIikoCardPosConfig for the POS
 * clients.
 */
using System;
using Clients.BeInTouch.Models;
using Clients.IikoCard.Pos.Interfaces;

namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IPosConfig
    {
        string Address { get; set; }
        Credentials Credentials { get; set; }
        string CredentialsString { get; set; }
        bool? IsEnabled { get; set; }
        string Login { get; }
        string Password { get; }
        int? Port { get; set; }
        Guid WalletId { get; set; }
        Guid? DepositWalletId { get; set; }

        IIikoCardPosConfig ToAuthenticateData();
    }
}

// An example host program: does the POS host's part so that the Mews extension's command runs
// here, on the host stand-in and the Mews Connector replacement in stubs/.
using System;
using System.Collections.Generic;
using System.Linq;
using Mews.Connector;
using Newtonsoft.Json;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos;
using Zalrotor.Pos.Extension.Mews;
using Zalrotor.Pos.Extension.Mews.Models;
using Zalrotor.Pos.ViewModel;

/// <summary>
/// Sets up the host's lists, the settings and the replacement, links a guest to a sale paid by room
/// charge, saves the sale and its storno, then prints the orders Mews received.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // One id ties the PaymentType, the settings' PaymentTypeId and the sale's payment
        // together, which is what marks the sale as a room charge.
        const int roomCharge = 3;
        // Must equal the settings' BranchId, or the command finds no entry for this branch and
        // posts nothing.
        PosContext.BranchId = 1;
        // Added to Items directly because EntityService.Add would give the item the next free id
        // instead of 3.
        PaymentTypeService.Items.Add(new PaymentType { Id = roomCharge, Currency = new Currency { CurrencyIsoCode = "EUR" } });
        // Breakfast at 7 is sent with DE-R and Wine at 19 with DE-S.
        var settings = new MewsExtensionSettings
        {
            AccessToken = "example-token",
            PaymentTypeId = roomCharge,
            BranchId = 1,
            ServiceGuid = Guid.NewGuid(),
            TaxRate1 = 19,
            MewsTaxRate1 = "DE-S",
            TaxRate2 = 7,
            MewsTaxRate2 = "DE-R",
            TaxRate3 = 0,
            MewsTaxRate3 = "DE-Z",
        };
        ExtensionService.Items.Add(new Extension { Id = 1, TypeName = "Zalrotor.Pos.Extension.Mews.MewsExtension", SettingsJson = JsonConvert.SerializeObject(settings) });

        // The token must equal the settings' AccessToken, or every request is answered with 401.
        var mews = new MewsConnectorReplacement("example-token");
        var room101 = new Room { Name = "101" };
        var room102 = new Room { Name = "102" };
        mews.Rooms.AddRange(new[] { room101, room102 });
        mews.Guests.Add(new Guest { Number = "G1", FirstName = "Ann", LastName = "Smith", Room = room101 });
        // Bob and Eve share room 102, so searching 102 lists both, while searching Smith lists Ann
        // and Bob.
        mews.Guests.Add(new Guest { Number = "G2", FirstName = "Bob", LastName = "Smith", SecondLastName = "Jones", Room = room102 });
        mews.Guests.Add(new Guest { Number = "G3", FirstName = "Eve", LastName = "Miller", Room = room102 });
        // Must be set before any client is made, since HttpClientFactory keeps the first one.
        HttpClientFactory.Handler = mews;

        var viewModel = new MainViewModel();
        var command = new ConnectMewsCommand(viewModel);

        var sale = viewModel.CurrentTransaction;
        // Price and NetPrice are line totals, so Mews receives 32.10/2 = 16.05 per breakfast.
        sale.TransactionArticles.Add(new TransactionArticle { Title = "Breakfast", Quantity = 2, Price = 32.10m, NetPrice = 30m, TaxRate = 7 });
        sale.TransactionArticles.Add(new TransactionArticle { Title = "Wine", Quantity = 1, Price = 23.80m, NetPrice = 20m, TaxRate = 19 });
        sale.TransactionPayments.Add(new TransactionPayment { PaymentTypeId = roomCharge });

        // The button would open this list; its title goes through WPF, so the program links the
        // chosen guest itself.
        Console.WriteLine("Room or last name, then the guest's number:");
        // The command is the searchable service: the first input line is the search text, the
        // second is the listed number.
        var guest = SelectionListViewModel<MewsCustomer>.GetUserSelection("Guests", command);
        // Null when the input is empty or unknown; a room-charge sale with no guest is then
        // refused and not saved.
        if (guest != null)
        {
            sale.SetMewsCustomerReference(guest.Id);
            sale.SetMewsCustomerDescription($"{guest.RoomNumber}, {guest.FirstName} {guest.LastName}");
        }
        // Saving raises the view model's event, on which the command sends the order; false if the
        // command refused it.
        var saved = viewModel.FinishTransaction();
        Console.WriteLine($"Sale saved: {saved}");

        if (saved)
        {
            // Id was given by TransactionService.Add when the sale was saved; through it the
            // storno is posted for the sale's guest, with no link of its own.
            var storno = viewModel.CurrentTransaction = new PosTransaction { AnnulationTransactionId = sale.Id };
            // Quantities and amounts are negated and tax rates kept, so the storno exactly
            // reverses each line.
            storno.TransactionArticles.AddRange(sale.TransactionArticles.Select(x => new TransactionArticle { Title = x.Title, Quantity = -x.Quantity, Price = -x.Price, NetPrice = -x.NetPrice, TaxRate = x.TaxRate }));
            storno.TransactionPayments.Add(new TransactionPayment { PaymentTypeId = roomCharge });
            Console.WriteLine($"Storno saved: {viewModel.FinishTransaction()}");
        }

        foreach (var order in mews.Orders)
        {
            var customer = mews.Guests.First(x => x.Id == order.CustomerId);
            Console.WriteLine($"Order for {customer.FirstName} {customer.LastName}: {order.Products.ToString(Formatting.None)}");
        }
    }
}

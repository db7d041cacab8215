/*
 * Runs ConnectMewsCommand against the host stubs and the Mews replacement, and checks guest
 * search, order posting, stornos and refused sales. All tests share one static handler and the
 * static entity lists. The constructor refills both before each test, and the tests must run one
 * at a time. Sale builds a three-line transaction, optionally linked to a guest. Posted flattens
 * the products of a received order into "Name Count NetValue GrossValue Currency Codes" strings,
 * so they can be compared as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mews.Connector;
using Newtonsoft.Json;
using Xunit;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.ViewModel;

namespace Zalrotor.Pos.Extension.Mews.Tests
{
    /// <summary>
    /// The command on the host stand-in, filled as the host fills it, and on the Mews replacement.
    /// </summary>
    public class ConnectMewsCommandTests
    {
        /// <summary>
        /// One id is used for the payment type, for each settings entry's PaymentTypeId and for the
        /// default payment of Sale, which makes those sales room charges.
        /// </summary>
        private const int RoomCharge = 5;
        /// <summary>
        /// Static because HttpClientFactory keeps the first client it makes, so every test has to
        /// use this one handler; each test's constructor clears its lists.
        /// </summary>
        private static readonly MewsConnectorReplacement Mews = new MewsConnectorReplacement("hotel-token");
        /// <summary>
        /// Written into every settings entry; test 3 expects it back as the ServiceId of the posted
        /// order.
        /// </summary>
        private static readonly Guid ServiceId = Guid.NewGuid();
        private readonly MainViewModel _viewModel = new MainViewModel();
        private readonly Guest _ann, _bob;

        /// <summary>
        /// Runs once, before any command can make the cached client.
        /// </summary>
        static ConnectMewsCommandTests()
        {
            HttpClientFactory.Handler = Mews;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so this resets all static state the previous
        /// test left behind.
        /// </summary>
        public ConnectMewsCommandTests()
        {
            PosContext.BranchId = 2;
            PaymentTypeService.Items.Clear();
            PaymentTypeService.Items.Add(new PaymentType { Id = RoomCharge, Currency = new Currency { CurrencyIsoCode = "EUR" } });
            ExtensionService.Items.Clear();
            // Other extension types and Mews entries of other branches must be skipped. Only the
            // third entry matches branch 2 and the replacement's token, and test 3 replaces it at
            // index 2.
            ExtensionService.Items.Add(Entry("Zalrotor.Pos.Extension.Other.OtherExtension", 2, "other-token"));
            ExtensionService.Items.Add(Entry("Zalrotor.Pos.Extension.Mews.MewsExtension", 1, "other-token"));
            ExtensionService.Items.Add(Entry("Zalrotor.Pos.Extension.Mews.MewsExtension", 2, "hotel-token"));
            TransactionService.Items.Clear();

            var room = new Room { Name = "A101" };
            var suite = new Room { Name = "Suite" };
            Mews.Rooms.Clear();
            // Two rooms share a name apart from case, and Sue has no room but the last name Suite,
            // so a search for Suite shows which way such text is resolved.
            Mews.Rooms.AddRange(new[] { room, suite, new Room { Name = "SUITE" } });
            Mews.Guests.Clear();
            Mews.Guests.AddRange(new[]
            {
                _ann = new Guest { Number = "11", FirstName = "Ann", LastName = "Smith", SecondLastName = "Jones", Room = room },
                _bob = new Guest { Number = "12", FirstName = "Bob", LastName = "Brown", Room = room },
                new Guest { Number = "13", FirstName = "Carl", LastName = "Smith", Room = suite },
                new Guest { Number = "14", FirstName = "Sue", LastName = "Suite" },
            });
            Mews.Orders.Clear();
        }

        [Fact]
        public void StartTakesThisBranchsEntryAndSearchesARoomNameHeldTwiceAsALastName()
        {
            var command = new ConnectMewsCommand(_viewModel);

            // A101 names one room, so its two guests are found.
            Assert.Equal(new[] { "Ann", "Bob" }, command.Search("A101").Result.Select(x => x.FirstName));
            // The name matches two rooms, so the text goes to the last-name search: only Sue comes
            // back, and Carl of the Suite room is left out.
            Assert.Equal(new[] { "Sue" }, command.Search("Suite").Result.Select(x => x.FirstName));

            // After Dispose the command no longer takes part: the sale is saved and no order is
            // sent.
            command.Dispose();
            _viewModel.CurrentTransaction = Sale(_ann.Id);
            Assert.True(_viewModel.FinishTransaction());
            Assert.Empty(Mews.Orders);
        }

        [Fact]
        public void SearchFindsGuestsByRoomInAnyCaseOrByLastName()
        {
            var command = new ConnectMewsCommand(_viewModel);

            var byRoom = command.Search("a101").Result.ToList();
            // Through IDisplayable the hits are numbered 1 and 2 in list order, while the class's
            // own Id is the Mews guest Guid.
            Assert.Equal(new[] { 1, 2 }, byRoom.Select(x => ((IDisplayable)x).Id));
            Assert.Equal(new[] { _ann.Id, _bob.Id }, byRoom.Select(x => x.Id));
            // The title is the room name as Mews holds it, not as it was typed.
            Assert.Equal(new[] { "A101", "A101" }, byRoom.Select(x => x.Title));
            // The description is the last names joined by a space, then a comma and the first
            // name.
            Assert.Equal(new[] { "Smith Jones, Ann", "Brown, Bob" }, byRoom.Select(x => x.Description));

            var byLastName = command.Search("SMITH").Result;
            // No room is named SMITH, so both Smiths are found by last name, case ignored.
            Assert.Equal(new[] { "A101 Smith Jones, Ann", "Suite Smith, Carl" }, byLastName.Select(x => x.Title + " " + x.Description));

            // The branch 1 entry carries other-token, so the replacement answers 401 and the
            // result holds an error and no list.
            PosContext.BranchId = 1;
            var refused = new ConnectMewsCommand(new MainViewModel()).Search("a101");
            Assert.NotNull(refused.Error);
            Assert.Null(refused.Result);
        }

        [Fact]
        public void ASalePaidByRoomChargeIsPostedForItsGuestAndSaved()
        {
            var command = new ConnectMewsCommand(_viewModel);
            _viewModel.CurrentTransaction = Sale(_ann.Id);

            Assert.True(_viewModel.FinishTransaction());

            var order = Assert.Single(Mews.Orders);
            Assert.Equal(_ann.Id, order.CustomerId);
            Assert.Equal(ServiceId, order.ServiceId);
            // Gross unit price is the line total divided by the count: 9.00/2 = 4.5, 10.00/3 =
            // 3.33. Gift's rate 5 has no Mews code, so its code list is empty. EUR comes from the
            // room-charge payment type.
            Assert.Equal(new[] { "Beer 2 null 4.5 EUR DE-S", "Book 3 null 3.33 EUR DE-R", "Gift 1 null 6.5 EUR " }, Posted(order));
            // The sale is still saved after it is posted.
            Assert.Same(_viewModel.CurrentTransaction, Assert.Single(TransactionService.Items));

            command.Dispose();
            // With UseNetEnvironment the net unit amount is sent and gross is null: 7.56/2 = 3.78,
            // 9.35/3 ≈ 3.117 → 3.12, and 6.00 is sent as 6.0.
            ExtensionService.Items[2] = Entry("Zalrotor.Pos.Extension.Mews.MewsExtension", 2, "hotel-token", useNetEnvironment: true);
            new ConnectMewsCommand(_viewModel);
            _viewModel.CurrentTransaction = Sale(_ann.Id);
            Assert.True(_viewModel.FinishTransaction());
            Assert.Equal(new[] { "Beer 2 3.78 null EUR DE-S", "Book 3 3.12 null EUR DE-R", "Gift 1 6.0 null EUR " }, Posted(Mews.Orders[1]));

            var weighed = _viewModel.CurrentTransaction = Sale(_ann.Id);
            // Here a quantity of 1.5 is posted as one unit at the whole net line, 7.56.
            weighed.TransactionArticles[0].Quantity = 1.5m;
            Assert.True(_viewModel.FinishTransaction());
            Assert.Equal("Beer 1 7.56 null EUR DE-S", Posted(Mews.Orders[2]).First());
        }

        [Fact]
        public void AStornoIsPostedForTheGuestOfTheSaleItReverses()
        {
            new ConnectMewsCommand(_viewModel);
            var sale = _viewModel.CurrentTransaction = Sale(_ann.Id);
            _viewModel.FinishTransaction();

            // The storno is linked to Bob, yet the order goes to Ann, the guest of the sale it
            // reverses. The unit amount stays positive: -9.00/-2 = 4.5.
            var storno = _viewModel.CurrentTransaction = Sale(_bob.Id, -1);
            storno.AnnulationTransactionId = sale.Id;
            Assert.True(_viewModel.FinishTransaction());

            Assert.Equal(_ann.Id, Mews.Orders[1].CustomerId);
            Assert.Equal("Beer -2 null 4.5 EUR DE-S", Posted(Mews.Orders[1]).First());
        }

        [Fact]
        public void RefusedUnpaidByRoomOrGuestlessSalesAreHandled()
        {
            // MessageBoxViewModel writes here, and the empty input makes any yes/no question read
            // null, which counts as no.
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(""));
            new ConnectMewsCommand(_viewModel);

            // An unknown guest makes the replacement answer 400; the sale is not saved and the
            // message names SEND_ORDER_FAILED.
            _viewModel.CurrentTransaction = Sale(Guid.NewGuid());
            Assert.False(_viewModel.FinishTransaction());
            Assert.Contains("SEND_ORDER_FAILED", output.ToString());

            // Payment type 1 is not the room charge, so the sale is saved and nothing is posted.
            _viewModel.CurrentTransaction = Sale(_ann.Id, paymentTypeId: 1);
            Assert.True(_viewModel.FinishTransaction());

            // A room-charge sale with no guest linked is not saved.
            _viewModel.CurrentTransaction = Sale(null);
            Assert.False(_viewModel.FinishTransaction());

            Assert.Empty(Mews.Orders);
            // Of the three sales, only the one paid by payment type 1 was stored.
            Assert.Single(TransactionService.Items);

            // Branch 3 has no entry, so the command lets the sale be saved and posts nothing.
            PosContext.BranchId = 3;
            var unconfigured = new MainViewModel { CurrentTransaction = Sale(_ann.Id) };
            new ConnectMewsCommand(unconfigured);
            Assert.True(unconfigured.FinishTransaction());
            Assert.Empty(Mews.Orders);
        }

        /// <summary>
        /// Builds one entry of ExtensionService. TaxRate3 is left unset, so Gift's rate 5 maps to
        /// no code.
        /// </summary>
        private static Core.Entities.Extension Entry(string typeName, int branchId, string accessToken, bool useNetEnvironment = false)
        {
            var settings = new MewsExtensionSettings
            {
                AccessToken = accessToken,
                BranchId = branchId,
                PaymentTypeId = RoomCharge,
                ServiceGuid = ServiceId,
                TaxRate1 = 19,
                MewsTaxRate1 = "DE-S",
                TaxRate2 = 7,
                MewsTaxRate2 = "DE-R",
                MewsTaxRate3 = "DE-Z",
                UseNetEnvironment = useNetEnvironment,
            };
            return new Core.Entities.Extension { TypeName = typeName, SettingsJson = JsonConvert.SerializeObject(settings) };
        }

        /// <summary>
        /// A sale of three lines (the last with a tax rate that has no Mews code); sign -1 reverses it.
        /// </summary>
        private static PosTransaction Sale(Guid? guest, int sign = 1, int paymentTypeId = RoomCharge)
        {
            // Sign multiplies the quantity and both line amounts; a reversing sale keeps the same
            // tax rates.
            var sale = new PosTransaction
            {
                TransactionArticles = new List<TransactionArticle>
                {
                    new TransactionArticle { Title = "Beer", Quantity = 2 * sign, Price = 9.00m * sign, NetPrice = 7.56m * sign, TaxRate = 19 },
                    new TransactionArticle { Title = "Book", Quantity = 3 * sign, Price = 10.00m * sign, NetPrice = 9.35m * sign, TaxRate = 7 },
                    new TransactionArticle { Title = "Gift", Quantity = 1 * sign, Price = 6.50m * sign, NetPrice = 6.00m * sign, TaxRate = 5 },
                },
                TransactionPayments = { new TransactionPayment { PaymentTypeId = paymentTypeId } },
            };
            // With null the sale stays unlinked, as the guestless case needs.
            if (guest != null)
            {
                sale.SetMewsCustomerReference(guest);
            }
            return sale;
        }

        private static IEnumerable<string> Posted(Order order)
        {
            // Formatting.None writes a missing amount as null and keeps JSON number text such as
            // 6.0. The tax codes are joined by commas and come out empty when there are none.
            return order.Products.Select(x => string.Join(" ", x["Name"], x["Count"], x["Amount"]["NetValue"].ToString(Formatting.None),
                x["Amount"]["GrossValue"].ToString(Formatting.None), x["Amount"]["Currency"], string.Join(",", x["Amount"]["TaxRateCodes"])));
        }
    }
}

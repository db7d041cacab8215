/*
 * Connects the point-of-sale main view to the Mews connector API. The cashier picks a hotel guest,
 * the guest's id is stored on the current transaction, and the transaction's articles are posted
 * as a Mews order before the transaction runs. The constructor subscribes to two view-model
 * events, loads this branch's settings and then caches a room-name-to-resource-id map, so Search
 * can take either a room name or a last name. A button press, or a transaction paid with the
 * configured payment type that has no guest yet, opens the selection list, which gets its rows
 * from Search. Every request is a JSON body carrying the settings' tokens, and each call blocks
 * until the reply has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Zalrotor.Core;
using Zalrotor.Core.Authentication;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.Commands;
using Zalrotor.Pos.Extension.Mews.Models;
using Zalrotor.Pos.ViewModel;
using Newtonsoft.Json;

namespace Zalrotor.Pos.Extension.Mews
{
    /// <summary>
    /// Implements ISearchableService so that the generic selection list can call Search and
    /// GetPagedResults on this command.
    /// </summary>
    public class ConnectMewsCommand : BaseCommand, ISearchableService<MewsCustomer>
    {
        /// <summary>
        /// Each endpoint path below is appended to this base to build the request URL.
        /// </summary>
        private const string BaseUrl = "https://api.mews.com";
        private const string SearchCustomersUrlExtension = "/api/connector/v1/customers/search";
        private const string AddOrderUrlExtension = "/api/connector/v1/orders/add";
        private const string GetResourcesUrlExtension = "/api/connector/v1/resources/getAll";
        /// <summary>
        /// Sent as the Client field in every request body.
        /// </summary>
        private const string ClientName = "Zalrotor 1.0";

        /// <summary>
        /// Filled by RetrieveSettingsByBranchId and stays null when no stored extension matches
        /// this branch; the constructor's catch only logs what then fails in LoadSettings.
        /// </summary>
        private MewsExtensionSettings _settings;

        private const string ExtensionName = "MewsExtension";

        private static HttpClient _httpClient;

        /// <summary>
        /// The backing field is static, so the client is created on first use and then shared by
        /// every instance of the command.
        /// </summary>
        private static HttpClient HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = HttpClientFactory.GetOrCreate();
                }
                return _httpClient;
            }
        }

        /// <summary>
        /// Null means the currency has not been resolved yet; see CurrencyCode.
        /// </summary>
        private string _currencyCode = null;

        /// <summary>
        /// The button title before any guest text was appended, captured on the first
        /// SetButtonTitle call.
        /// </summary>
        private string _origTitle;

        /// <summary>
        /// Resolves the ISO currency of the configured payment type once and caches it; with no
        /// PaymentTypeId it stays null, so orders are then sent with a null Currency.
        /// </summary>
        private string CurrencyCode
        {
            get
            {
                if (_currencyCode == null)
                {
                    if (_settings.PaymentTypeId != null)
                    {
                        using (var paymentTypeService = new PaymentTypeService(new AdminPrincipal()))
                        {
                            // Blocks on the service task through Result.
                            _currencyCode = paymentTypeService.GetById(_settings.PaymentTypeId.Value).Result.Currency.CurrencyIsoCode;
                        }
                    }
                }
                return _currencyCode;
            }
        }

        private LogManager _log = new LogManager(typeof(ConnectMewsCommand));
        /// <summary>
        /// Keys are lower-cased resource names; LoadSettings replaces the whole dictionary, and
        /// Search reads it.
        /// </summary>
        private Dictionary<string, Guid> ResourceIdsByName = new Dictionary<string, Guid>();

        public ConnectMewsCommand(MainViewModel viewModel)
            : base(BaseCommand.CommandScopes.MainViewModel, viewModel)
        {
            // DisposeCore removes both handlers.
            ViewModel.OnBeforeTransactionExecuted += ViewModel_OnBeforeTransactionExecuted;
            ViewModel.OnNewTransaction += ViewModel_OnNewTransaction;

            try
            {
                // This must run first, because LoadSettings reads the tokens from _settings.
                RetrieveSettingsByBranchId();

                LoadSettings();
            }
            catch (Exception ex)
            {
                // Any failure is only logged, leaving the command usable with whatever settings
                // and room map were set before the error.
                _log.LogError("ConnectMewsCommand.ConnectMewsCommand", ex);
            }
        }

        private void ViewModel_OnNewTransaction(PosTransaction transaction)
        {
            // A new transaction has no guest, so the guest text is removed from the button.
            SetButtonTitle(null);
        }

        /// <summary>
        /// Posts a resources request and rebuilds ResourceIdsByName from the reply; an empty reply
        /// keeps the previous map.
        /// </summary>
        public void LoadSettings()
        {
            var getAllResourcesRequestJson = JsonConvert.SerializeObject(new
            {
                ClientToken = _settings.ClientToken,
                AccessToken = _settings.AccessToken,
                Client = ClientName,
                Extent = new
                {
                    Resources = true,
                    ResourceCategories = false,
                    ResourceCategoryAssignments = false,
                    ResourceFeatures = false,
                    ResourceFeatureAssignments = false,
                    ResourceBlocks = false,
                    ResourceUnavailabilityPeriods = false
                },
            });
            // The JSON is sent as a plain StringContent, without an explicit media type.
            var content = new StringContent(getAllResourcesRequestJson);
            // The body is read whatever the status code is, and Unwrap flattens the nested task
            // into a Task of string.
            var resourceTask = HttpClient
                .PostAsync(BaseUrl + GetResourcesUrlExtension, content)
                .ContinueWith(x => x.Result.Content.ReadAsStringAsync())
                .Unwrap();
            resourceTask.Wait();
            if (string.IsNullOrEmpty(resourceTask.Result))
            {
                _log.LogError("Cannot retrieve Mews resources.");
                return;
            }
            var resourceResult = JsonConvert.DeserializeObject<MewsResourcesResponse>(resourceTask.Result);
            var resources = resourceResult.Resources;
            if (resources != null)
            {
                // Names are grouped case-insensitively, and any name shared by more than one
                // resource is dropped, so each remaining key maps to exactly one id; for example,
                // names 101, 101 and 102 leave only 102.
                ResourceIdsByName = resources
                    .ToLookup(x => x.Name.ToLower(), x => x.Id)
                    .Where(x => x.Count() == 1)
                    .ToDictionary(x => x.Key, x => x.Single());
            }
        }

        public override void DisposeCore()
        {
            // Detaches the handlers added in the constructor.
            ViewModel.OnBeforeTransactionExecuted -= ViewModel_OnBeforeTransactionExecuted;
            ViewModel.OnNewTransaction -= ViewModel_OnNewTransaction;
        }

        /// <summary>
        /// When the text matches a known resource name, such as "102" ignoring case, the search is
        /// by that resource id with LastName null; otherwise the text is sent as LastName with no
        /// resource id.
        /// </summary>
        public ServiceResult<IEnumerable<MewsCustomer>> Search(string searchText)
        {
            Guid? roomGuid = null;
            Guid resourceId;
            if (ResourceIdsByName.TryGetValue(searchText.ToLower(), out resourceId))
            {
                roomGuid = resourceId;
            }
            var message = JsonConvert.SerializeObject(new
            {
                ClientToken = _settings.ClientToken,
                AccessToken = _settings.AccessToken,
                Client = ClientName,
                LastName = roomGuid == null ? searchText : null,
                ResourceIds = roomGuid,
                Extent = new
                {
                    Customers = true,
                    Addresses = false,
                    Documents = false
                },
            });
            var content = new StringContent(message);
            var task = HttpClient
                .PostAsync(BaseUrl + SearchCustomersUrlExtension, content)
                .ContinueWith(x => x.Result.Content.ReadAsStringAsync())
                .Unwrap();
            task.Wait();
            // An empty body becomes an error result instead of a deserialization attempt.
            if (string.IsNullOrEmpty(task.Result))
            {
                _log.LogError("Cannot retrieve Mews customers.");
                return ServiceResult<IEnumerable<MewsCustomer>>.CreateError(new Exception("Cannot retrieve Mews customers."));
            }
            var result = JsonConvert.DeserializeObject<MewsCustomerSearchResponse>(task.Result);
            // DisplayableId is each guest's 1-based position in this reply, so three customers get
            // 1, 2 and 3; the selection list sees it as IDisplayable.Id.
            var index = 0;
            var customers = new List<MewsCustomer>();
            foreach (var customerSleeve in result.Customers)
            {
                index++;
                customerSleeve.Customer.DisplayableId = index;
                // The room number comes on the wrapper, not on the customer, and is copied across
                // so that Title can show it.
                customerSleeve.Customer.RoomNumber = customerSleeve.RoomNumber;
                customers.Add(customerSleeve.Customer);
            }
            return ServiceResult<IEnumerable<MewsCustomer>>.CreateResult(customers);
        }

        /// <summary>
        /// Returns the query unchanged, ignoring orderBy, page and pageSize, so every result
        /// appears on one page.
        /// </summary>
        public ServiceResult<IQueryable<MewsCustomer>> GetPagedResults(IQueryable<MewsCustomer> unpaged, string orderBy, int page, int pageSize)
        {
            return ServiceResult<IQueryable<MewsCustomer>>.CreateResult(unpaged);
        }

        public override void ExecuteCore(object parameter)
        {
            // A button press opens the guest picker directly.
            SelectCustomer();
        }

        /// <summary>
        /// Scans the extensions whose TypeName ends with "MewsExtension", deserializes each
        /// SettingsJson and keeps the first one whose BranchId equals PosContext.BranchId; settings
        /// that deserialize to null are skipped by the null-conditional check.
        /// </summary>
        private void RetrieveSettingsByBranchId()
        {
            using (var extensionService = new ExtensionService(new AdminPrincipal()))
            {
                var extensions = extensionService.GetAll(x => x.TypeName.EndsWith(ExtensionName)).Result;
                foreach (var extension in extensions)
                {
                    var settings = JsonConvert.DeserializeObject<MewsExtensionSettings>(extension.SettingsJson);
                    if (settings?.BranchId == PosContext.BranchId)
                    {
                        _settings = settings;
                        break;
                    }
                }
            }
        }

        private void ViewModel_OnBeforeTransactionExecuted(PosTransaction transaction, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            // Transactions without a payment of the configured Mews payment type pass through
            // untouched.
            var receivables = ViewModel.CurrentTransaction.TransactionPayments.Where(x => x.PaymentTypeId == _settings?.PaymentTypeId);
            if (!receivables.Any())
            {
                return;
            }
            try
            {
                var selectedMewsCustomer = transaction.GetMewsCustomerReference();

                // If the original transaction has no reference, this sets the value to null, so
                // the cashier is then asked to pick a guest.
                if (transaction.AnnulationTransactionId != null)
                {
                    // For a storno, carry over the Mews customer reference
                    using (var transactionService = new TransactionService())
                    {
                        var originalTransaction = transactionService.GetById(transaction.AnnulationTransactionId.Value).Result;
                        if (originalTransaction != null)
                        {
                            selectedMewsCustomer = originalTransaction.GetMewsCustomerReference();
                        }
                    }
                }

                if (selectedMewsCustomer == null)
                {
                    // SelectCustomer stores its choice on the view model's current transaction,
                    // and the value is then read back from the transaction; a cancelled pick
                    // leaves it null.
                    SelectCustomer();

                    selectedMewsCustomer = transaction.GetMewsCustomerReference();
                }

                // Guid.Empty counts as no guest, the same as null.
                if (selectedMewsCustomer != null && selectedMewsCustomer != Guid.Empty)
                {
                    // The order is sent on a pool thread while this handler waits for it; on
                    // success the reference is written back so that a later storno can carry it
                    // over.
                    var mewsTask = Task.Run(() => CreateOrder(transaction, selectedMewsCustomer.Value));
                    mewsTask.Wait();
                    if (mewsTask.Result)
                    {
                        transaction.SetMewsCustomerReference(selectedMewsCustomer.Value);
                    }
                    else
                    {
                        MessageBoxViewModel.Show(Strings.MewsOrderFailed);
                        // Setting Cancel stops the transaction from executing.
                        cancelEventArgs.Cancel = true;
                    }
                    return;
                }
                else
                {
                    _log.LogError("Cannot execute transaction because no Mews customer has been selected.");
                    // With no guest the transaction is cancelled, and this path logs the reason
                    // without showing a message.
                    cancelEventArgs.Cancel = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed request surfacing through Wait, is shown,
                // logged and cancels the transaction.
                MessageBoxViewModel.Show(Strings.MewsOrderFailed);
                _log.LogError("ConnectMewsCommand", ex);
                cancelEventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Returns true only for a success status code; on failure it logs the reason phrase, the
        /// response body and the sent payload before returning false.
        /// </summary>
        private async Task<bool> CreateOrder(ITransaction transaction, Guid customer)
        {
            var json = JsonFromTransaction(transaction, customer);

            var stringContent = new StringContent(json);

            var addOrderResponse = await HttpClient.PostAsync(BaseUrl + AddOrderUrlExtension, stringContent);
            if (!addOrderResponse.IsSuccessStatusCode)
            {
                var content = await addOrderResponse.Content.ReadAsStringAsync();
                _log.LogError($"Cannot execute transaction because Mews order could not be sent: {addOrderResponse.ReasonPhrase}, {content}" +
                    $", payload {json}");
            }
            return addOrderResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Builds one order for the guest under the configured ServiceId, with one product per
        /// transaction article.
        /// </summary>
        private string JsonFromTransaction(ITransaction transaction, Guid customerGuid)
        {
            var order = new
            {
                ClientToken = _settings.ClientToken,
                AccessToken = _settings.AccessToken,
                Client = ClientName,
                CustomerId = customerGuid,
                ServiceId = _settings.ServiceGuid,
                Products = transaction.TransactionArticles.Select(x => JsonObjectFromTransactionArticle(x)),
            };
            return JsonConvert.SerializeObject(order);
        }

        /// <summary>
        /// Maps the article's tax rate to a Mews tax code by exact match against the three
        /// configured rates; an unmatched rate logs a warning and sends an empty TaxRateCodes
        /// array.
        /// </summary>
        private object JsonObjectFromTransactionArticle(ITransactionArticle transactionArticle)
        {
            string vatClassificationId = null;
            if (transactionArticle.TaxRate == _settings.TaxRate1)
            {
                vatClassificationId = _settings.MewsTaxRate1;
            }
            else if (transactionArticle.TaxRate == _settings.TaxRate2)
            {
                vatClassificationId = _settings.MewsTaxRate2;
            }
            else if (transactionArticle.TaxRate == _settings.TaxRate3)
            {
                vatClassificationId = _settings.MewsTaxRate3;
            }
            else
            {
                _log.LogWarn($"Cannot convert tax rate '{transactionArticle.TaxRate}' to Mews tax rate code.");
            }

            // Mews counts whole units, so a fractional quantity (1.5 of a weighed item) is sent as
            // one unit at the price of the whole line.
            var count = transactionArticle.Quantity % 1 == 0 ? transactionArticle.Quantity : Math.Sign(transactionArticle.Quantity);

            // The price is split per unit, rounded to two decimals and made positive, so the sign
            // is carried only by Count; a return of quantity -2 with a net price of -10.00 gives
            // Count -2 and a unit price of 5.00.
            var netPrice = Math.Abs(Math.Round(transactionArticle.NetPrice / count, 2));
            var totalPrice = Math.Abs(Math.Round(transactionArticle.Price / count, 2));

            // Only one amount is filled: the net value when UseNetEnvironment is set, and the
            // gross value otherwise.
            return new
            {
                Name = transactionArticle.Title,
                Count = (int)count,
                Amount = new
                {
                    NetValue = _settings.UseNetEnvironment ? netPrice : (decimal?)null,
                    GrossValue = _settings.UseNetEnvironment ? (decimal?)null : totalPrice,
                    Currency = CurrencyCode,
                    TaxRateCodes = string.IsNullOrEmpty(vatClassificationId) ? new string[0] : new[] { vatClassificationId },
                },
            };
        }

        /// <summary>
        /// Shows the selection list backed by Search. A pick stores the guest's id and a
        /// description on the current transaction and shows that description on the button.
        /// Cancelling while a guest is already set asks whether to remove that guest.
        /// </summary>
        private void SelectCustomer()
        {
            var selectedCustomer = SelectionListViewModel<MewsCustomer>.GetUserSelection(Strings.SearchMewsCustomer, this);
            if (selectedCustomer != null)
            {
                // With room "102", first name "A" and last name "B", this gives the RoomNumber
                // label followed by " 102, A B".
                var description = Strings.RoomNumber + " " + selectedCustomer.RoomNumber + ", " + selectedCustomer.FirstName + " " + selectedCustomer.LastName;
                SetButtonTitle(description);
                ViewModel.CurrentTransaction.SetMewsCustomerReference(selectedCustomer.Id);
                ViewModel.CurrentTransaction.SetMewsCustomerDescription(description);
            }
            else
            {
                var customerId = ViewModel.CurrentTransaction.GetMewsCustomerReference();
                if (customerId != null)
                {
                    // The reference and description are cleared only if the cashier confirms.
                    if (MessageBoxViewModel.Show("Mews", Strings.RemoveCustomerQuestion, true))
                    {
                        SetButtonTitle(null);
                        ViewModel.CurrentTransaction.SetMewsCustomerReference(null);
                        ViewModel.CurrentTransaction.SetMewsCustomerDescription(null);
                    }
                }
            }
        }

        /// <summary>
        /// A null title will reset the button to its original state
        /// </summary>
        private void SetButtonTitle(string title)
        {
            // Captured once, so repeated calls replace the guest text instead of stacking it.
            _origTitle = _origTitle ?? Title;
            if (title == null)
            {
                Background = _origBackground;
                Title = _origTitle;
            }
            else
            {
                // A green background marks a transaction with a selected guest.
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                // The guest text goes on a second line under the original title.
                Title = _origTitle + "\r\n" + title;
            }
        }
    }
}

// Plain stand-in of the POS host (namespaces Zalrotor.Core.*): only what the extension calls, so
// that its code runs here. The host program itself is not part of this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrotor.Core.Authentication;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Interfaces;

namespace Zalrotor.Core
{
    public class ServiceResult<T>
    {
        public T Result { get; private set; }
        public Exception Error { get; private set; }

        public static ServiceResult<T> CreateResult(T result) => new ServiceResult<T> { Result = result };
        public static ServiceResult<T> CreateError(Exception error) => new ServiceResult<T> { Error = error };
    }

    /// <summary>
    /// Writes to standard error.
    /// </summary>
    public class LogManager
    {
        private readonly string _source;

        public LogManager(Type type)
        {
            _source = type.Name;
        }

        public void LogError(string message, Exception exception = null) => Console.Error.WriteLine($"ERROR {_source}: {message} {exception}");
        public void LogWarn(string message) => Console.Error.WriteLine($"WARN {_source}: {message}");
    }
}

namespace Zalrotor.Core.Definitions
{
    public abstract class ExtensionSettingsBase
    {
    }
}

namespace Zalrotor.Core.Authentication
{
    public class AdminPrincipal
    {
    }
}

namespace Zalrotor.Core.Interfaces
{
    public interface IDisplayable
    {
        int Id { get; }
        string Title { get; }
        string Description { get; }
    }

    public interface ISearchableService<T>
    {
        ServiceResult<IEnumerable<T>> Search(string searchText);
        ServiceResult<IQueryable<T>> GetPagedResults(IQueryable<T> unpaged, string orderBy, int page, int pageSize);
    }

    public interface ITransaction
    {
        string ExtJson { get; set; }
        IEnumerable<ITransactionArticle> TransactionArticles { get; }
    }

    public interface ITransactionArticle
    {
        string Title { get; }
        decimal Quantity { get; }
        decimal Price { get; }
        decimal NetPrice { get; }
        decimal TaxRate { get; }
    }
}

namespace Zalrotor.Core.Entities
{
    public abstract class Entity
    {
        public int Id { get; set; }
    }

    public class Currency
    {
        public string CurrencyIsoCode { get; set; }
    }

    public class PaymentType : Entity
    {
        public Currency Currency { get; set; }
    }

    public class Extension : Entity
    {
        public string TypeName { get; set; }
        public string SettingsJson { get; set; }
    }

    public class TransactionArticle : ITransactionArticle
    {
        public string Title { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Gross and net amounts of the whole line.
        /// </summary>
        public decimal Price { get; set; }
        public decimal NetPrice { get; set; }
        public decimal TaxRate { get; set; }
    }

    public class TransactionPayment
    {
        public int PaymentTypeId { get; set; }
    }
}

namespace Zalrotor.Core.Transactions
{
    public class PosTransaction : Entity, ITransaction
    {
        public string ExtJson { get; set; }
        /// <summary>
        /// The saved transaction that this one reverses (a storno).
        /// </summary>
        public int? AnnulationTransactionId { get; set; }
        public List<TransactionArticle> TransactionArticles { get; set; } = new List<TransactionArticle>();
        public List<TransactionPayment> TransactionPayments { get; set; } = new List<TransactionPayment>();

        IEnumerable<ITransactionArticle> ITransaction.TransactionArticles => TransactionArticles;
    }
}

namespace Zalrotor.Core.Helpers
{
    public static class HttpClientFactory
    {
        private static HttpClient _client;

        /// <summary>
        /// Set by the host program before the first client is made; null sends real requests.
        /// </summary>
        public static HttpMessageHandler Handler { get; set; }

        public static HttpClient GetOrCreate() => _client ?? (_client = new HttpClient(Handler ?? new HttpClientHandler()));
    }

    /// <summary>
    /// Reads and writes one key of a JSON object held in a string; an empty string is an empty object.
    /// </summary>
    public static class JsonExtensions
    {
        public static T FromJson<T>(this string json, string key)
        {
            var value = Parse(json)[key];
            return value == null ? default(T) : value.ToObject<T>();
        }

        public static string UpdateJson(this string json, string key, object value)
        {
            var jsonObject = Parse(json);
            jsonObject[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return jsonObject.ToString(Formatting.None);
        }

        private static JObject Parse(string json) => string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
    }
}

namespace Zalrotor.Core.Services
{
    /// <summary>
    /// Serves the entities of one type from an in-memory list that the host program fills.
    /// </summary>
    public abstract class EntityService<T> : IDisposable where T : Entity
    {
        public static readonly List<T> Items = new List<T>();

        public ServiceResult<T> GetById(int id)
        {
            var item = Items.FirstOrDefault(x => x.Id == id);
            return item == null ? ServiceResult<T>.CreateError(new KeyNotFoundException($"{typeof(T).Name} {id}")) : ServiceResult<T>.CreateResult(item);
        }

        public ServiceResult<IEnumerable<T>> GetAll(Func<T, bool> predicate) => ServiceResult<IEnumerable<T>>.CreateResult(Items.Where(predicate).ToList());

        /// <summary>
        /// Stores the item under the next free id.
        /// </summary>
        public void Add(T item)
        {
            item.Id = Items.Count == 0 ? 1 : Items.Max(x => x.Id) + 1;
            Items.Add(item);
        }

        public void Dispose()
        {
        }
    }

    public class PaymentTypeService : EntityService<PaymentType>
    {
        public PaymentTypeService(AdminPrincipal principal)
        {
        }
    }

    public class ExtensionService : EntityService<Extension>
    {
        public ExtensionService(AdminPrincipal principal)
        {
        }
    }

    public class TransactionService : EntityService<Transactions.PosTransaction>
    {
    }
}

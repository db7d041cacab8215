// A small working replacement of the Mews Connector API, for this machine: an HttpMessageHandler
// that the host program hands to HttpClientFactory. It holds its own rooms, guests and received
// orders and answers the three requests that the extension sends from that data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mews.Connector
{
    public class Room
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Guest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SecondLastName { get; set; }
        /// <summary>
        /// The room of the guest's stay.
        /// </summary>
        public Room Room { get; set; }
    }

    public class Order
    {
        public Guid CustomerId { get; set; }
        public Guid? ServiceId { get; set; }
        /// <summary>
        /// The products as sent.
        /// </summary>
        public JArray Products { get; set; }
    }

    public class MewsConnectorReplacement : HttpMessageHandler
    {
        private readonly string _accessToken;

        /// <summary>
        /// Requests with another AccessToken are refused with 401 and an empty body.
        /// </summary>
        public MewsConnectorReplacement(string accessToken)
        {
            _accessToken = accessToken;
        }

        public List<Room> Rooms { get; } = new List<Room>();
        public List<Guest> Guests { get; } = new List<Guest>();
        public List<Order> Orders { get; } = new List<Order>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = JObject.Parse(await request.Content.ReadAsStringAsync());
            if ((string)body["AccessToken"] != _accessToken)
            {
                return Answer(HttpStatusCode.Unauthorized, "");
            }
            switch (request.RequestUri.AbsolutePath)
            {
                case "/api/connector/v1/resources/getAll":
                    return Answer(HttpStatusCode.OK, new { Resources = Rooms.Select(x => new { x.Id, x.Name }) });
                case "/api/connector/v1/customers/search":
                    var lastName = (string)body["LastName"];
                    var roomId = (Guid?)body["ResourceIds"];
                    var customers = Guests
                        .Where(x => string.Equals(x.LastName, lastName, StringComparison.OrdinalIgnoreCase) || (roomId != null && x.Room?.Id == roomId))
                        .Select(x => new { Customer = new { x.Id, x.Number, x.FirstName, x.LastName, x.SecondLastName }, RoomNumber = x.Room?.Name });
                    return Answer(HttpStatusCode.OK, new { Customers = customers });
                case "/api/connector/v1/orders/add":
                    var customerId = (Guid?)body["CustomerId"];
                    if (!Guests.Any(x => x.Id == customerId))
                    {
                        return Answer(HttpStatusCode.BadRequest, $"Unknown customer '{customerId}'.");
                    }
                    Orders.Add(new Order { CustomerId = customerId.Value, ServiceId = (Guid?)body["ServiceId"], Products = (JArray)body["Products"] });
                    return Answer(HttpStatusCode.OK, new { });
                default:
                    return Answer(HttpStatusCode.NotFound, "");
            }
        }

        private static HttpResponseMessage Answer(HttpStatusCode status, object body)
        {
            var text = body as string ?? JsonConvert.SerializeObject(body);
            return new HttpResponseMessage(status) { Content = new StringContent(text) };
        }
    }
}

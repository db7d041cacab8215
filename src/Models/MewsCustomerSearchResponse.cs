/*
 * Body of the customer search reply; each entry wraps a guest and a room.
 */
using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.Mews.Models
{
    public class MewsCustomerSearchResponse
    {
        public IEnumerable<MewsCustomerSleeve> Customers { get; set; }
    }
}

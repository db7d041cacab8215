/*
 * Pairs a searched guest with the room number returned alongside it.
 */
namespace Zalrotor.Pos.Extension.Mews.Models
{
    public class MewsCustomerSleeve
    {
        public MewsCustomer Customer { get; set; }
        public string RoomNumber { get; set; }
    }
}

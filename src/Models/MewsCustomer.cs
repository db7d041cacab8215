/*
 * A guest from the customer search, shown in the selection list through IDisplayable. The list's
 * Id is the position assigned by Search, Title is the room number or an empty string, and
 * Description reads "Last SecondLast, First", with the space added only when a second last name
 * exists.
 */
using System;

using Zalrotor.Core.Interfaces;

namespace Zalrotor.Pos.Extension.Mews.Models
{
    public class MewsCustomer : IDisplayable
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SecondLastName { get; set; }
        public string RoomNumber { get; set; }

        public int DisplayableId { get; set; }
        int IDisplayable.Id => DisplayableId;
        public string Title => RoomNumber ?? "";
        public string Description => LastName + (string.IsNullOrEmpty(SecondLastName) ? "" : " ") + SecondLastName + ", " + FirstName;
    }
}

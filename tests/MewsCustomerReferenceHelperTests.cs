/*
 * Checks that the guest link and description are stored in ExtJson without losing the keys already
 * there, and that setting the link to null removes it.
 */
using System;
using Xunit;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Transactions;

// The tests share the host's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalrotor.Pos.Extension.Mews.Tests
{
    public class MewsCustomerReferenceHelperTests
    {
        [Fact]
        public void GuestLinkIsKeptInExtJsonBesideOtherKeys()
        {
            var transaction = new PosTransaction();
            // A transaction whose ExtJson was never set has no link.
            Assert.Null(transaction.GetMewsCustomerReference());

            var guest = Guid.NewGuid();
            // An existing key, which must survive both writes.
            transaction.ExtJson = "{\"Table\":7}";
            transaction.SetMewsCustomerReference(guest);
            transaction.SetMewsCustomerDescription("ROOM_NUMBER 101, Ann Smith");

            Assert.Equal(guest, transaction.GetMewsCustomerReference());
            Assert.Equal(7, transaction.ExtJson.FromJson<int>("Table"));
            Assert.Equal("ROOM_NUMBER 101, Ann Smith", transaction.ExtJson.FromJson<string>("MewsCustomerDescription"));

            // Setting the link to null makes the getter return null again.
            transaction.SetMewsCustomerReference(null);
            Assert.Null(transaction.GetMewsCustomerReference());
        }
    }
}

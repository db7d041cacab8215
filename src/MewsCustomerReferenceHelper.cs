/*
 * Extension methods that keep the chosen Mews guest's id and a display text in a transaction's
 * ExtJson string, under the keys "MewsCustomer" and "MewsCustomerDescription". Reading returns
 * null when ExtJson is null.
 */
using System;
using System.Data.Entity;
using Zalrotor.Core;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Services;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Interfaces;

namespace Zalrotor.Pos.Extension.Mews
{
    public static class MewsCustomerReferenceHelper
    {
        public static Guid? GetMewsCustomerReference(this ITransaction transaction)
        {
            return transaction.ExtJson?.FromJson<Guid?>("MewsCustomer");
        }
        /// <summary>
        /// Both setters turn a null ExtJson into an empty string before handing it to UpdateJson;
        /// passing null as the value is how a guest is cleared.
        /// </summary>
        public static void SetMewsCustomerReference(this ITransaction transaction, Guid? customerReference)
        {
            if (transaction.ExtJson == null)
            {
                transaction.ExtJson = string.Empty;
            }
            transaction.ExtJson = transaction.ExtJson.UpdateJson("MewsCustomer", customerReference);
        }
        public static void SetMewsCustomerDescription(this ITransaction transaction, string customerDescription)
        {
            if (transaction.ExtJson == null)
            {
                transaction.ExtJson = string.Empty;
            }
            transaction.ExtJson = transaction.ExtJson.UpdateJson("MewsCustomerDescription", customerDescription);
        }
    }

}

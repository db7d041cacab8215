/*
 * Per-branch settings deserialized from an extension's SettingsJson. They hold the tokens, the
 * payment type that triggers orders, the branch they apply to and the Mews service id. They also
 * pair three local tax rates with Mews tax codes and choose net or gross pricing.
 */
using System;
using Zalrotor.Core;
using Zalrotor.Core.Definitions;
using System.Data.Entity;
using Zalrotor.Core.Entities;

namespace Zalrotor.Pos.Extension.Mews
{
    public class MewsExtensionSettings : ExtensionSettingsBase
    {
        /// <summary>
        /// This property has no setter, so it returns the same value for every branch whatever the
        /// stored JSON contains.
        /// </summary>
        public string ClientToken
        {
            get
            {
                // only one application
                return "YOUR_CLIENT_TOKEN";
            }
        }
        public string AccessToken { get; set; }
        public int? PaymentTypeId { get; set; }
        public int? BranchId { get; set; }
        public Guid? ServiceGuid { get; set; }

        public decimal TaxRate1 { get; set; }
        public string MewsTaxRate1 { get; set; }

        public decimal TaxRate2 { get; set; }
        public string MewsTaxRate2 { get; set; }

        public decimal TaxRate3 { get; set; }
        public string MewsTaxRate3 { get; set; }

        public bool UseNetEnvironment { get; set; }
    }
}

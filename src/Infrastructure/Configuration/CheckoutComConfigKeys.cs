/*
 * Names the keys under which the plugin's settings are stored; the secret keys, webhook secrets
 * and account prefixes come as sandbox and production pairs, matching the two CheckoutComMode
 * members.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Configuration
{
    internal static class CheckoutComConfigKeys
    {
        public const string Mode = "mode";
        public const string SandboxSecretKey = "sandbox_secret_key";
        public const string ProductionSecretKey = "production_secret_key";
        public const string SandboxWebhookSecret = "sandbox_webhook_secret";
        public const string ProductionWebhookSecret = "production_webhook_secret";
        /// <summary>
        /// Currency, processing channel, billing country and the two payment method lists have one
        /// key each, not a sandbox and production pair.
        /// </summary>
        public const string Currency = "currency";
        public const string SandboxAccountPrefix = "sandbox_account_prefix";
        public const string ProductionAccountPrefix = "production_account_prefix";
        public const string ProcessingChannelId = "processing_channel_id";
        public const string BillingCountry = "billing_country";
        public const string AllowedPaymentMethods = "allowed_payment_methods";
        public const string DisabledPaymentMethods = "disabled_payment_methods";
    }
}

/*
 * Builds the JSON body for creating a hosted payment page, either from a payment instruction or as
 * a zero-amount card-save page for an existing customer. Both factories share the billing and
 * payment-method helpers, always enable 3DS and send the channel id from settings. Members marked
 * WhenWritingNull drop out of the JSON when null, so the factories pass null to omit a field
 * rather than send an empty value.
 */
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Metadata has no ignore condition and would be written as null, but both factories always supply
/// it.
/// </summary>
internal sealed record CheckoutComPaymentPageRequestWire(
    [property: JsonPropertyName("amount")]
    long Amount,
    [property: JsonPropertyName("currency")]
    string Currency,
    [property: JsonPropertyName("reference")]
    string Reference,
    [property: JsonPropertyName("description")]
    string Description,
    [property: JsonPropertyName("success_url")]
    string SuccessUrl,
    [property: JsonPropertyName("cancel_url")]
    string CancelUrl,
    [property: JsonPropertyName("failure_url")]
    string FailureUrl,
    [property: JsonPropertyName("metadata")]
    CheckoutComPageMetadataWire? Metadata,
    [property: JsonPropertyName("billing")]
    CheckoutComBillingWire Billing,
    [property: JsonPropertyName("processing_channel_id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ProcessingChannelId,
    [property: JsonPropertyName("locale")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Locale,
    [property: JsonPropertyName("capture")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Capture,
    [property: JsonPropertyName("customer")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CheckoutComCustomerWire? Customer,
    [property: JsonPropertyName("allow_payment_methods")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? AllowPaymentMethods,
    [property: JsonPropertyName("disabled_payment_methods")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? DisabledPaymentMethods,
    [property: JsonPropertyName("3ds")]
    CheckoutComThreeDsWire ThreeDs,
    [property: JsonPropertyName("payment_method_configuration")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CheckoutComStoreCardWire? PaymentMethodConfiguration = null)
{
    // Builds a page for an order, adding card storage and a customer id only when a saved card is
    // requested.
    public static CheckoutComPaymentPageRequestWire For(
        PaymentInstruction instruction,
        CheckoutComCurrency currency,
        CheckoutComPageSettings settings)
    {
        // A blank or whitespace description falls back to the order number, so the page always
        // shows a label.
        var description = string.IsNullOrWhiteSpace(instruction.Description)
            ? instruction.OrderNumber
            : instruction.Description;
        // Saving needs both the flag and a non-blank customer ref; with the flag set but no ref,
        // the page is a plain payment.
        var saveCard = instruction.SavePaymentMethod
            && !string.IsNullOrWhiteSpace(instruction.CustomerRef);
        // Success, cancel and failure all return to one URL. The metadata save flag is true or
        // null. The customer is the stored id when saving, otherwise the normalized payer email,
        // and it is omitted when that email is null.
        return new CheckoutComPaymentPageRequestWire(
            instruction.AmountMinor,
            currency.Alpha,
            instruction.OrderNumber,
            description,
            instruction.ReturnUrl,
            instruction.ReturnUrl,
            instruction.ReturnUrl,
            new CheckoutComPageMetadataWire(instruction.OrderNumber, saveCard ? true : null),
            BillingFor(
                CheckoutComCountries.Normalize(instruction.BillingCountry), settings),
            settings.ProcessingChannelId,
            CheckoutComLocales.FromLanguage(instruction.Language),
            Capture: true,
            saveCard
                ? new CheckoutComCustomerWire(Email: null, instruction.CustomerRef)
                : CheckoutComPayerEmails.Normalize(instruction.PayerEmail) is { } payerEmail
                    ? new CheckoutComCustomerWire(payerEmail, Id: null)
                    : null,
            NamedOrNull(settings.AllowedPaymentMethods),
            NamedOrNull(settings.DisabledPaymentMethods),
            new CheckoutComThreeDsWire(Enabled: true),
            saveCard ? CheckoutComStoreCardWire.Enabled() : null);
    }
    // Stores a card without charging: amount 0, reference reused as description, and locale and
    // capture left null so they are omitted.
    public static CheckoutComPaymentPageRequestWire ForCardSave(
        string customerId,
        string reference,
        string returnUrl,
        CheckoutComCurrency currency,
        CheckoutComPageSettings settings) =>
        new(
            0,
            currency.Alpha,
            reference,
            reference,
            returnUrl,
            returnUrl,
            returnUrl,
            new CheckoutComPageMetadataWire(reference, true),
            BillingFor(null, settings),
            settings.ProcessingChannelId,
            Locale: null,
            Capture: null,
            new CheckoutComCustomerWire(Email: null, customerId),
            NamedOrNull(settings.AllowedPaymentMethods),
            NamedOrNull(settings.DisabledPaymentMethods),
            new CheckoutComThreeDsWire(Enabled: true),
            CheckoutComStoreCardWire.Enabled());
    // A null country falls back to the settings' billing country; ForCardSave always takes this
    // fallback.
    private static CheckoutComBillingWire BillingFor(
        string? country,
        CheckoutComPageSettings settings) =>
        new(new CheckoutComBillingAddressWire(country ?? settings.BillingCountry));
    // An empty list becomes null so the field is omitted instead of being sent as an empty array.
    private static IReadOnlyList<string>? NamedOrNull(IReadOnlyList<string> methods) =>
        methods.Count == 0 ? null : methods;
}

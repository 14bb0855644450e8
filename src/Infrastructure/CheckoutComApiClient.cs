using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;

/// <summary>
/// Talks to Checkout.com's JSON API.
/// </summary>
internal sealed class CheckoutComApiClient : ICheckoutComApi
{
    /// <summary>
    /// The limit is 1048576 bytes (1 MiB) and is given to ReadBoundedAsync. Translate maps the
    /// platform's Oversized fault to TooLarge.
    /// </summary>
    public const int MaxResponseBytes = 1048576;

    /// <summary>
    /// FailureKindOf uses this as the lower bound: 503 reads as ServerError, while 422 falls
    /// through to Refused.
    /// </summary>
    private const int FirstServerErrorStatus = 500;

    private const string BearerScheme = "Bearer";

    /// <summary>
    /// The header is only added when a key is passed, which the refund, void and charge calls do.
    /// </summary>
    private const string IdempotencyHeader = "Cko-Idempotency-Key";

    private const string JsonMediaType = "application/json";

    /// <summary>
    /// These are structured logging templates, so their placeholders are filled in order from the
    /// arguments given to LogWarning. Failure uses this one when no error type could be read from
    /// the body.
    /// </summary>
    private const string RefusalTemplate = "Checkout.com {Operation} answered HTTP {Status}";

    private const string RefusalWithTypeTemplate = "Checkout.com {Operation} answered HTTP {Status} {ErrorType}";

    private const string TimeoutTemplate = "Checkout.com {Operation} timed out";

    /// <summary>
    /// Translate fills {Reason} with the PluginHttpFault value.
    /// </summary>
    private const string TransportTemplate = "Checkout.com {Operation} could not be reached: {Reason}";

    private const string UnexpectedHostTemplate = "Checkout.com {Operation} was answered from a host that was not called";

    /// <summary>
    /// The same limit is passed separately to the send and to the body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    private readonly Uri _baseAddress;

    /// <summary>
    /// The key is sent as the bearer token on every request.
    /// </summary>
    private readonly string _secretKey;

    private readonly ILogger _logger;

    private readonly PluginHttp _pluginHttp;

    public CheckoutComApiClient(
        HttpClient http, Uri baseAddress, string secretKey,
        ILogger logger, TimeProvider time)
    {
        // The check runs before any field is set, so a null, empty or whitespace key stops
        // construction. No other argument is checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(secretKey);

        _http = http;
        _baseAddress = baseAddress;
        _secretKey = secretKey;
        _logger = logger;
        // PluginHttp is built from the TimeProvider that was passed in. Its instance methods send
        // the request and read the body, and its static EnsureFinalHost checks the host.
        _pluginHttp = new PluginHttp(time);
    }

    /// <inheritdoc />
    public async Task<CheckoutComPaymentPage> CreatePaymentPageAsync(
        PaymentInstruction instruction,
        CheckoutComCurrency currency,
        CheckoutComPageSettings settings,
        CancellationToken ct)
    {
        // No serializer options are given, so the JSON names come from how the wire types are
        // declared.
        string body = JsonSerializer.Serialize(
            CheckoutComPaymentPageRequestWire.For(instruction, currency, settings));
        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.HostedPayments,
            CheckoutComOperations.CreatePaymentPage, body, idempotencyKey: null, ct);

        // A malformed body or a literal null both become an Unreadable failure rather than a null
        // result.
        return Read<CheckoutComPaymentPageWire>(response, CheckoutComOperations.CreatePaymentPage).ToDomain();
    }

    /// <inheritdoc />
    public async Task<CheckoutComPaymentPage?> GetPaymentPageAsync(string pageId, CancellationToken ct)
    {
        // The path is built outside the try, so the catch only covers the send and the read. Only
        // the NotFound kind is absorbed.
        string path = CheckoutComEndpoints.HostedPayment(pageId);
        try
        {
            string response = await SendAsync(
                HttpMethod.Get, path, CheckoutComOperations.GetPaymentPage, body: null, idempotencyKey: null, ct);

            return Read<CheckoutComPaymentPageWire>(response, CheckoutComOperations.GetPaymentPage).ToDomain();
        }
        catch (CheckoutComApiException failure) when (failure.Kind == CheckoutComFailureKind.NotFound)
        {
            // The interface's own contract: null when the provider does not
            // recognise the page.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<CheckoutComPayment> GetPaymentAsync(
        string paymentId, CancellationToken ct)
    {
        // There is no NotFound handling here, so a 404 reaches the caller as an exception of kind
        // NotFound.
        string response = await SendAsync(
            HttpMethod.Get, CheckoutComEndpoints.Payment(paymentId), CheckoutComOperations.GetPayment,
            body: null, idempotencyKey: null, ct);

        return Read<CheckoutComPaymentWire>(response, CheckoutComOperations.GetPayment).ToDomain();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CheckoutComAction>> ListActionsAsync(
        string paymentId, CancellationToken ct)
    {
        string response = await SendAsync(
            HttpMethod.Get, CheckoutComEndpoints.Actions(paymentId), CheckoutComOperations.ListActions,
            body: null, idempotencyKey: null, ct);

        // OfType drops null elements: an array holding one action followed by null yields one
        // action.
        return Read<List<CheckoutComActionWire>>(response, CheckoutComOperations.ListActions)
            .OfType<CheckoutComActionWire>()
            .Select(action => action.ToDomain())
            .ToList();
    }

    /// <inheritdoc />
    public async Task<CheckoutComRefund> CreateRefundAsync(
        string paymentId, long amountMinor, string requestId, CancellationToken ct)
    {
        // The request id both names the write it carries and is the
        // idempotency key it is sent under, so the two cannot come apart.
        string body = JsonSerializer.Serialize(
            new CheckoutComRefundRequestWire(amountMinor, requestId));

        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.Refunds(paymentId), CheckoutComOperations.CreateRefund,
            body, idempotencyKey: requestId, ct);

        return Read<CheckoutComRefundWire>(response, CheckoutComOperations.CreateRefund).ToDomain();
    }

    /// <inheritdoc />
    public async Task<CheckoutComVoid> CreateVoidAsync(
        string paymentId, string requestId, CancellationToken ct)
    {
        // The void body carries only the request id, which is also sent as the idempotency key.
        string body = JsonSerializer.Serialize(new CheckoutComVoidRequestWire(requestId));

        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.Voids(paymentId), CheckoutComOperations.CreateVoid,
            body, idempotencyKey: requestId, ct);

        return Read<CheckoutComVoidWire>(response, CheckoutComOperations.CreateVoid).ToDomain();
    }

    /// <inheritdoc />
    public async Task<CheckoutComPaymentPage> CreateCardSavePageAsync(
        string customerId,
        string reference,
        string returnUrl,
        CheckoutComCurrency currency,
        CheckoutComPageSettings settings,
        CancellationToken ct)
    {
        var request = CheckoutComPaymentPageRequestWire.ForCardSave(
            customerId, reference, returnUrl, currency, settings);

        // The same endpoint and operation name as CreatePaymentPageAsync are used, so failures of
        // a card-save page are logged and thrown as CreatePaymentPage.
        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.HostedPayments, CheckoutComOperations.CreatePaymentPage,
            JsonSerializer.Serialize(request), idempotencyKey: null, ct);

        return Read<CheckoutComPaymentPageWire>(response, CheckoutComOperations.CreatePaymentPage).ToDomain();
    }

    /// <inheritdoc />
    public async Task<string> CreateCustomerAsync(
        string email, string name, string clientReference, CancellationToken ct)
    {
        string body = JsonSerializer.Serialize(new CheckoutComCreateCustomerRequestWire(
            email,
            name,
            new CheckoutComClientMetadataWire(clientReference)));

        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.Customers, CheckoutComOperations.CreateCustomer,
            body, idempotencyKey: null, ct);

        // Only the id of the created customer is returned.
        return Read<CheckoutComCreatedWire>(response, CheckoutComOperations.CreateCustomer).Id;
    }

    /// <inheritdoc />
    public async Task<CheckoutComCustomer?> GetCustomerAsync(string customerId, CancellationToken ct)
    {
        // As with the page lookup, only a NotFound failure from the send or the read becomes null.
        string path = CheckoutComEndpoints.Customer(customerId);
        try
        {
            string response = await SendAsync(
                HttpMethod.Get, path, CheckoutComOperations.GetCustomer, body: null, idempotencyKey: null, ct);

            return Read<CheckoutComCustomerDetailsWire>(response, CheckoutComOperations.GetCustomer).ToDomain();
        }
        catch (CheckoutComApiException failure) when (failure.Kind == CheckoutComFailureKind.NotFound)
        {
            // The interface's own contract: null when the provider holds no
            // such customer.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SetDefaultInstrumentAsync(
        string customerId, string instrumentId, CancellationToken ct)
    {
        // The response text is discarded, because a non-success status already throws inside
        // SendAsync.
        string body = JsonSerializer.Serialize(
            new CheckoutComDefaultInstrumentRequestWire(instrumentId));

        // Checkout.com takes this as a partial update of the customer.
        await SendAsync(
            HttpMethod.Patch, CheckoutComEndpoints.Customer(customerId),
            CheckoutComOperations.SetDefaultInstrument, body, idempotencyKey: null, ct);
    }

    /// <inheritdoc />
    public async Task DeleteInstrumentAsync(string instrumentId, CancellationToken ct)
    {
        // DELETE carries no body. Success is shown by the absence of an exception.
        await SendAsync(
            HttpMethod.Delete, CheckoutComEndpoints.Instrument(instrumentId),
            CheckoutComOperations.DeleteInstrument, body: null, idempotencyKey: null, ct);
    }

    /// <inheritdoc />
    public async Task<CheckoutComCharge> CreateChargeAsync(
        string customerId,
        string instrumentId,
        long amountMinor,
        CheckoutComCurrency currency,
        string idempotencyKey,
        string description,
        string returnUrl,
        string processingChannelId,
        CancellationToken ct)
    {
        // The reference is the idempotency key, carried verbatim.
        CheckoutComChargeRequestWire request = new(
            Source: new CheckoutComStoredSourceWire(instrumentId, "id"),
            Customer: new CheckoutComCustomerWire(null, customerId),
            Amount: amountMinor,
            Currency: currency.Alpha,
            Reference: idempotencyKey,
            Description: description,
            ProcessingChannelId: processingChannelId,
            SuccessUrl: returnUrl,
            FailureUrl: returnUrl,
            PaymentType: "Unscheduled",
            MerchantInitiated: true,
            Capture: true);

        // The same key goes into the header and into the Reference field.
        // FindPaymentsByReferenceAsync can later look up payments by that value.
        string response = await SendAsync(
            HttpMethod.Post, CheckoutComEndpoints.Payments, CheckoutComOperations.CreateCharge,
            JsonSerializer.Serialize(request), idempotencyKey, ct);

        return Read<CheckoutComChargeWire>(response, CheckoutComOperations.CreateCharge).ToDomain();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CheckoutComPayment>> FindPaymentsByReferenceAsync(
        string reference, CancellationToken ct)
    {
        string response = await SendAsync(
            HttpMethod.Get, CheckoutComEndpoints.PaymentsByReference(reference), CheckoutComOperations.FindPaymentsByReference,
            body: null, idempotencyKey: null, ct);

        // A missing Data array gives an empty list, and null entries are skipped: a Data array
        // holding two payments and one null gives two payments.
        return (Read<CheckoutComPaymentListWire>(response, CheckoutComOperations.FindPaymentsByReference).Data ?? [])
            .OfType<CheckoutComPaymentWire>()
            .Select(payment => payment.ToDomain())
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CheckoutComDispute>> ListDisputesAsync(
        string paymentId, CancellationToken ct)
    {
        string response = await SendAsync(
            HttpMethod.Get, CheckoutComEndpoints.DisputesOfPayment(paymentId), CheckoutComOperations.ListDisputes,
            body: null, idempotencyKey: null, ct);

        // The Data array is handled the same way as in FindPaymentsByReferenceAsync.
        return (Read<CheckoutComDisputeListWire>(response, CheckoutComOperations.ListDisputes).Data ?? [])
            .OfType<CheckoutComDisputeWire>()
            .Select(dispute => dispute.ToDomain())
            .ToList();
    }

    /// <summary>
    /// The one place a wire call is made. It builds the request, sends it on
    /// the plugin's own <see cref="HttpClient"/>, checks which host answered,
    /// and reads the body back within the plugin's own limit.
    /// </summary>
    /// <remarks>
    /// An answer that came from a host other than the one called is refused,
    /// and it is returned as a failure of the call.
    /// </remarks>
    private async Task<string> SendAsync(
        HttpMethod method, string path, string operation, string? body,
        string? idempotencyKey, CancellationToken ct)
    {
        // The path is resolved against the base address by standard URI rules, so a path that
        // starts with a slash replaces any path on the base address. A query string from
        // PaymentsByReference or DisputesOfPayment is carried along.
        Uri address = new(_baseAddress, path);
        using HttpRequestMessage request = new(method, address);

        // Accept and Authorization are set on every call, whatever the method.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, _secretKey);

        if (idempotencyKey is not null)
        {
            // Carried on writes only, as a separate header rather than a
            // field of the body.
            request.Headers.Add(IdempotencyHeader, idempotencyKey);
        }

        // GET and DELETE pass a null body, so no content or content type is attached.
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
        }

        // How far the call had gone by the time it failed.
        HttpStatusCode? status = null;

        try
        {
            using HttpResponseMessage response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);

            status = response.StatusCode;

            // The host is checked before the body is read, so no body from another host is
            // decoded.
            PluginHttp.EnsureFinalHost(response, address);

            byte[] bytes = await _pluginHttp.ReadBoundedAsync(
                response, MaxResponseBytes, RequestTimeout, ct);

            // The exception from Failure is a CheckoutComApiException, so the catch below does not
            // intercept it and it reaches the caller unchanged.
            string text = Encoding.UTF8.GetString(bytes);
            return response.IsSuccessStatusCode ? text : throw Failure(operation, response.StatusCode, text);
        }
        catch (PluginHttpException fault)
        {
            // Only the platform's PluginHttpException is translated. Other exceptions are not
            // caught here.
            throw Translate(fault, operation, status);
        }
    }

    /// <summary>
    /// Turns the platform's own transport failure into this plugin's.
    /// </summary>
    private CheckoutComApiException Translate(
        PluginHttpException fault, string operation, HttpStatusCode? status)
    {
        // Every branch logs a warning except Oversized, which returns without logging.
        switch (fault.Fault)
        {
            case PluginHttpFault.Oversized:
                return new CheckoutComApiException(operation, CheckoutComFailureKind.TooLarge, status);

            case PluginHttpFault.RedirectedAway:
                _logger.LogWarning(UnexpectedHostTemplate, operation);
                return new CheckoutComApiException(operation, CheckoutComFailureKind.RedirectedAway, status);

            case PluginHttpFault.TimedOut:
                _logger.LogWarning(TimeoutTemplate, operation);
                return new CheckoutComApiException(operation, CheckoutComFailureKind.Timeout);

            default:
                // Any fault without its own case is logged with its value as the reason and
                // reported as Transport.
                _logger.LogWarning(TransportTemplate, operation, fault.Fault);
                return new CheckoutComApiException(operation, CheckoutComFailureKind.Transport);
        }
    }

    /// <summary>
    /// Keeps the error body's bounded error type and nothing else of it, logs
    /// the refusal, and returns it as this plugin's failure.
    /// </summary>
    private CheckoutComApiException Failure(
        string operation, HttpStatusCode status, string text)
    {
        string? errorType;
        try
        {
            // Only the result of Bounded() on the parsed error is kept, and the rest of the body
            // is neither logged nor stored. A body of literal null gives no type.
            errorType = JsonSerializer.Deserialize<CheckoutComErrorWire>(text)?.Bounded();
        }
        catch (JsonException)
        {
            // A body that is not JSON still produces a failure, only one without an error type.
            errorType = null;
        }

        if (errorType is null)
        {
            _logger.LogWarning(RefusalTemplate, operation, (int)status);
        }
        else
        {
            _logger.LogWarning(RefusalWithTypeTemplate, operation, (int)status, errorType);
        }

        // For example, a 404 becomes NotFound, which the page and customer lookups turn into null.
        return new CheckoutComApiException(operation, FailureKindOf(status), status, errorType);
    }

    /// <summary>
    /// Order matters here: 404 and 429 are matched before the range test. So 429 gives RateLimited,
    /// 500 gives ServerError, and 400, or any other status that is not a success, gives Refused.
    /// </summary>
    private static CheckoutComFailureKind FailureKindOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.NotFound => CheckoutComFailureKind.NotFound,
        HttpStatusCode.TooManyRequests => CheckoutComFailureKind.RateLimited,
        _ when (int)status >= FirstServerErrorStatus => CheckoutComFailureKind.ServerError,
        _ => CheckoutComFailureKind.Refused,
    };

    /// <summary>
    /// The class constraint lets a literal null be caught with ??. That throw is not a
    /// JsonException, so it leaves the catch below untouched.
    /// </summary>
    private static T Read<T>(string text, string operation) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(text)
                ?? throw new CheckoutComApiException(operation, CheckoutComFailureKind.Unreadable);
        }
        catch (JsonException)
        {
            throw new CheckoutComApiException(operation, CheckoutComFailureKind.Unreadable);
        }
    }
}

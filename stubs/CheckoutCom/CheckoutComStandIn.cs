// Stands in for Checkout.com's API, which can't be had here: an HttpMessageHandler that serves, in memory, the
// calls the plug-in makes, with a sandbox and a production account, and two calls for what happens outside the
// plug-in: a payer paying a page, and a dispute opened against a page's payment.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace CheckoutCom.StandIn;

/// <summary>Checkout.com's API held in memory.</summary>
public sealed class CheckoutComStandIn : HttpMessageHandler
{
    private const string SandboxApiHost = "api.sandbox.checkout.com";
    private const string ProductionApiHost = "api.checkout.com";

    private readonly Account _sandbox = new("https://pay.sandbox.checkout.com/page/");
    private readonly Account _production = new("https://pay.checkout.com/page/");
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _lastIds = [];

    /// <summary>The payer pays the page: captured, or only authorised.</summary>
    /// <returns>The id of the payment made on the page.</returns>
    public string PayPage(string pageId, bool capture = true)
    {
        lock (_gate)
        {
            var (account, page) = FindPage(pageId);
            if ((string?)page["status"] != "Payment Pending")
            {
                throw new InvalidOperationException($"The page {pageId} is not waiting for a payment.");
            }

            var amount = (long)page["amount"]!;
            var source = new JsonObject
            {
                ["id"] = NewId("src"), ["type"] = "card", ["scheme"] = "Visa", ["last4"] = "4242",
                ["expiry_month"] = 12, ["expiry_year"] = DateTime.UtcNow.Year + 3,
            };
            var customer = page["customer"] as JsonObject;
            if ((string?)page["payment_method_configuration"]?["card"]?["store_payment_details"] == "enabled"
                && (string?)customer?["id"] is { } customerId
                && account.Customers.TryGetValue(customerId, out var holder))
            {
                holder["instruments"]!.AsArray().Add(source.DeepClone());
                holder["default"] ??= (string?)source["id"];
            }

            var payment = NewPayment(account, amount, (string)page["currency"]!, (string?)page["reference"],
                amount == 0 ? "Card Verified" : capture ? "Captured" : "Authorized", source, customer?.DeepClone());
            payment["metadata"] = page["metadata"]?.DeepClone();
            page["status"] = "Payment Received";
            page["payment_id"] = (string)payment["id"]!;
            return (string)payment["id"]!;
        }
    }

    /// <summary>A dispute is opened against the payment made on the page, standing at the given status.</summary>
    /// <returns>The id of the dispute.</returns>
    public string OpenDispute(string pageId, string status)
    {
        lock (_gate)
        {
            var (account, page) = FindPage(pageId);
            var paymentId = (string?)page["payment_id"]
                ?? throw new InvalidOperationException($"No payment was made on the page {pageId}.");
            var dispute = new JsonObject { ["id"] = NewId("dsp"), ["status"] = status, ["payment_id"] = paymentId };
            account.Disputes.Add(dispute);
            return (string)dispute["id"]!;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        var account = AccountOf(uri.Host) ?? throw new HttpRequestException($"No such host: {uri.Host}.");
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Reply reply;
        lock (_gate)
        {
            reply = Answer(account, request, text);
        }

        return new HttpResponseMessage(reply.Status)
        {
            RequestMessage = request,
            Content = new StringContent(reply.Body, Encoding.UTF8, "application/json"),
        };
    }

    private Reply Answer(Account account, HttpRequestMessage request, string? text)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter.Length: > 0 })
        {
            return new Reply(HttpStatusCode.Unauthorized, "");
        }

        // A repeated idempotency key is answered with the first answer given under it.
        var key = request.Headers.TryGetValues("Cko-Idempotency-Key", out var keys) ? keys.First() : null;
        if (key is not null && account.Replies.TryGetValue(key, out var first))
        {
            return first;
        }

        JsonObject body;
        try
        {
            body = text is null ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return Invalid("request_malformed");
        }

        var segments = request.RequestUri!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
        var reply = (request.Method.Method, segments) switch
        {
            ("POST", ["hosted-payments"]) => CreatePage(account, body),
            ("GET", ["hosted-payments", var id]) => Found(account.Pages.GetValueOrDefault(id)),
            ("POST", ["payments"]) => ChargeStoredCard(account, body),
            ("GET", ["payments"]) => List(account.Payments.Values.Where(p => (string?)p["reference"] == query["reference"])),
            ("GET", ["payments", var id]) => Found(account.Payments.GetValueOrDefault(id)),
            ("GET", ["payments", var id, "actions"]) => account.Actions.TryGetValue(id, out var actions)
                ? Ok(new JsonArray(actions.Select(a => a.DeepClone()).ToArray()))
                : NotFound(),
            ("POST", ["payments", var id, "refunds"]) => Refund(account, id, body),
            ("POST", ["payments", var id, "voids"]) => Void(account, id, body),
            ("POST", ["customers"]) => CreateCustomer(account, body),
            ("GET", ["customers", var id]) => Found(account.Customers.GetValueOrDefault(id)),
            ("PATCH", ["customers", var id]) => UpdateCustomer(account, id, body),
            ("DELETE", ["instruments", var id]) => DeleteInstrument(account, id),
            ("GET", ["disputes"]) => List(account.Disputes.Where(d => (string?)d["payment_id"] == query["payment_id"])),
            _ => NotFound(),
        };

        if (key is not null)
        {
            account.Replies[key] = reply;
        }

        return reply;
    }

    private Reply CreatePage(Account account, JsonObject body)
    {
        if ((long?)body["amount"] is not >= 0 || (string?)body["currency"] is null || (string?)body["reference"] is null)
        {
            return Invalid("request_invalid");
        }

        var id = NewId("hpp");
        body["id"] = id;
        body["status"] = "Payment Pending";
        body["_links"] = new JsonObject { ["redirect"] = new JsonObject { ["href"] = account.PageAddress + id } };
        account.Pages[id] = body;
        return new Reply(HttpStatusCode.Created, body.ToJsonString());
    }

    private Reply ChargeStoredCard(Account account, JsonObject body)
    {
        var customerId = (string?)body["customer"]?["id"];
        var instrumentId = (string?)body["source"]?["id"];
        var instrument = customerId is not null && account.Customers.TryGetValue(customerId, out var customer)
            ? customer["instruments"]!.AsArray().FirstOrDefault(i => (string?)i!["id"] == instrumentId)
            : null;
        if ((string?)body["source"]?["type"] != "id" || instrument is null
            || (long?)body["amount"] is not > 0 || (string?)body["currency"] is null)
        {
            return Invalid("request_invalid");
        }

        var capture = (bool?)body["capture"] ?? true;
        var payment = NewPayment(account, (long)body["amount"]!, (string)body["currency"]!, (string?)body["reference"],
            capture ? "Captured" : "Authorized", instrument.DeepClone().AsObject(), new JsonObject { ["id"] = customerId });
        return new Reply(HttpStatusCode.Created, payment.ToJsonString());
    }

    private Reply Refund(Account account, string paymentId, JsonObject body)
    {
        if (!account.Payments.TryGetValue(paymentId, out var payment))
        {
            return NotFound();
        }

        var amount = (long)payment["amount"]!;
        var refunded = (long)payment["balances"]!["total_refunded"]!;
        var asked = (long?)body["amount"] ?? amount - refunded;
        if ((string?)payment["status"] is not ("Captured" or "Partially Refunded") || asked <= 0 || asked > amount - refunded)
        {
            return Invalid("refund_not_allowed");
        }

        payment["balances"]!["total_refunded"] = refunded + asked;
        payment["status"] = refunded + asked == amount ? "Refunded" : "Partially Refunded";
        return Accepted(Act(account, paymentId, "Refund", (string?)body["reference"], asked), (string?)body["reference"]);
    }

    private Reply Void(Account account, string paymentId, JsonObject body)
    {
        if (!account.Payments.TryGetValue(paymentId, out var payment))
        {
            return NotFound();
        }

        if ((string?)payment["status"] != "Authorized")
        {
            return Invalid("void_not_allowed");
        }

        payment["status"] = "Voided";
        return Accepted(Act(account, paymentId, "Void", (string?)body["reference"], (long)payment["amount"]!), (string?)body["reference"]);
    }

    private Reply CreateCustomer(Account account, JsonObject body)
    {
        if (string.IsNullOrWhiteSpace((string?)body["email"]))
        {
            return Invalid("request_invalid");
        }

        var id = NewId("cus");
        body["id"] = id;
        body["instruments"] = new JsonArray();
        account.Customers[id] = body;
        return new Reply(HttpStatusCode.Created, new JsonObject { ["id"] = id }.ToJsonString());
    }

    private static Reply UpdateCustomer(Account account, string customerId, JsonObject body)
    {
        if (!account.Customers.TryGetValue(customerId, out var customer))
        {
            return NotFound();
        }

        var instruments = customer["instruments"]!.AsArray();
        if (body["default"] is { } wanted && !instruments.Any(i => (string?)i!["id"] == (string?)wanted))
        {
            return Invalid("request_invalid");
        }

        // A merge: a null property is removed, any other is set.
        foreach (var (name, value) in body.Where(p => p.Key is not ("id" or "instruments")).ToList())
        {
            body.Remove(name);
            if (value is null)
            {
                customer.Remove(name);
            }
            else
            {
                customer[name] = value;
            }
        }

        return new Reply(HttpStatusCode.NoContent, "");
    }

    private static Reply DeleteInstrument(Account account, string instrumentId)
    {
        foreach (var customer in account.Customers.Values)
        {
            var instruments = customer["instruments"]!.AsArray();
            if (instruments.FirstOrDefault(i => (string?)i!["id"] == instrumentId) is { } instrument)
            {
                instruments.Remove(instrument);
                if ((string?)customer["default"] == instrumentId)
                {
                    customer.Remove("default");
                }

                return new Reply(HttpStatusCode.NoContent, "");
            }
        }

        return NotFound();
    }

    private JsonObject NewPayment(Account account, long amount, string currency, string? reference, string status, JsonObject source, JsonNode? customer)
    {
        var id = NewId("pay");
        var payment = new JsonObject
        {
            ["id"] = id, ["status"] = status, ["approved"] = true, ["amount"] = amount, ["currency"] = currency,
            ["reference"] = reference, ["balances"] = new JsonObject { ["total_refunded"] = 0L },
            ["customer"] = customer, ["source"] = source,
        };
        account.Payments[id] = payment;
        account.Actions[id] = [];
        Act(account, id, "Authorization", reference, amount);
        if (status == "Captured")
        {
            Act(account, id, "Capture", reference, amount);
        }

        return payment;
    }

    private string Act(Account account, string paymentId, string type, string? reference, long amount)
    {
        var id = NewId("act");
        account.Actions[paymentId].Add(new JsonObject
        {
            ["id"] = id, ["type"] = type, ["reference"] = reference, ["approved"] = true, ["amount"] = amount,
        });
        return id;
    }

    private (Account Account, JsonObject Page) FindPage(string pageId) =>
        _sandbox.Pages.TryGetValue(pageId, out var page) ? (_sandbox, page)
        : _production.Pages.TryGetValue(pageId, out page) ? (_production, page)
        : throw new InvalidOperationException($"No page {pageId} was opened.");

    private Account? AccountOf(string host) =>
        Under(host, SandboxApiHost) ? _sandbox : Under(host, ProductionApiHost) ? _production : null;

    private static bool Under(string host, string apiHost) =>
        host.Equals(apiHost, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + apiHost, StringComparison.OrdinalIgnoreCase);

    private string NewId(string prefix)
    {
        _lastIds[prefix] = _lastIds.GetValueOrDefault(prefix) + 1;
        return $"{prefix}_{_lastIds[prefix]:D4}";
    }

    private static Reply Ok(JsonNode answer) => new(HttpStatusCode.OK, answer.ToJsonString());

    private static Reply Found(JsonNode? answer) => answer is null ? NotFound() : Ok(answer);

    private static Reply List(IEnumerable<JsonNode> items) =>
        Ok(new JsonObject { ["data"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) });

    private static Reply Accepted(string actionId, string? reference) =>
        new(HttpStatusCode.Accepted, new JsonObject { ["action_id"] = actionId, ["reference"] = reference }.ToJsonString());

    private static Reply NotFound() => new(HttpStatusCode.NotFound, "");

    private static Reply Invalid(string errorType) =>
        new(HttpStatusCode.UnprocessableEntity, new JsonObject { ["error_type"] = errorType }.ToJsonString());

    private sealed record Reply(HttpStatusCode Status, string Body);

    /// <summary>One account's pages, payments, customers and disputes, and the answers given under idempotency keys.</summary>
    private sealed class Account(string pageAddress)
    {
        public string PageAddress { get; } = pageAddress;
        public Dictionary<string, JsonObject> Pages { get; } = [];
        public Dictionary<string, JsonObject> Payments { get; } = [];
        public Dictionary<string, List<JsonObject>> Actions { get; } = [];
        public Dictionary<string, JsonObject> Customers { get; } = [];
        public List<JsonObject> Disputes { get; } = [];
        public Dictionary<string, Reply> Replies { get; } = [];
    }
}

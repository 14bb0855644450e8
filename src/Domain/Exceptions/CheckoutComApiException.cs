/*
 * Carries a failed call to Checkout.com as an error worth retrying. The kind, the HTTP status and
 * the provider's error tag stay on the exception for plugin code to branch on, and the message is
 * composed from them once, before the base constructor runs.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;

using System.Net;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

/// <summary>Raised when the provider could not be asked, or answered in a form that could not be read.</summary>
/// <remarks>
/// Kept apart from <see cref="CheckoutComRefusalException"/> because they mean different
/// things: this one says "try again later" where the other says "this will not work".
/// </remarks>
public sealed class CheckoutComApiException : Exception
{
    /// <summary>Create a provider failure; kept apart from a refusal because one means "try again" and the other "this will not work".</summary>
    /// <param name="operation">Which request failed, for the reader's message.</param>
    /// <param name="kind">Which shape of failure it was.</param>
    /// <param name="status">The HTTP status, when there was one.</param>
    /// <param name="errorType">The provider's own error tag, when it sent one.</param>
    internal CheckoutComApiException(
        string operation,
        CheckoutComFailureKind kind,
        HttpStatusCode? status = null,
        string? errorType = null)
        : base(BuildMessage(operation, kind, status, errorType))
    {
        // These properties are internal, so only plugin code can branch on them; outside the
        // assembly, only the message is visible.
        this.Kind = kind;
        this.Status = status;
        this.ErrorType = errorType;
    }

    /// <summary>The shape of failure behind the message.</summary>
    internal CheckoutComFailureKind Kind { get; }

    /// <summary>The HTTP status the provider answered with, when there was one.</summary>
    internal HttpStatusCode? Status { get; }

    /// <summary>The provider's own error tag, when it sent one.</summary>
    internal string? ErrorType { get; }

    /// <summary>Build the reader's message from what kind of failure this was.</summary>
    private static string BuildMessage(
        string operation,
        CheckoutComFailureKind kind,
        HttpStatusCode? status,
        string? errorType)
    {
        // An unlisted kind throws ArgumentOutOfRangeException while the constructor's arguments
        // are being evaluated, so the caller gets that exception instead of this one. Kinds
        // without an HTTP answer have fixed text. The four HTTP kinds show only the status code,
        // or "no usable response" when no status was passed.
        var happened = kind switch
        {
            CheckoutComFailureKind.Timeout => "timed out",
            CheckoutComFailureKind.Transport => "could not be reached",
            CheckoutComFailureKind.Unreadable => "the answer was not readable",
            CheckoutComFailureKind.TooLarge => "the answer was too large",
            CheckoutComFailureKind.RedirectedAway => "the answer came from another address",
            CheckoutComFailureKind.NotFound => HttpText(status),
            CheckoutComFailureKind.Refused => HttpText(status),
            CheckoutComFailureKind.RateLimited => HttpText(status),
            CheckoutComFailureKind.ServerError => HttpText(status),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown Checkout.com failure kind."),
        };

        // A null or empty tag adds nothing; otherwise the tag follows the status after one space.
        var detail = string.IsNullOrEmpty(errorType) ? string.Empty : " " + errorType;

        // Example: operation "void", kind Refused, status 422 and errorType "request_invalid" give
        // "Checkout.com void failed: HTTP 422 request_invalid.", while kind Timeout with no tag
        // gives "Checkout.com void failed: timed out."
        return $"Checkout.com {operation} failed: {happened}{detail}.";
    }

    /// <summary>The HTTP status as the provider spoke it: the code only.</summary>
    private static string HttpText(HttpStatusCode? status) =>
        status is { } code ? $"HTTP {(int)code}" : "no usable response";
}

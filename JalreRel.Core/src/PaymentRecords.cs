/*
 * The licence payment flow's data: the plans and methods the payment server offers, the options
 * reply, and a payment order (Multibanco entity/reference, MB WAY, card URL) with its status.
 */
namespace JalreRel.Core;

public sealed record PayPlan(string Id, string Label, int Months, string? Total, string? Net, string? Vat, bool Defined);

public sealed record PayMethod(string Id, string Label, bool NeedsPhone, bool Available);

public sealed record PayOptions(bool Enabled, string Message, List<PayPlan> Plans, List<PayMethod> Methods,
    string Note, string Nif, string Name, string Email, bool AllowNifConsumidorFinal);

public sealed record PayOrder(bool Ok, string Message, string OrderId, string Status, string Method, string Amount,
    string Entity, string Reference, string Expiry, string PaymentUrl = "", string ValidUntil = "")
{
    /// <summary>Data limite da referência Multibanco (o mesmo que Expiry).</summary>
    public string MbExpiry => Expiry;
}

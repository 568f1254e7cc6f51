// Stand-in for HMRC's VAT API (organisations/vat/{vrn}/...): obligations, returns and liabilities
// worked out in memory per VRN from the returns submitted to it, and payments read from a JSON file
// named with --payments when it starts. Calls need an access token that SignIn issued.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace StandIn;

public class VatApi
{
    private static readonly string[] Boxes = { "vatDueSales", "vatDueAcquisitions", "totalVatDue", "vatReclaimedCurrPeriod", "netVatDue", "totalValueSalesExVAT", "totalValuePurchasesExVAT", "totalValueGoodsSuppliedExVAT", "totalAcquisitionsExVAT" };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private record Payment(string Vrn, decimal Amount, DateOnly Received);
    private record Return(JsonObject Boxes, DateOnly Received);

    private readonly SignIn _signIn;
    private readonly List<Payment> _payments;
    private readonly object _lock = new();
    private readonly Dictionary<(string Vrn, string PeriodKey), Return> _returns = new();

    public VatApi(SignIn signIn, string? paymentsFile)
    {
        _signIn = signIn;
        _payments = paymentsFile == null ? new() : JsonSerializer.Deserialize<List<Payment>>(File.ReadAllText(paymentsFile), JsonOptions)!;
    }

    public void Map(WebApplication app)
    {
        var vat = app.MapGroup("/organisations/vat/{vrn}").AddEndpointFilter(async (context, next) =>
        {
            string authorization = context.HttpContext.Request.Headers.Authorization.ToString();
            // Any Bearer token that this SignIn issued and that is still current passes, and no
            // Accept header is checked; HMRC's API answers 406 when Accept isn't
            // application/vnd.hmrc.1.0+json.
            if (!authorization.StartsWith("Bearer ") || !_signIn.IsCurrent(authorization.Substring(7)))
                return Error(401, "INVALID_CREDENTIALS", "Invalid Authentication information provided");
            if (!Regex.IsMatch((string)context.HttpContext.GetRouteValue("vrn")!, @"^\d{9}$"))
                return Error(400, "VRN_INVALID", "The provided VRN is invalid");
            return await next(context);
        });

        vat.MapGet("/obligations", (string vrn, string? from, string? to, string? status) =>
        {
            if (BadRange(from, to, out var start, out var end) is IResult bad)
                return bad;

            var obligations = new List<object>();
            lock (_lock)
            {
                // The calendar quarters that overlap the range.
                for (var quarter = new DateOnly(start.Year, (start.Month - 1) / 3 * 3 + 1, 1); quarter <= end; quarter = quarter.AddMonths(3))
                {
                    // This stub derives period keys and periods from calendar quarters, unlike
                    // HMRC, which issues each business its own.
                    string periodKey = $"{quarter.Year % 100:00}A{(quarter.Month + 2) / 3}";
                    _returns.TryGetValue((vrn, periodKey), out var kept);
                    string quarterStatus = kept == null ? "O" : "F";
                    if (status == null || status == quarterStatus)
                        obligations.Add(new { periodKey, start = quarter, end = End(quarter), due = Due(quarter), status = quarterStatus, received = kept?.Received });
                }
            }
            return Results.Json(new { obligations }, JsonOptions);
        });

        vat.MapPost("/returns", (string vrn, JsonObject body) =>
        {
            string? periodKey = body["periodKey"]?.ToString();
            if (periodKey == null || QuarterStart(periodKey) == null)
                return Error(400, "PERIOD_KEY_INVALID", "Invalid period key");
            if (body["finalised"]?.GetValueKind() != JsonValueKind.True)
                return Error(403, "NOT_FINALISED", "The return must be finalised");

            lock (_lock)
            {
                if (_returns.ContainsKey((vrn, periodKey)))
                    return Error(403, "DUPLICATE_SUBMISSION", "A return for this period has already been submitted");

                var kept = new JsonObject { ["periodKey"] = periodKey };
                foreach (var box in Boxes)
                    kept[box] = body[box]?.DeepClone();
                _returns[(vrn, periodKey)] = new Return(kept, DateOnly.FromDateTime(DateTime.Today));
            }
            // Here paymentIndicator is always BANK and formBundleNumber is random; HMRC answers DD
            // for a business that pays by direct debit.
            return Results.Json(new { processingDate = DateTime.UtcNow, formBundleNumber = Random.Shared.NextInt64(100000000000, 999999999999).ToString(), paymentIndicator = "BANK" }, JsonOptions, statusCode: 201);
        });

        vat.MapGet("/returns/{periodKey}", (string vrn, string periodKey) =>
        {
            lock (_lock)
                return _returns.TryGetValue((vrn, periodKey), out var kept) ? Results.Json(kept.Boxes, JsonOptions) : NotFound();
        });

        vat.MapGet("/liabilities", (string vrn, string? from, string? to) =>
        {
            if (BadRange(from, to, out var start, out var end) is IResult bad)
                return bad;

            var liabilities = new List<object>();
            lock (_lock)
            {
                foreach (var ((keptVrn, periodKey), kept) in _returns)
                {
                    var quarter = QuarterStart(periodKey)!.Value;
                    decimal netVatDue = (decimal?)kept.Boxes["netVatDue"] ?? 0;
                    if (keptVrn == vrn && netVatDue > 0 && start <= quarter && End(quarter) <= end)
                        liabilities.Add(new { taxPeriod = new { from = quarter, to = End(quarter) }, type = "VAT Return Debit Charge", originalAmount = netVatDue, outstandingAmount = netVatDue, due = Due(quarter) });
                }
            }
            return liabilities.Count == 0 ? NotFound() : Results.Json(new { liabilities }, JsonOptions);
        });

        vat.MapGet("/payments", (string vrn, string? from, string? to) =>
        {
            if (BadRange(from, to, out var start, out var end) is IResult bad)
                return bad;

            var payments = _payments.Where(p => p.Vrn == vrn && start <= p.Received && p.Received <= end)
                .Select(p => new { amount = p.Amount, received = p.Received }).ToList();
            return payments.Count == 0 ? NotFound() : Results.Json(new { payments }, JsonOptions);
        });
    }

    private static IResult Error(int statusCode, string code, string message) => Results.Json(new { code, message }, JsonOptions, statusCode: statusCode);

    private static IResult NotFound() => Error(404, "NOT_FOUND", "The requested resource could not be found");

    private static IResult? BadRange(string? from, string? to, out DateOnly start, out DateOnly end)
    {
        end = default;
        if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            return Error(400, "INVALID_DATE_FROM", "Invalid date from");
        if (!DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
            return Error(400, "INVALID_DATE_TO", "Invalid date to");
        return null;
    }

    // A period key such as 24A1 names the calendar quarter January to March 2024.
    private static DateOnly? QuarterStart(string periodKey)
    {
        var match = Regex.Match(periodKey, @"^(\d\d)A([1-4])$");
        return match.Success ? new DateOnly(2000 + int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value) * 3 - 2, 1) : null;
    }

    private static DateOnly End(DateOnly quarter) => quarter.AddMonths(3).AddDays(-1);

    private static DateOnly Due(DateOnly quarter) => End(quarter).AddMonths(1).AddDays(7);
}
